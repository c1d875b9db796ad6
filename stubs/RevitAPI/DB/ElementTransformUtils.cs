// Замена Revit API (хост недоступен): ElementTransformUtils — перенос и поворот элементов (положение и собственная геометрия)
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public static partial class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementToMove, XYZ translation) =>
            MoveElements(document, new List<ElementId> { elementToMove }, translation);

        public static void MoveElements(Document document, ICollection<ElementId> elementsToMove, XYZ translation) =>
            Apply(document, elementsToMove, Transform.CreateTranslation(translation));

        public static void RotateElement(Document document, ElementId elementToRotate, Line axis, double angle) =>
            RotateElements(document, new List<ElementId> { elementToRotate }, axis, angle);

        public static void RotateElements(Document document, ICollection<ElementId> elementsToRotate, Line axis, double angle) =>
            Apply(document, elementsToRotate, Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin), axis, angle);

        private static void Apply(Document document, ICollection<ElementId> ids, Transform transform, Line axis = null, double angle = 0)
        {
            document.CheckModifiable();
            var elements = new List<Element>();
            foreach (var id in ids)
            {
                var e = document.GetElement(id) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element " + id + " does not exist in the document.", nameof(ids));
                elements.Add(e);
            }
            foreach (var e in elements) e.TransformBy(transform, axis, angle);
        }
    }
}
