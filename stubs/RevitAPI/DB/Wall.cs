// Замена Revit API (хост недоступен): Wall — стена по линии: ширина, высота из параметров, тело-параллелепипед
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class Wall : Element
    {
        private readonly double _width;
        private bool _flipped;

        /// <summary>
        /// Стена по линии привязки (сторона хоста): низ — отметка уровня + смещение снизу; высота — неприсоединённая,
        /// либо до уровня WALL_HEIGHT_TYPE + смещение сверху, если он задан.
        /// </summary>
        public Wall(Document document, Curve locationCurve, double width, double height, Level level = null, double baseOffset = 0)
            : base(document, BuiltInCategory.OST_Walls, "Стена")
        {
            _width = width;
            Location = new LocationCurve(locationCurve);
            LevelId = level?.Id ?? ElementId.InvalidElementId;
            AddParameter(BuiltInParameter.WALL_BASE_CONSTRAINT, StorageType.ElementId, LevelId);
            AddParameter(BuiltInParameter.WALL_BASE_OFFSET, StorageType.Double, baseOffset, false, SpecTypeId.Length);
            AddParameter(BuiltInParameter.WALL_HEIGHT_TYPE, StorageType.ElementId, ElementId.InvalidElementId);
            AddParameter(BuiltInParameter.WALL_TOP_OFFSET, StorageType.Double, 0.0, false, SpecTypeId.Length);
            AddParameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM, StorageType.Double, height, false, SpecTypeId.Length);
        }

        /// <summary>
        /// Here the width is a fixed value set in the constructor, whereas in Revit it comes from
        /// the wall type.
        /// </summary>
        public double Width => _width;

        /// <summary>Наружная сторона: слева от направления линии (как при обходе по часовой стрелке), либо наоборот, если стена развёрнута.</summary>
        public XYZ Orientation
        {
            get
            {
                var c = (Location as LocationCurve)?.Curve;
                if (c == null) return XYZ.BasisY;
                var d = c.ComputeDerivatives(0.5, true).BasisX;
                var o = XYZ.BasisZ.CrossProduct(new XYZ(d.X, d.Y, 0)).Normalize();
                return _flipped ? o.Negate() : o;
            }
        }

        private double LevelElevation(ElementId id) => (Document.GetElement(id) as Level)?.Elevation ?? 0.0;

        internal double BaseElevation =>
            LevelElevation(get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT).AsElementId()) + get_Parameter(BuiltInParameter.WALL_BASE_OFFSET).AsDouble();

        internal double Height
        {
            get
            {
                var top = get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).AsElementId();
                if (Document.GetElement(top) is Level topLevel)
                    return topLevel.Elevation + get_Parameter(BuiltInParameter.WALL_TOP_OFFSET).AsDouble() - BaseElevation;
                return get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).AsDouble();
            }
        }

        protected internal override IEnumerable<GeometryObject> BuildGeometry(Options options)
        {
            var own = new List<GeometryObject>(base.BuildGeometry(options));
            var c = (Location as LocationCurve)?.Curve;
            if (c == null || !c.IsBound || _width <= 0 || Height <= 0) return own;
            var z = BaseElevation;
            // Only the two endpoints are used, so an arc wall gets a straight box between them in
            // this stub, while Revit's wall geometry follows the curve.
            var p0 = c.GetEndPoint(0); var p1 = c.GetEndPoint(1);
            var a = new XYZ(p0.X, p0.Y, z); var b = new XYZ(p1.X, p1.Y, z);
            var n = XYZ.BasisZ.CrossProduct(b - a).Normalize() * (_width / 2);
            var loop = new List<XYZ> { a - n, b - n, b + n, a + n };
            own.Insert(0, HostGeometry.Prism(loop, new XYZ(0, 0, Height)));
            return own;
        }
    }
}
