// Замена Revit API (хост недоступен): BindingMap, ElementBinding, CategorySet — привязки параметров проекта к категориям
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract partial class Binding { }

    public abstract partial class ElementBinding : Binding
    {
        protected ElementBinding(CategorySet categories) { Categories = categories ?? new CategorySet(); }
        public CategorySet Categories { get; set; }
    }

    public partial class InstanceBinding : ElementBinding
    {
        public InstanceBinding(CategorySet categories) : base(categories) { }
    }

    public partial class TypeBinding : ElementBinding
    {
        public TypeBinding(CategorySet categories) : base(categories) { }
    }

    public partial class CategorySet : IEnumerable
    {
        private readonly List<Category> _items = new List<Category>();
        public bool Contains(Category item) => _items.Contains(item);
        public bool Insert(Category item) { if (item == null || _items.Contains(item)) return false; _items.Add(item); return true; }
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    /// <summary>
    /// Привязки параметров проекта документа (Document.ParameterBindings). Ключ — описание параметра в проекте:
    /// общий параметр (ExternalDefinition) при вставке получает SharedParameterElement и InternalDefinition с тем же GUID.
    /// Элементы категорий привязки сразу получают параметр (новые — при создании); снятие привязки убирает его.
    /// </summary>
    public partial class BindingMap : IEnumerable
    {
        private readonly Document _document;
        private readonly List<KeyValuePair<Definition, Binding>> _items = new List<KeyValuePair<Definition, Binding>>();
        internal BindingMap(Document document) { _document = document; }
        public Binding get_Item(Definition key) { var d = Find(key); return d == null ? null : _items.First(i => i.Key == d).Value; }

        [System.Runtime.CompilerServices.IndexerName("Binding")]
        public Binding this[Definition key] => get_Item(key);

        /// <summary>
        /// Every Insert and ReInsert overload in this stub drops the group argument. Revit files
        /// the parameter under that group in the properties.
        /// </summary>
        public bool Insert(Definition key, Binding item) => Insert(key, item, new ForgeTypeId());

        /// <summary>false, если параметр уже привязан (для изменения привязки — ReInsert).</summary>
        public bool Insert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            Check(key, item);
            if (Find(key) != null) return false;
            var definition = ToProjectDefinition(key);
            _items.Add(new KeyValuePair<Definition, Binding>(definition, item));
            Refresh(definition);
            return true;
        }

        public bool ReInsert(Definition key, Binding item) => ReInsert(key, item, new ForgeTypeId());

        /// <summary>Прежний API (до 2022): группа — BuiltInParameterGroup.</summary>
        public bool Insert(Definition key, Binding item, BuiltInParameterGroup parameterGroup) => Insert(key, item);
        public bool ReInsert(Definition key, Binding item, BuiltInParameterGroup parameterGroup) => ReInsert(key, item);

        public bool ReInsert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            Check(key, item);
            var definition = Find(key) ?? ToProjectDefinition(key);
            _items.RemoveAll(i => i.Key == definition);
            _items.Add(new KeyValuePair<Definition, Binding>(definition, item));
            Refresh(definition);
            return true;
        }

        public bool Remove(Definition key)
        {
            if (key == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(key));
            _document.CheckModifiable();
            var definition = Find(key);
            if (definition == null) return false;
            _items.RemoveAll(i => i.Key == definition);
            Refresh(definition);
            return true;
        }

        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(_items);
        public IEnumerator GetEnumerator() => _items.Select(i => i.Value).GetEnumerator();

        /// <summary>Параметры категории нового элемента (документ вызывает при регистрации элемента).</summary>
        internal void ApplyTo(Element element)
        {
            foreach (var item in _items)
                if (Covers(item.Value, element)) element.AddParameter(item.Key, StorageTypeOf(item.Key));
        }

        private void Check(Definition key, Binding item)
        {
            if (key == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(key));
            if (!(item is ElementBinding)) throw new Autodesk.Revit.Exceptions.ArgumentException("The binding must be an instance or type binding.", nameof(item));
            _document.CheckModifiable();
        }

        private Definition Find(Definition key)
        {
            if (key == null) return null;
            foreach (var item in _items)
            {
                if (item.Key == key) return item.Key;
                if (key.SharedGuid.HasValue && item.Key.SharedGuid == key.SharedGuid) return item.Key;
            }
            return null;
        }

        private Definition ToProjectDefinition(Definition key) =>
            key is ExternalDefinition external ? SharedParameterElement.Create(_document, external).GetDefinition() : key;

        private void Refresh(Definition definition)
        {
            var binding = _items.Where(i => i.Key == definition).Select(i => i.Value).FirstOrDefault();
            foreach (var element in _document.AllElements)
            {
                if (binding != null && Covers(binding, element)) element.AddParameter(definition, StorageTypeOf(definition));
                else element.RemoveParameter(definition);
            }
        }

        private static bool Covers(Binding binding, Element element) =>
            binding is ElementBinding eb && element.Category != null && eb.Categories.Contains(element.Category)
            && (binding is TypeBinding ? element is ElementType : !(element is ElementType));

        internal static StorageType StorageTypeOf(Definition definition)
        {
            var spec = definition.GetDataType();
            if (spec == SpecTypeId.Int.Integer || spec == SpecTypeId.Boolean.YesNo) return StorageType.Integer;
            // In this stub every spec except integer, yes/no, text and the empty spec stores
            // Double. In Revit, for example, URL parameters store String and material parameters
            // store ElementId.
            if (spec.Empty() || spec == SpecTypeId.String.Text) return StorageType.String;
            return StorageType.Double;
        }
    }

    public partial class DefinitionBindingMapIterator : IEnumerator
    {
        private readonly List<KeyValuePair<Definition, Binding>> _items;
        private int _index = -1;
        internal DefinitionBindingMapIterator(IEnumerable<KeyValuePair<Definition, Binding>> items) { _items = items.ToList(); }
        public Definition Key => _items[_index].Key;
        public object Current => _items[_index].Value;
        public bool MoveNext() => ++_index < _items.Count;
        public void Reset() { _index = -1; }
    }
}
