// Замена Revit API (хост недоступен): FilteredElementCollector — настоящая фильтрация элементов документа/вида
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Порядок — по возрастанию Id. Как в Revit, без хотя бы одного фильтра перебор запрещён.
    /// Коллектор по виду: элементы, видимые на виде (см. View.ShowsElement).
    /// </summary>
    public partial class FilteredElementCollector : IEnumerable<Element>, IDisposable
    {
        private readonly Document _document;
        private readonly Func<IEnumerable<Element>> _source;
        private readonly List<Func<Element, bool>> _filters = new List<Func<Element, bool>>();
        private bool _hasFilter;

        public FilteredElementCollector(Document document)
        {
            _document = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(document));
            _source = () => document.AllElements;
        }

        public FilteredElementCollector(Document document, ElementId viewId)
        {
            _document = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(document));
            var view = document.GetElement(viewId) as View
                       ?? throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.", nameof(viewId));
            if (view.IsTemplate) throw new Autodesk.Revit.Exceptions.ArgumentException("The view is a view template.", nameof(viewId));
            _source = () => document.AllElements.Where(view.ShowsElement);
        }
        /// <summary>
        /// Dispose has an empty body in this stub, whereas the Revit collector frees its native
        /// resources.
        /// </summary>
        public void Dispose() { }

        private FilteredElementCollector Add(Func<Element, bool> predicate, bool countsAsFilter = true)
        {
            _filters.Add(predicate);
            _hasFilter |= countsAsFilter;
            return this;
        }

        public FilteredElementCollector WherePasses(ElementFilter filter)
        {
            if (filter == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(filter));
            return Add(filter.PassesFilter);
        }

        public FilteredElementCollector OfClass(Type type) => WherePasses(new ElementClassFilter(type));
        public FilteredElementCollector OfCategory(BuiltInCategory category) => WherePasses(new ElementCategoryFilter(category));
        public FilteredElementCollector OfCategoryId(ElementId categoryId) => WherePasses(new ElementCategoryFilter(categoryId));
        public FilteredElementCollector WhereElementIsNotElementType() => WherePasses(new ElementIsElementTypeFilter(true));

        private IEnumerable<Element> Run()
        {
            if (!_hasFilter)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The collector does not have a filter applied.  Extraction or iteration of elements is not permitted without a filter.");
            return _source().Where(e => e.IsValidObject && _filters.All(f => f(e))).ToList();
        }

        public IList<Element> ToElements() => Run().ToList();
        public ICollection<ElementId> ToElementIds() => Run().Select(e => e.Id).ToList();
        public int GetElementCount() => Run().Count();
        public IEnumerator<Element> GetEnumerator() => Run().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
