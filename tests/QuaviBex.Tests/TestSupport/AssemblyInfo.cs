using Xunit;

// Стенд-ин Revit держит общее состояние (очереди ответов, схемы хранилища, зарегистрированные контексты): тесты идут по одному.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
