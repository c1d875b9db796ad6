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
        public bool IsValidObject => true;

        /// <summary>Условие без учёта Inverted.</summary>
        internal abstract bool Matches(Element element);

        public bool PassesFilter(Element element) => element != null && Matches(element) != Inverted;
        public bool PassesFilter(Document document, ElementId id) => PassesFilter(document.GetElement(id));
        public void Dispose() { }
    }

    public abstract partial class ElementQuickFilter : ElementFilter
    {
        protected ElementQuickFilter(bool inverted) : base(inverted) { }
    }

    public abstract partial class ElementSlowFilter : ElementFilter
    {
        protected ElementSlowFilter(bool inverted) : base(inverted) { }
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

    public partial class ElementMulticlassFilter : ElementQuickFilter
    {
        private readonly List<Type> _types;
        public ElementMulticlassFilter(IList<Type> typeList) : this(typeList, false) { }
        public ElementMulticlassFilter(IList<Type> typeList, bool inverted) : base(inverted) { _types = typeList.ToList(); }
        internal override bool Matches(Element element) => _types.Any(t => t.IsInstanceOfType(element));
    }

    public partial class ElementCategoryFilter : ElementQuickFilter
    {
        public ElementCategoryFilter(BuiltInCategory category) : this(new ElementId(category), false) { }
        public ElementCategoryFilter(BuiltInCategory category, bool inverted) : this(new ElementId(category), inverted) { }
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
        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds) : this(categoryIds, false) { }
        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds, bool inverted) : base(inverted) { _ids = new HashSet<long>(categoryIds.Select(c => c.Value)); }
        public ICollection<ElementId> GetCategoryIds() => _ids.Select(i => new ElementId(i)).ToList();
        internal override bool Matches(Element element) => element.Category != null && _ids.Contains(element.Category.Id.Value);
    }

    public partial class ElementIsElementTypeFilter : ElementQuickFilter
    {
        public ElementIsElementTypeFilter() : base(false) { }
        public ElementIsElementTypeFilter(bool inverted) : base(inverted) { }
        internal override bool Matches(Element element) => element is ElementType;
    }

    public partial class ElementOwnerViewFilter : ElementQuickFilter
    {
        public ElementOwnerViewFilter(ElementId viewId) : this(viewId, false) { }
        public ElementOwnerViewFilter(ElementId viewId, bool inverted) : base(inverted) { ViewId = viewId; }
        public ElementId ViewId { get; }
        internal override bool Matches(Element element) => element.OwnerViewId == ViewId;
    }

    public partial class ExclusionFilter : ElementQuickFilter
    {
        private readonly HashSet<ElementId> _ids;
        public ExclusionFilter(ICollection<ElementId> idsToExclude) : base(false) { _ids = new HashSet<ElementId>(idsToExclude); }
        internal override bool Matches(Element element) => !_ids.Contains(element.Id);
    }

    public partial class BoundingBoxIntersectsFilter : ElementQuickFilter
    {
        public BoundingBoxIntersectsFilter(Outline outline) : this(outline, 0, false) { }
        public BoundingBoxIntersectsFilter(Outline outline, bool inverted) : this(outline, 0, inverted) { }
        public BoundingBoxIntersectsFilter(Outline outline, double tolerance) : this(outline, tolerance, false) { }
        public BoundingBoxIntersectsFilter(Outline outline, double tolerance, bool inverted) : base(inverted) { Outline = outline; Tolerance = tolerance; }
        public Outline Outline { get; }
        public double Tolerance { get; }
        internal override bool Matches(Element element)
        {
            var b = element.get_BoundingBox(null);
            return b != null && Outline.Intersects(new Outline(b.Min, b.Max), Tolerance);
        }
    }

    public partial class BoundingBoxIsInsideFilter : ElementQuickFilter
    {
        public BoundingBoxIsInsideFilter(Outline outline) : this(outline, 0, false) { }
        public BoundingBoxIsInsideFilter(Outline outline, bool inverted) : this(outline, 0, inverted) { }
        public BoundingBoxIsInsideFilter(Outline outline, double tolerance) : this(outline, tolerance, false) { }
        public BoundingBoxIsInsideFilter(Outline outline, double tolerance, bool inverted) : base(inverted) { Outline = outline; Tolerance = tolerance; }
        public Outline Outline { get; }
        public double Tolerance { get; }
        internal override bool Matches(Element element)
        {
            var b = element.get_BoundingBox(null);
            return b != null && Outline.Contains(b.Min, Tolerance) && Outline.Contains(b.Max, Tolerance);
        }
    }

    public abstract partial class ElementLogicalFilter : ElementFilter
    {
        protected readonly List<ElementFilter> _filters;
        protected ElementLogicalFilter(IEnumerable<ElementFilter> filters) : base(false) { _filters = filters.ToList(); }
        public IList<ElementFilter> GetFilters() => _filters.ToList();
        public void AddFilter(ElementFilter filter) => _filters.Add(filter);
    }

    public partial class LogicalOrFilter : ElementLogicalFilter
    {
        public LogicalOrFilter(ElementFilter filter1, ElementFilter filter2) : base(new[] { filter1, filter2 }) { }
        public LogicalOrFilter(IList<ElementFilter> filters) : base(filters) { }
        internal override bool Matches(Element element) => _filters.Any(f => f.PassesFilter(element));
    }

    public partial class LogicalAndFilter : ElementLogicalFilter
    {
        public LogicalAndFilter(ElementFilter filter1, ElementFilter filter2) : base(new[] { filter1, filter2 }) { }
        public LogicalAndFilter(IList<ElementFilter> filters) : base(filters) { }
        internal override bool Matches(Element element) => _filters.All(f => f.PassesFilter(element));
    }
}
