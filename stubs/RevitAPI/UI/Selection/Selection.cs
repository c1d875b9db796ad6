// Замена Revit API (хост недоступен): Selection — выделение и указание объектов заранее заданными ответами
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Element = 1, Edge = 3, Face = 4 }

    [Flags]
    public enum ObjectSnapTypes
    {
        None = 0, Endpoints = 1, Midpoints = 2, Nearest = 4, Intersections = 16, Centers = 32,
        Quadrants = 512, Points = 1024,
    }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    /// <summary>
    /// Выделение хранится в документе. Указание (Pick*) берёт следующий ответ из очереди PickAnswers документа:
    /// Element / ElementId / Reference для PickObject, их набор для PickObjects и PickElementsByRectangle, XYZ для PickPoint.
    /// Пустая очередь — пользователь отменил: OperationCanceledException. Фильтр отбрасывает запрещённые элементы.
    /// </summary>
    public partial class Selection
    {
        private readonly Document _document;

        internal Selection(Document document) { _document = document; }

        /// <summary>Очередь ответов пользователя (сторона хоста и тестов).</summary>
        public Queue<object> PickAnswers => _document._pickAnswers;

        public ICollection<ElementId> GetElementIds() => _document._selection.ToList();

        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            if (elementIds == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(elementIds));
            _document._selection.Clear();
            _document._selection.AddRange(elementIds.Where(id => _document.GetElement(id) != null).Distinct());
        }

        private object Next()
        {
            if (_document._pickAnswers.Count == 0) throw new Autodesk.Revit.Exceptions.OperationCanceledException();
            return _document._pickAnswers.Dequeue();
        }

        private Reference ToReference(object answer)
        {
            switch (answer)
            {
                case Reference r: return r;
                case Element e: return new Reference(e);
                case ElementId id:
                    var el = _document.GetElement(id) ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The picked element does not exist.");
                    return new Reference(el);
                default:
                    throw new Autodesk.Revit.Exceptions.InvalidOperationException("The queued answer is not an element: " + answer);
            }
        }

        /// <summary>
        /// Only AllowElement is consulted here. AllowReference is never called, so a filter that
        /// rejects through it has no effect in this stub.
        /// </summary>
        private bool Allowed(Reference r, ISelectionFilter filter)
        {
            if (filter == null) return true;
            var e = _document.GetElement(r);
            return e != null && filter.AllowElement(e);
        }

        private List<Reference> ToReferences(object answer)
        {
            if (answer is IEnumerable many && !(answer is string)) return many.Cast<object>().Select(ToReference).ToList();
            return new List<Reference> { ToReference(answer) };
        }
        /// <summary>
        /// objectType and statusPrompt are ignored in both overloads. Each answer becomes a
        /// whole-element Reference, whereas Revit limits the pick to elements, edges or faces
        /// according to objectType and shows the prompt.
        /// </summary>
        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt) => PickObjects(objectType, selectionFilter, statusPrompt, null);

        /// <summary>Предвыбор (pPreSelected) не добавляется: ответ очереди — весь итог выбора.</summary>
        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt, IList<Reference> pPreSelected) =>
            ToReferences(Next()).Where(r => Allowed(r, selectionFilter)).ToList();

        /// <summary>
        /// snapSettings and statusPrompt are ignored in this stub, which just returns the next
        /// queued XYZ. Revit uses them for snapping and for the status bar.
        /// </summary>
        public XYZ PickPoint(ObjectSnapTypes snapSettings, string statusPrompt)
        {
            var answer = Next();
            return answer as XYZ ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The queued answer is not a point: " + answer);
        }
    }
}
