// Замена Revit API (хост недоступен): DirectShape — элемент с заданной геометрией и категорией
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class DirectShape : Element
    {
        private readonly List<GeometryObject> _shape = new List<GeometryObject>();

        /// <summary>Сторона хоста; код плагина создаёт через DirectShape.CreateElement.</summary>
        public DirectShape(Document document, BuiltInCategory category)
            : base(document, category, string.Empty)
        {
        }

        /// <summary>
        /// Setting these properties needs no open transaction in this stub. Revit throws
        /// ModificationOutsideTransactionException for a change made outside a transaction.
        /// </summary>
        public string ApplicationId { get; set; } = string.Empty;
        public string ApplicationDataId { get; set; } = string.Empty;

        public static bool IsValidCategoryId(ElementId categoryId, Document document)
        {
            if (categoryId == null || categoryId == ElementId.InvalidElementId || !Enum.IsDefined(typeof(BuiltInCategory), (int)categoryId.Value)) return false;
            var c = Category.GetCategory(document, categoryId);
            return c != null && c.CategoryType == CategoryType.Model;
        }

        public static DirectShape CreateElement(Document document, ElementId categoryId)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(document));
            if (!IsValidCategoryId(categoryId, document))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The category is not valid for a DirectShape.", nameof(categoryId));
            document.CheckModifiable();
            return new DirectShape(document, (BuiltInCategory)categoryId.Value);
        }

        /// <summary>Допустимы тела, сетки, кривые, точки и полилинии.</summary>
        public static bool IsValidGeometry(GeometryObject geometry) =>
            geometry is Solid || geometry is Mesh || geometry is Curve c && c.IsBound || geometry is Point || geometry is PolyLine;

        public bool IsValidShape(IList<GeometryObject> shape) => shape != null && shape.All(IsValidGeometry);

        public void SetShape(IList<GeometryObject> shape)
        {
            Validate(shape);
            Document.CheckModifiable();
            _shape.Clear();
            _shape.AddRange(shape);
        }

        private void Validate(IList<GeometryObject> shape)
        {
            if (shape == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(shape));
            if (!IsValidShape(shape)) throw new Autodesk.Revit.Exceptions.ArgumentException("The shape contains invalid geometry.", nameof(shape));
        }

        protected internal override void TransformBy(Transform transform, Line rotationAxis, double angle)
        {
            base.TransformBy(transform, rotationAxis, angle);
            TransformOwnGeometry(_shape, transform);
        }

        protected internal override IEnumerable<GeometryObject> BuildGeometry(Options options) => _shape.Concat(base.BuildGeometry(options));
    }
}
