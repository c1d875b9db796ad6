// Замена Revit API (хост недоступен): Autodesk.Revit.Creation.Document — создание элементов документа (Document.Create)
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Creation
{
    public partial class Document
    {
        private readonly Autodesk.Revit.DB.Document _document;

        internal Document(Autodesk.Revit.DB.Document document) { _document = document; }

        /// <summary>Группа модели из элементов; тип группы создаётся новый.</summary>
        public Group NewGroup(ICollection<ElementId> elementIds)
        {
            if (elementIds == null || elementIds.Count == 0 || elementIds.Any(id => _document.GetElement(id) == null))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The elements cannot be grouped.", nameof(elementIds));
            _document.CheckModifiable();
            var type = new GroupType(_document, "Группа модели " + (_document.AllElements.OfType<GroupType>().Count() + 1));
            return new Group(_document, type, elementIds);
        }

        /// <summary>Размер на виде по ссылкам (не меньше двух) вдоль линии; тип — заданный либо первый линейный.</summary>
        public Dimension NewDimension(View view, Line line, ReferenceArray references, DimensionType dimensionType)
        {
            if (view == null || line == null || references == null)
                throw new Autodesk.Revit.Exceptions.ArgumentNullException(view == null ? nameof(view) : line == null ? nameof(line) : nameof(references));
            if (references.Size < 2 || references.Cast<Reference>().Any(r => _document.GetElement(r) == null))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The references are not geometric references.", nameof(references));
            _document.CheckModifiable();
            var typeId = dimensionType?.Id ?? _document.AllElements.OfType<DimensionType>().FirstOrDefault(t => t.StyleType == DimensionStyleType.Linear)?.Id;
            return new Dimension(_document, view, line, references.Cast<Reference>(), typeId);
        }

        /// <summary>Высотная отметка по ссылке на грань; тип — первый тип высотных отметок документа.</summary>
        public SpotDimension NewSpotElevation(View view, Reference reference, XYZ origin, XYZ bend, XYZ end, XYZ refPt, bool hasLeader)
        {
            if (view == null || reference == null || origin == null)
                throw new Autodesk.Revit.Exceptions.ArgumentNullException(view == null ? nameof(view) : reference == null ? nameof(reference) : nameof(origin));
            var element = _document.GetElement(reference);
            if (element == null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The reference is not valid for a spot elevation.", nameof(reference));
            // Точка refPt, по которой берётся отметка, должна лежать на грани ссылки.
            var face = reference.ElementReferenceType != ElementReferenceType.REFERENCE_TYPE_SURFACE ? null
                : element.get_Geometry(new Options { ComputeReferences = true })?.OfType<Solid>()
                    .SelectMany(s => s.Faces.Cast<Face>()).OfType<PlanarFace>()
                    .FirstOrDefault(f => f.Reference.Index == reference.Index);
            if (face != null && (refPt == null || Math.Abs((refPt - face.Origin).DotProduct(face.FaceNormal)) > 1e-6))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The point cannot be projected to the reference.", nameof(refPt));
            _document.CheckModifiable();
            var typeId = _document.AllElements.OfType<SpotDimensionType>().FirstOrDefault()?.Id;
            // This stub ignores bend: without a leader the end point is origin, and with one it is
            // end. Revit uses bend as the bend point of the leader.
            return new SpotDimension(_document, view, reference, origin, hasLeader ? end : origin, typeId);
        }

        /// <summary>Экземпляр семейства по линии на виде (линейный элемент узла).</summary>
        public FamilyInstance NewFamilyInstance(Line line, FamilySymbol symbol, View specView)
        {
            if (line == null || symbol == null || specView == null)
                throw new Autodesk.Revit.Exceptions.ArgumentNullException(line == null ? nameof(line) : symbol == null ? nameof(symbol) : nameof(specView));
            if (!symbol.IsActive) throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not active.", nameof(symbol));
            _document.CheckModifiable();
            return new FamilyInstance(_document, symbol, line, Autodesk.Revit.DB.Structure.StructuralType.NonStructural) { OwnerViewId = specView.Id };
        }
    }
}
