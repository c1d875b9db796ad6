// Замена Revit API (хост недоступен): Document — документ в памяти: элементы, категории, транзакции
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Документ хранит элементы по Id (по возрастанию). Элемент добавляется сам в своём конструкторе.
    /// Изменения через API требуют открытой транзакции (IsModifiable), конструкторы хоста — нет.
    /// </summary>
    public partial class Document : IDisposable
    {
        private readonly SortedDictionary<long, Element> _elements = new SortedDictionary<long, Element>();
        private readonly Dictionary<string, Element> _byUniqueId = new Dictionary<string, Element>();
        private readonly Dictionary<BuiltInCategory, Category> _categories = new Dictionary<BuiltInCategory, Category>();
        private readonly Guid _episode = Guid.NewGuid();

        // Служебное состояние: не откатывается транзакциями.
        [NoUndo] private long _nextId = 100000;
        [NoUndo] internal Transaction _activeTransaction;
        [NoUndo] internal readonly Stack<SubTransaction> _subTransactions = new Stack<SubTransaction>();
        [NoUndo] internal readonly List<ElementId> _selection = new List<ElementId>();
        [NoUndo] internal readonly Queue<object> _pickAnswers = new Queue<object>();
        [NoUndo] private View _activeView;
        [NoUndo] private Application _application;
        [NoUndo] private BindingMap _parameterBindings;
        [NoUndo] private ProjectInfo _projectInformation;

        /// <summary>
        /// Revit's Document has no public constructor. Here a document is made directly, with a
        /// default title and no file behind it.
        /// </summary>
        public Document() : this("Проект1") { }

        public Document(string title, string pathName = "")
        {
            Title = title ?? string.Empty;
            PathName = pathName ?? string.Empty;
        }

        public string Title { get; set; }
        public string PathName { get; set; }
        public bool IsFamilyDocument { get; set; }
        public bool IsModified { get; internal set; }
        /// <summary>
        /// This is always true here, even after Dispose. Revit reports false for a document once it
        /// is closed.
        /// </summary>
        public bool IsValidObject => true;

        /// <summary>Идёт ли транзакция (можно ли менять документ).</summary>
        public bool IsModifiable => _activeTransaction != null;

        public Application Application
        {
            get => _application ??= new Application();
            set => _application = value;
        }

        /// <summary>Активный вид; хост задаёт его (в Revit — через UIDocument.ActiveView).</summary>
        public View ActiveView
        {
            get => _activeView;
            set => _activeView = value;
        }

        /// <summary>Привязки параметров проекта к категориям.</summary>
        public BindingMap ParameterBindings => _parameterBindings ??= new BindingMap(this);

        /// <summary>Сведения о проекте (один элемент на документ проекта; у семейства — null).</summary>
        public ProjectInfo ProjectInformation => IsFamilyDocument ? null : _projectInformation ??= new ProjectInfo(this);

        /// <summary>Создание элементов (группы и т. п.).</summary>
        public Autodesk.Revit.Creation.Document Create => _create ??= new Autodesk.Revit.Creation.Document(this);
        [NoUndo] private Autodesk.Revit.Creation.Document _create;

        public void Dispose() { }

        // ---------- Элементы ----------

        internal void Register(Element element)
        {
            var id = ++_nextId;
            element.Id = new ElementId(id);
            element.UniqueId = _episode.ToString("D") + "-" + id.ToString("x8");
            _elements[id] = element;
            _byUniqueId[element.UniqueId] = element;
            _parameterBindings?.ApplyTo(element);
            if (_activeTransaction != null) IsModified = true;
        }

        /// <summary>Все элементы документа по возрастанию Id (для коллектора и хоста).</summary>
        internal IEnumerable<Element> AllElements => _elements.Values;

        public Element GetElement(ElementId id) =>
            id != null && _elements.TryGetValue(id.Value, out var e) ? e : null;

        public Element GetElement(Reference reference) => reference == null ? null : GetElement(reference.ElementId);

        /// <summary>Тип по умолчанию группы: первый такой тип документа.</summary>
        public ElementId GetDefaultElementTypeId(ElementTypeGroup defaultTypeId) =>
            (defaultTypeId == ElementTypeGroup.TextNoteType ? _elements.Values.OfType<TextNoteType>().FirstOrDefault(t => t.IsValidObject)?.Id : null) ?? ElementId.InvalidElementId;

        internal Category GetCategoryObject(BuiltInCategory category)
        {
            if (category == BuiltInCategory.INVALID) return null;
            if (!_categories.TryGetValue(category, out var c))
            {
                c = new Category(category);
                _categories[category] = c;
            }
            return c;
        }

        public ICollection<ElementId> Delete(ElementId elementId) => Delete(new List<ElementId> { elementId });

        /// <summary>Удаляет элементы и зависящие от них (элементы, принадлежащие удаляемому виду, и размещённые на удаляемой основе).</summary>
        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            if (elementIds == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(elementIds));
            CheckModifiable();
            foreach (var id in elementIds)
            {
                if (GetElement(id) == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The element " + id + " does not exist in the document.", nameof(elementIds));
            }

            var deleted = new List<ElementId>();
            var queue = new Queue<ElementId>(elementIds);
            while (queue.Count > 0)
            {
                var id = queue.Dequeue();
                if (!_elements.TryGetValue(id.Value, out var e)) continue;
                _elements.Remove(id.Value);
                _byUniqueId.Remove(e.UniqueId);
                e._isValid = false;
                deleted.Add(id);
                // The cascade covers only elements owned by a deleted view or whose DependsOn
                // accepts the id, searched again for each dequeued id. Revit works out dependents
                // from its own element relations instead.
                foreach (var dep in _elements.Values.Where(x => x.OwnerViewId == id || x.DependsOn(id)).Select(x => x.Id).ToList())
                    queue.Enqueue(dep);
            }
            _selection.RemoveAll(deleted.Contains);
            IsModified = true;
            return deleted;
        }

        /// <summary>Бросает исключение, если нет открытой транзакции (как Revit).</summary>
        internal void CheckModifiable()
        {
            if (!IsModifiable) throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException();
        }

        // ---------- Снимок состояния для отката ----------

        internal DocumentSnapshot TakeSnapshot() => new DocumentSnapshot(this);

        internal sealed class DocumentSnapshot
        {
            private readonly Document _doc;
            private readonly UndoState _docState;
            private readonly Dictionary<Element, UndoState> _elementStates = new Dictionary<Element, UndoState>();

            public DocumentSnapshot(Document doc)
            {
                _doc = doc;
                _docState = UndoState.Capture(doc);
                foreach (var e in doc._elements.Values) _elementStates[e] = UndoState.Capture(e);
            }

            /// <summary>
            /// Elements created after the snapshot are marked invalid first. Then the document's
            /// collections, including _elements and _byUniqueId, are refilled from their copies, so
            /// those elements drop out. NoUndo fields such as _nextId keep their current values, so
            /// ids handed out before the rollback are not reused.
            /// </summary>
            public void Restore()
            {
                foreach (var e in _doc._elements.Values)
                {
                    if (!_elementStates.ContainsKey(e)) e._isValid = false; // создан после снимка
                }
                _docState.Restore(_doc);
                foreach (var pair in _elementStates)
                {
                    pair.Value.Restore(pair.Key);
                    pair.Key._isValid = true;
                }
                _doc._selection.RemoveAll(id => _doc.GetElement(id) == null);
            }
        }
    }

    /// <summary>Поле не откатывается транзакциями.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    internal sealed class NoUndoAttribute : Attribute { }

    /// <summary>
    /// Копия полей объекта: коллекции копируются, Location/BoundingBoxXYZ/Transform клонируются и возвращаются на место в тот же объект.
    /// </summary>
    internal sealed class UndoState
    {
        private readonly List<(System.Reflection.FieldInfo Field, object Original, object Saved)> _fields = new List<(System.Reflection.FieldInfo, object, object)>();

        public static UndoState Capture(object target)
        {
            var s = new UndoState();
            for (var t = target.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NoUndoAttribute), false) || f.Name == nameof(Element._isValid)) continue;
                    var v = f.GetValue(target);
                    s._fields.Add((f, v, Copy(v)));
                }
            }
            return s;
        }

        public void Restore(object target)
        {
            foreach (var (field, original, saved) in _fields)
            {
                if (original != null && saved != null && !ReferenceEquals(original, saved) && IsCollection(original.GetType()))
                {
                    // Та же коллекция (поле может быть readonly), содержимое — из копии.
                    RefillCollection(original, saved);
                    field.SetValue(target, original);
                }
                else if (original is Location || original is BoundingBoxXYZ || original is Transform)
                {
                    CopyFields(saved, original);
                    field.SetValue(target, original);
                }
                else
                {
                    field.SetValue(target, original);
                }
            }
        }

        private static bool IsCollection(Type t) =>
            t.IsArray || (t.IsGenericType && t.Namespace == "System.Collections.Generic");

        private static object Copy(object v)
        {
            switch (v)
            {
                case null: return null;
                case Array a: return a.Clone();
                case Location l: return l.Copy();
                case BoundingBoxXYZ b: return b.Copy();
                case Transform t: return new Transform(t);
            }
            var type = v.GetType();
            if (IsCollection(type))
            {
                // List<T>(IEnumerable<T>), HashSet<T>(IEnumerable<T>), Dictionary<K,V>(IDictionary<K,V>), Queue/Stack…
                var copy = Activator.CreateInstance(type);
                RefillCollection(copy, v);
                return copy;
            }
            return v;
        }

        private static void RefillCollection(object target, object source)
        {
            if (target is Array ta && source is Array sa) { Array.Copy(sa, ta, Math.Min(sa.Length, ta.Length)); return; }
            var type = target.GetType();
            type.GetMethod("Clear", Type.EmptyTypes)?.Invoke(target, null);
            var add = type.GetMethod("Add", type.IsGenericType ? type.GetGenericArguments() : Type.EmptyTypes)
                      ?? type.GetMethod("Enqueue") ?? type.GetMethod("Push");
            var items = ((System.Collections.IEnumerable)source).Cast<object>().ToList();
            if (type.Name.StartsWith("Stack", StringComparison.Ordinal)) items.Reverse();
            foreach (var item in items)
            {
                if (add.GetParameters().Length == 2)
                {
                    var it = item.GetType();
                    add.Invoke(target, new[] { it.GetProperty("Key").GetValue(item), it.GetProperty("Value").GetValue(item) });
                }
                else
                {
                    add.Invoke(target, new[] { item });
                }
            }
        }

        private static void CopyFields(object from, object to)
        {
            for (var t = from.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                    f.SetValue(to, f.GetValue(from));
            }
        }
    }
}
