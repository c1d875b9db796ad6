// Замена Revit API (хост недоступен): фильтры элементов (класс, категория, тип/экземпляр, логические, габарит)
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract partial class ElementFilter : IDisposable
    {
        protected ElementFilter(bool inverted) { Inverted = inverted; }

        public bool Inverted { get; }

        /// <summary>Условие без учёта Inverted.</summary>
        internal abstract bool Matches(Element element);

        /// <summary>
        /// A null element gives false here, whereas the Revit API throws ArgumentNullException when
        /// a non-optional argument such as the element is null.
        /// </summary>
        public bool PassesFilter(Element element) => element != null && Matches(element) != Inverted;
        /// <summary>
        /// Empty in this stub, whereas Revit's Dispose releases the native object behind the
        /// filter.
        /// </summary>
        public void Dispose() { }
    }

    public abstract partial class ElementQuickFilter : ElementFilter
    {
        protected ElementQuickFilter(bool inverted) : base(inverted) { }
    }

    public partial class ElementClassFilter : ElementQuickFilter
    {
        public ElementClassFilter(Type type) : this(type, false) { }
        public ElementClassFilter(Type type, bool inverted) : base(inverted)
        {
            if (type == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(type));
            if (!typeof(Element).IsAssignableFrom(type)) throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not a subclass of Element.", nameof(type));
            ElementType = type;
        }
        public Type ElementType { get; }
        internal override bool Matches(Element element) => ElementType.IsInstanceOfType(element);
    }

    public partial class ElementCategoryFilter : ElementQuickFilter
    {
        public ElementCategoryFilter(BuiltInCategory category) : this(new ElementId(category), false) { }
        public ElementCategoryFilter(ElementId categoryId) : this(categoryId, false) { }
        public ElementCategoryFilter(ElementId categoryId, bool inverted) : base(inverted) { CategoryId = categoryId; }
        public ElementId CategoryId { get; }
        internal override bool Matches(Element element) => element.Category != null && element.Category.Id == CategoryId;
    }

    public partial class ElementMulticategoryFilter : ElementQuickFilter
    {
        private readonly HashSet<long> _ids;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) : this(categories, false) { }
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories, bool inverted) : base(inverted) { _ids = new HashSet<long>(categories.Select(c => (long)c)); }
        internal override bool Matches(Element element) => element.Category != null && _ids.Contains(element.Category.Id.Value);
    }

    public partial class ElementIsElementTypeFilter : ElementQuickFilter
    {
        public ElementIsElementTypeFilter() : base(false) { }
        public ElementIsElementTypeFilter(bool inverted) : base(inverted) { }
        internal override bool Matches(Element element) => element is ElementType;
    }
}
