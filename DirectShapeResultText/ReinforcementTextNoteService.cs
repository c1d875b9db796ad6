using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DirectShapeResultText
{
    /// <summary>
    /// Синхронизирует TextNote с DirectShape арматуры из результатов ЛИРА-САПР.
    /// </summary>
    internal sealed class ReinforcementTextNoteService
    {
        /// <summary>
        /// Документ, в котором создаются арматурные подписи.
        /// </summary>
        private readonly Document _document;

        /// <summary>
        /// Вид, в котором создаются отдельные TextNote.
        /// </summary>
        private readonly View _view;

        /// <summary>
        /// Создаёт сервис синхронизации TextNote с DirectShape арматуры.
        /// </summary>
        /// <param name="document">Документ Revit, в котором выполняется чтение и изменение элементов.</param>
        /// <param name="view">План или разрез, в котором создаются или обновляются арматурные TextNote.</param>
        public ReinforcementTextNoteService(Document document, View view)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
            _view = view ?? throw new ArgumentNullException(nameof(view));
        }

        /// <summary>
        /// Синхронизирует видимые DirectShape арматуры с отдельными TextNote.
        /// </summary>
        /// <param name="selection">Выбранная группа результатов ЛИРА-САПР.</param>
        /// <param name="textTypeId">Типоразмер текста для создаваемых и обновляемых TextNote.</param>
        /// <returns>Отчёт с количеством созданных, обновлённых и удалённых TextNote.</returns>
        public ReinforcementTextNoteReport Synchronize(LiraMosaicSelection selection, ElementId textTypeId)
        {
            if (selection == null)
            {
                throw new ArgumentNullException(nameof(selection));
            }

            var textType = _document.GetElement(textTypeId) as TextNoteType;
            if (textType == null)
            {
                throw new ArgumentException("Выбранный типоразмер текста не найден в документе.", nameof(textTypeId));
            }

            // The visible DirectShape total is taken before any filtering, so it includes shapes
            // that are skipped later.
            var report = new ReinforcementTextNoteReport(selection.DisplayName, textType.Name, CountVisibleDirectShapes());
            var labels = CollectLabelData(selection, report);

            // With no labels, no transaction is opened and nothing is deleted. Existing notes,
            // stale ones included, stay as they are.
            if (!ReinforcementTextRules.ShouldSynchronize(labels.Count))
            {
                report.SynchronizationSkipped = true;
                return report;
            }

            using (var transaction = new Transaction(_document, "Create DirectShape result TextNotes"))
            {
                transaction.Start();

                var schema = TextNoteLinkStorage.GetOrCreateSchema();
                var notes = CollectCandidateNotes(schema);
                var notesByUniqueId = BuildNoteIndex(notes, note => note.Link.SourceUniqueId);
                var notesByApplicationDataId = BuildNoteIndex(notes, note =>
                    CreateApplicationDataKey(note.Link.SourceApplicationId, note.Link.SourceApplicationDataId));
                // The same note can sit in both indexes. Tracking used ids stops one note from
                // being matched to two DirectShapes.
                var usedNoteIds = new HashSet<ElementId>();

                foreach (var label in labels)
                {
                    var existingNote = FindMatchingNote(notesByUniqueId, notesByApplicationDataId, usedNoteIds, label.Source);
                    TextNote note;

                    if (existingNote == null)
                    {
                        note = CreateTextNote(label.Position, label.Text, textTypeId);
                        report.Created++;
                    }
                    else
                    {
                        note = existingNote.Note;
                        UpdateTextNote(note, label.Position, label.Text, textTypeId);
                        report.Updated++;
                    }

                    // The link is rewritten for created and matched notes alike. A note inherited
                    // from the ЛИРА-САПР viewer gets this plugin's schema and counts as its own
                    // from the next run on.
                    TextNoteLinkStorage.Write(note, label.Source, selection.Identity, schema);
                    usedNoteIds.Add(note.Id);
                }

                // Only this plugin's own unmatched notes are deleted. Unmatched ЛИРА-САПР viewer
                // notes are left in place.
                var staleNoteIds = notes
                    .Where(note => note.IsManagedByDirectShapeResultText && !usedNoteIds.Contains(note.Note.Id))
                    .Select(note => note.Note.Id)
                    .ToList();

                if (staleNoteIds.Count > 0)
                {
                    _document.Delete(staleNoteIds);
                    report.Removed = staleNoteIds.Count;
                }

                transaction.Commit();
            }

            return report;
        }

        /// <summary>
        /// Удаляет все TextNote, созданные плагином DirectShapeResultText.
        /// </summary>
        /// <returns>Количество удалённых TextNote.</returns>
        public int DeleteManagedTextNotes()
        {
            // Lookup is used instead of GetOrCreateSchema. If the schema was never registered, no
            // note can carry it, so 0 is returned without opening a transaction.
            var schema = Schema.Lookup(TextNoteLinkStorage.SchemaGuid);
            if (schema == null)
            {
                return 0;
            }

            // Ids are collected before the transaction starts, and only from the current view.
            var noteIds = CollectManagedNotes(schema).Select(note => note.Note.Id).ToList();
            if (noteIds.Count == 0)
            {
                return 0;
            }

            using (var transaction = new Transaction(_document, "Удалить TextNote, связанные с DirectShape"))
            {
                transaction.Start();
                _document.Delete(noteIds);
                transaction.Commit();
            }

            return noteIds.Count;
        }

        /// <summary>
        /// Подсчитывает видимые DirectShape на текущем виде.
        /// </summary>
        /// <returns>Количество видимых DirectShape.</returns>
        private int CountVisibleDirectShapes()
        {
            return new FilteredElementCollector(_document, _view.Id)
                .OfClass(typeof(DirectShape))
                .GetElementCount();
        }

        /// <summary>
        /// Собирает данные для TextNote из видимых DirectShape арматуры.
        /// </summary>
        /// <param name="selection">Выбранная группа результатов ЛИРА-САПР.</param>
        /// <param name="report">Отчёт с счётчиками пропущенных DirectShape.</param>
        /// <returns>Список данных для подписей.</returns>
        private List<DirectShapeLabelData> CollectLabelData(LiraMosaicSelection selection, ReinforcementTextNoteReport report)
        {
            var labels = new List<DirectShapeLabelData>();

            // Each DirectShape ends up in exactly one bucket: SkippedWithoutValue,
            // SkippedNotParallel, SkippedWithoutGeometry, or a label. DirectShapesWithValue
            // therefore equals SkippedNotParallel + SkippedWithoutGeometry + labels.Count.
            foreach (var source in new FilteredElementCollector(_document, _view.Id)
                .OfClass(typeof(DirectShape))
                .Cast<DirectShape>())
            {
                if (!TryReadAndFormatValue(source, selection, out var formattedText))
                {
                    report.SkippedWithoutValue++;
                    continue;
                }
                report.DirectShapesWithValue++;

                if (!ResultsTextNoteOrientationService.IsParallelToView(source, _view))
                {
                    report.SkippedNotParallel++;
                    continue;
                }

                if (!TryGetViewPosition(source, out var position))
                {
                    report.SkippedWithoutGeometry++;
                    continue;
                }

                labels.Add(new DirectShapeLabelData(source, position, formattedText));
            }

            return labels;
        }

        /// <summary>
        /// Читает значение выбранного результата и форматирует его для текста поверх детали.
        /// </summary>
        private static bool TryReadAndFormatValue(DirectShape source, LiraMosaicSelection selection, out string text)
        {
            if (LiraResultStorageReader.TryGetValue(source, selection, out var value))
            {
                text = FormatNumber(value);
                return true;
            }

            text = null;
            return false;
        }

        /// <summary>
        /// Форматирует числовой результат для отдельного TextNote.
        /// </summary>
        /// <param name="value">Числовое значение.</param>
        /// <returns>Строка с двумя знаками после запятой.</returns>
        private static string FormatNumber(double value)
        {
            // The output follows the current culture. For example, 3.14159 becomes "3.14" or
            // "3,14".
            return value.ToString("0.00", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Получает центр DirectShape в проекции на выбранный вид.
        /// </summary>
        private bool TryGetViewPosition(DirectShape source, out XYZ position)
        {
            position = null;

            // The view-specific box is preferred. The model box is the fallback, and a shape with
            // neither is skipped.
            var box = source.get_BoundingBox(_view) ?? source.get_BoundingBox(null);
            if (box == null)
            {
                return false;
            }

            // Min and Max are in the box's own coordinates, so the midpoint is moved to model
            // space through box.Transform.
            var localCenter = (box.Min + box.Max) * 0.5;
            var globalCenter = box.Transform.OfPoint(localCenter);
            var normal = _view.ViewDirection.Normalize();
            // The center is projected onto the view plane along the view direction. With origin
            // (0,0,0), direction (0,0,1) and center (2,3,5), the distance is 5 and the position is
            // (2,3,0).
            var distanceToViewPlane = (globalCenter - _view.Origin).DotProduct(normal);
            position = globalCenter - normal * distanceToViewPlane;
            return true;
        }

        /// <summary>
        /// Создаёт TextNote для одного DirectShape арматуры.
        /// </summary>
        private TextNote CreateTextNote(XYZ position, string text, ElementId textTypeId)
        {
            using (var options = new TextNoteOptions(textTypeId))
            {
                options.HorizontalAlignment = HorizontalTextAlignment.Center;
                options.VerticalAlignment = VerticalTextAlignment.Middle;
                options.KeepRotatedTextReadable = true;

                return TextNote.Create(_document, _view.Id, position, text, options);
            }
        }

        /// <summary>
        /// Обновляет существующий TextNote новым текстом, типоразмером и координатой.
        /// </summary>
        private static void UpdateTextNote(TextNote note, XYZ position, string text, ElementId textTypeId)
        {
            // The type is changed only when it differs from the requested one.
            if (!note.GetTypeId().Equals(textTypeId))
            {
                note.ChangeTypeId(textTypeId);
            }

            note.Text = text;
            note.Coord = position;
            // Alignment is reapplied so that inherited ЛИРА-САПР viewer notes end up formatted
            // like newly created ones.
            note.HorizontalAlignment = HorizontalTextAlignment.Center;
            note.VerticalAlignment = VerticalTextAlignment.Middle;
            note.KeepRotatedTextReadable = true;
        }

        /// <summary>
        /// Собирает TextNote, созданные плагином DirectShapeResultText.
        /// </summary>
        /// <param name="schema">Схема ExtensibleStorage для TextNote.</param>
        /// <returns>Список TextNote с данными связи.</returns>
        private List<ManagedTextNote> CollectManagedNotes(Schema schema)
        {
            var notes = new List<ManagedTextNote>();

            // The filter keeps only notes that have an entity of the schema. Notes whose link
            // cannot be read are still skipped.
            foreach (var note in new FilteredElementCollector(_document, _view.Id)
                .OfClass(typeof(TextNote))
                .WherePasses(new ExtensibleStorageFilter(TextNoteLinkStorage.SchemaGuid))
                .Cast<TextNote>())
            {
                if (TextNoteLinkStorage.TryRead(note, schema, out var link))
                {
                    notes.Add(new ManagedTextNote(note, link, true));
                }
            }

            return notes;
        }

        /// <summary>
        /// Собирает TextNote кандидатов: собственные и совместимые с плагином ЛИРА-САПР (для наследования).
        /// </summary>
        /// <param name="ownSchema">Схема ExtensibleStorage собственных TextNote.</param>
        /// <returns>Список TextNote-кандидатов.</returns>
        private List<ManagedTextNote> CollectCandidateNotes(Schema ownSchema)
        {
            // Own notes are added first. Index queues keep insertion order, so a DirectShape
            // reuses its own note before inheriting a ЛИРА-САПР viewer note with the same key.
            var notes = CollectManagedNotes(ownSchema);
            var ownNoteIds = new HashSet<ElementId>(notes.Select(note => note.Note.Id));
            notes.AddRange(CollectLiraResultsViewerNotes(ownNoteIds));
            return notes;
        }

        /// <summary>
        /// Собирает TextNote, созданные плагином ЛИРА-САПР.
        /// </summary>
        /// <param name="ownNoteIds">Идентификаторы собственных TextNote, исключаемые из выборки.</param>
        /// <returns>Список TextNote с данными связи.</returns>
        private List<ManagedTextNote> CollectLiraResultsViewerNotes(ISet<ElementId> ownNoteIds)
        {
            var schema = Schema.Lookup(LiraResultsViewerTextNoteLinkReader.SchemaGuid);
            if (schema == null)
            {
                return new List<ManagedTextNote>();
            }

            var notes = new List<ManagedTextNote>();

            foreach (var note in new FilteredElementCollector(_document, _view.Id)
                .OfClass(typeof(TextNote))
                .WherePasses(new ExtensibleStorageFilter(LiraResultsViewerTextNoteLinkReader.SchemaGuid))
                .Cast<TextNote>())
            {
                // A note that carries both schemas is counted only once, as this plugin's own.
                if (ownNoteIds.Contains(note.Id))
                {
                    continue;
                }

                if (LiraResultsViewerTextNoteLinkReader.TryRead(note, schema, out var link))
                {
                    notes.Add(new ManagedTextNote(note, link, false));
                }
            }

            return notes;
        }

        /// <summary>
        /// Строит индекс TextNote по ключу связи.
        /// </summary>
        private static Dictionary<string, Queue<ManagedTextNote>> BuildNoteIndex(
            IEnumerable<ManagedTextNote> notes,
            Func<ManagedTextNote, string> keySelector)
        {
            // Ordinal keys. A queue holds several notes that share a key, and each match consumes
            // one of them.
            var index = new Dictionary<string, Queue<ManagedTextNote>>(StringComparer.Ordinal);

            foreach (var note in notes)
            {
                var key = keySelector(note);
                if (string.IsNullOrWhiteSpace(key))
                {
                    // Notes with an empty key are left out of this index and can only be matched
                    // through the other one.
                    continue;
                }

                if (!index.TryGetValue(key, out var queue))
                {
                    queue = new Queue<ManagedTextNote>();
                    index.Add(key, queue);
                }

                queue.Enqueue(note);
            }

            return index;
        }

        /// <summary>
        /// Находит существующий TextNote для DirectShape, сначала по UniqueId и затем по ApplicationDataId.
        /// </summary>
        private static ManagedTextNote FindMatchingNote(
            IReadOnlyDictionary<string, Queue<ManagedTextNote>> notesByUniqueId,
            IReadOnlyDictionary<string, Queue<ManagedTextNote>> notesByApplicationDataId,
            ISet<ElementId> usedNoteIds,
            DirectShape source)
        {
            var note = TakeUnusedNote(notesByUniqueId, source.UniqueId, usedNoteIds);
            if (note != null)
            {
                return note;
            }

            // The ApplicationDataId key is tried only when no unused note matches by UniqueId.
            if (string.IsNullOrWhiteSpace(source.ApplicationDataId))
            {
                return null;
            }

            return TakeUnusedNote(
                notesByApplicationDataId,
                CreateApplicationDataKey(source.ApplicationId, source.ApplicationDataId),
                usedNoteIds);
        }

        /// <summary>
        /// Создаёт составной ключ идентификатора схемы и данных для индекса TextNote.
        /// </summary>
        private static string CreateApplicationDataKey(string applicationId, string applicationDataId)
        {
            // An empty data id gives an empty key, which is never indexed or looked up. The U+001F
            // separator keeps ("ab","c") and ("a","bc") distinct, and a null application id
            // becomes an empty prefix.
            return string.IsNullOrWhiteSpace(applicationDataId)
                ? string.Empty
                : (applicationId ?? string.Empty) + '\u001F' + applicationDataId;
        }

        /// <summary>
        /// Берёт первый неиспользованный TextNote из индекса.
        /// </summary>
        private static ManagedTextNote TakeUnusedNote(
            IReadOnlyDictionary<string, Queue<ManagedTextNote>> index,
            string key,
            ISet<ElementId> usedNoteIds)
        {
            if (string.IsNullOrWhiteSpace(key)
                || !index.TryGetValue(key, out var queue))
            {
                return null;
            }

            // Dequeued notes are removed for good, including ones already used through the other
            // index. Later lookups on this key skip them without checking again.
            while (queue.Count > 0)
            {
                var note = queue.Dequeue();
                if (!usedNoteIds.Contains(note.Note.Id))
                {
                    return note;
                }
            }

            return null;
        }

        /// <summary>
        /// Данные исходной DirectShape, необходимые для формирования TextNote.
        /// </summary>
        private sealed class DirectShapeLabelData
        {
            /// <summary>
            /// Создаёт данные подписи для исходной DirectShape.
            /// </summary>
            /// <param name="source">Исходная DirectShape ЛИРА-САПР.</param>
            /// <param name="position">Точка подписи в плоскости вида.</param>
            /// <param name="text">Текст подписи.</param>
            public DirectShapeLabelData(DirectShape source, XYZ position, string text)
            {
                Source = source;
                Position = position;
                Text = text;
            }

            /// <summary>
            /// Получает исходный DirectShape.
            /// </summary>
            public DirectShape Source { get; }

            /// <summary>
            /// Получает точку подписи в плоскости вида.
            /// </summary>
            public XYZ Position { get; }

            /// <summary>
            /// Получает текст подписи.
            /// </summary>
            public string Text { get; }
        }

        /// <summary>
        /// TextNote вместе с прочитанными данными связи.
        /// </summary>
        private sealed class ManagedTextNote
        {
            /// <summary>
            /// Создаёт управляемый TextNote.
            /// </summary>
            /// <param name="note">TextNote Revit.</param>
            /// <param name="link">Данные связи арматурной подписи с исходной DirectShape.</param>
            /// <param name="isManagedByDirectShapeResultText">Признак TextNote, созданного этим плагином.</param>
            public ManagedTextNote(TextNote note, TextNoteLink link, bool isManagedByDirectShapeResultText)
            {
                Note = note;
                Link = link;
                IsManagedByDirectShapeResultText = isManagedByDirectShapeResultText;
            }

            /// <summary>
            /// Получает TextNote Revit.
            /// </summary>
            public TextNote Note { get; }

            /// <summary>
            /// Получает данные связи арматурной подписи с исходной DirectShape.
            /// </summary>
            public TextNoteLink Link { get; }

            /// <summary>
            /// Получает признак TextNote, созданного этим плагином.
            /// </summary>
            public bool IsManagedByDirectShapeResultText { get; }
        }
    }
}
