// Замена Revit API (хост недоступен): Floor — перекрытие по контуру: верх на уровне + смещение, толщина вниз
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Floor : Element
    {
        private readonly List<XYZ> _boundary;

        /// <summary>Перекрытие (сторона хоста): контур в плане (Z не важен), толщина (футы), уровень и смещение верха от уровня.</summary>
        public Floor(Document document, IList<XYZ> boundary, double thickness, Level level = null, double offset = 0)
            : base(document, BuiltInCategory.OST_Floors, "Перекрытие")
        {
            _boundary = boundary.Select(p => new XYZ(p.X, p.Y, 0)).ToList();
            LevelId = level?.Id ?? ElementId.InvalidElementId;
            AddParameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, StorageType.Double, offset, false, SpecTypeId.Length);
            AddParameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM, StorageType.Double, thickness, true, SpecTypeId.Length);
        }

        /// <summary>Отметка верха перекрытия.</summary>
        internal double TopElevation =>
            ((Document.GetElement(LevelId) as Level)?.Elevation ?? 0.0) + get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM).AsDouble();

        protected internal override void TransformBy(Transform transform, Line rotationAxis, double angle)
        {
            base.TransformBy(transform, rotationAxis, angle);
            for (var i = 0; i < _boundary.Count; i++)
            {
                var p = transform.OfPoint(_boundary[i]);
                _boundary[i] = new XYZ(p.X, p.Y, 0);
            }
        }

        protected internal override IEnumerable<GeometryObject> BuildGeometry(Options options)
        {
            var own = new List<GeometryObject>(base.BuildGeometry(options));
            var thickness = get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM).AsDouble();
            if (_boundary.Count < 3 || thickness <= 0) return own;
            var top = TopElevation;
            var loop = _boundary.Select(p => new XYZ(p.X, p.Y, top - thickness)).ToList();
            own.Insert(0, HostGeometry.Prism(loop, new XYZ(0, 0, thickness)));
            return own;
        }
    }
}
