// Замена Revit API (хост недоступен): Rebar, RebarInSystem, RebarShape — несущая арматура: осевые линии стержней и форма
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Structure
{
    /// <summary>Форма арматуры (по имени, например «01»).</summary>
    public partial class RebarShape : ElementType
    {
        /// <summary>Форма арматуры (сторона хоста).</summary>
        public RebarShape(Document document, string name)
            : base(document, name, BuiltInCategory.OST_Rebar, "Форма арматуры")
        {
        }
    }

    /// <summary>
    /// Арматурный набор: осевые линии каждого стержня (геометрия — линии, как у Revit при ComputeReferences),
    /// число стержней, форма, диаметр (REBAR_BAR_DIAMETER).
    /// </summary>
    public partial class Rebar : Element
    {
        private readonly List<Curve> _barCurves;
        private readonly ElementId _shapeId;

        /// <summary>Набор по осевым линиям стержней (сторона хоста); quantity — число стержней.</summary>
        public Rebar(Document document, IEnumerable<Curve> barCurves, int quantity, double barDiameter, RebarShape shape = null)
            : base(document, BuiltInCategory.OST_Rebar, "Арматура")
        {
            _barCurves = barCurves.ToList();
            Quantity = quantity;
            _shapeId = shape?.Id ?? ElementId.InvalidElementId;
            AddParameter(BuiltInParameter.REBAR_BAR_DIAMETER, StorageType.Double, barDiameter, true, SpecTypeId.Length);
        }

        public int Quantity { get; }

        public ElementId GetShapeId() => _shapeId;

        protected internal override IEnumerable<GeometryObject> BuildGeometry(Options options) =>
            _barCurves.Select(c => (GeometryObject)c.Clone()).Concat(base.BuildGeometry(options)).ToList();
    }

    /// <summary>Стержни арматуры по площади/траектории (система).</summary>
    public partial class RebarInSystem : Element
    {
        private readonly List<Curve> _barCurves;

        /// <summary>Стержни системы (сторона хоста).</summary>
        public RebarInSystem(Document document, IEnumerable<Curve> barCurves, int quantity)
            : base(document, BuiltInCategory.OST_Rebar, "Арматура в системе")
        {
            _barCurves = barCurves.ToList();
            Quantity = quantity;
        }

        public int Quantity { get; }

        protected internal override IEnumerable<GeometryObject> BuildGeometry(Options options) =>
            _barCurves.Select(c => (GeometryObject)c.Clone()).Concat(base.BuildGeometry(options)).ToList();
    }
}
