// Замена Revit API (хост недоступен): GeometryObject, GeometryElement, GeometryInstance, Options, Point, PolyLine
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewDetailLevel { Undefined = 0, Coarse = 1, Medium = 2, Fine = 3 }

    public abstract partial class GeometryObject
    {
        /// <summary>
        /// Public setter in this stub; in Revit the graphics style id of a geometry object can only
        /// be read.
        /// </summary>
        public ElementId GraphicsStyleId { get; set; } = ElementId.InvalidElementId;

        /// <summary>Копия объекта, перенесённая преобразованием (для экземпляров и GetTransformed).</summary>
        internal abstract GeometryObject TransformedBy(Transform transform);

        /// <summary>Элемент, которому принадлежит геометрия (для ссылок Reference).</summary>
        internal ElementId OwnerId { get; set; } = ElementId.InvalidElementId;

        internal virtual void SetOwner(ElementId ownerId) { OwnerId = ownerId; }
    }

    public partial class Options
    {
        public Options() { }
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public View View { get; set; }
    }

    public partial class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _objects;

        internal GeometryElement(IEnumerable<GeometryObject> objects) { _objects = objects.ToList(); }

        public IEnumerator<GeometryObject> GetEnumerator() => _objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public GeometryElement GetTransformed(Transform transform) => new GeometryElement(_objects.Select(o => o.TransformedBy(transform)));

        internal override GeometryObject TransformedBy(Transform transform) => GetTransformed(transform);

        internal override void SetOwner(ElementId ownerId)
        {
            base.SetOwner(ownerId);
            foreach (var o in _objects) o.SetOwner(ownerId);
        }
    }

    public partial class GeometryInstance : GeometryObject
    {
        private readonly List<GeometryObject> _symbolGeometry;

        internal GeometryInstance(IEnumerable<GeometryObject> symbolGeometry, Transform transform, Element symbol = null)
        {
            _symbolGeometry = symbolGeometry.ToList();
            Transform = transform;
            _symbol = symbol;
        }

        private readonly Element _symbol;

        public Transform Transform { get; }

        /// <summary>Геометрия символа в координатах модели (уже с Transform).</summary>
        public GeometryElement GetInstanceGeometry() => GetInstanceGeometry(Transform.Identity);
        public GeometryElement GetInstanceGeometry(Transform transform) => Own(new GeometryElement(_symbolGeometry).GetTransformed(transform.Multiply(Transform)));

        private GeometryElement Own(GeometryElement g) { g.SetOwner(OwnerId); return g; }

        internal override GeometryObject TransformedBy(Transform transform) =>
            new GeometryInstance(_symbolGeometry, transform.Multiply(Transform), _symbol) { OwnerId = OwnerId };
    }

    public partial class Point : GeometryObject
    {
        private Point(XYZ coord) { Coord = coord; }
        public XYZ Coord { get; }
        public Reference Reference => new Reference(OwnerId);
        internal override GeometryObject TransformedBy(Transform transform) => new Point(transform.OfPoint(Coord)) { OwnerId = OwnerId };
    }

    public partial class PolyLine : GeometryObject
    {
        private readonly List<XYZ> _points;
        private PolyLine(IEnumerable<XYZ> points) { _points = points.ToList(); }
        public IList<XYZ> GetCoordinates() => _points.ToList();
        internal override GeometryObject TransformedBy(Transform transform) => new PolyLine(_points.Select(transform.OfPoint)) { OwnerId = OwnerId };
    }
}
