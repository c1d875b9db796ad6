// Замена Revit API (хост недоступен): DimensionType, SpotDimensionType, Dimension, SpotDimension, ReferenceArray — размеры и высотные отметки
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum DimensionStyleType
    {
        /// <summary>
        /// Only three style values exist here, numbered as in Revit; Revit's enum has more, such as
        /// angular, radial and diameter styles.
        /// </summary>
        Linear = 0, SpotElevation = 4, SpotSlope = 6,
    }

    public partial class DimensionType : ElementType
    {
        /// <summary>Тип размера (сторона хоста).</summary>
        public DimensionType(Document document, string name, DimensionStyleType styleType = DimensionStyleType.Linear)
            : base(document, name, styleType >= DimensionStyleType.SpotElevation && styleType <= DimensionStyleType.SpotSlope
                ? BuiltInCategory.OST_SpotElevations : BuiltInCategory.OST_Dimensions, "Размер")
        {
            // Revit's DimensionType has no public constructor. Here the category follows the
            // style: SpotElevation and SpotSlope give OST_SpotElevations, and Linear gives
            // OST_Dimensions.
            StyleType = styleType;
        }

        public DimensionStyleType StyleType { get; }
    }

    public partial class SpotDimensionType : DimensionType
    {
        /// <summary>Тип высотной отметки (сторона хоста).</summary>
        public SpotDimensionType(Document document, string name)
            : base(document, name, DimensionStyleType.SpotElevation)
        {
        }
    }

    public partial class ReferenceArray : IEnumerable
    {
        private readonly List<Reference> _items = new List<Reference>();
        public ReferenceArray() { }
        public int Size => _items.Count;
        public Reference this[int index] => _items[index];
        public void Append(Reference reference) => _items.Add(reference);
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    /// <summary>Размер на виде: линия размера и ссылки (ReferenceArray) на грани/рёбра элементов.</summary>
    public partial class Dimension : Element
    {
        private readonly List<Reference> _references;

        internal Dimension(Document document, View view, Line line, IEnumerable<Reference> references, ElementId typeId, BuiltInCategory category = BuiltInCategory.OST_Dimensions)
            : base(document, category, string.Empty)
        {
            OwnerViewId = view.Id;
            TypeId = typeId ?? ElementId.InvalidElementId;
            Curve = line;
            _references = references.ToList();
        }

        public Curve Curve { get; }
        public View View => Document.GetElement(OwnerViewId) as View;
        public ReferenceArray References
        {
            get
            {
                var array = new ReferenceArray();
                foreach (var r in _references) array.Append(r);
                return array;
            }
        }

        protected internal override BoundingBoxXYZ ComputeBoundingBox(View view) =>
            Curve != null && Curve.IsBound ? BoundingBoxXYZ.FromPoints(Curve.Tessellate()) : null;
    }

    /// <summary>Высотная отметка на грани: точка отметки (Origin) и точки выноски.</summary>
    public partial class SpotDimension : Dimension
    {
        internal SpotDimension(Document document, View view, Reference reference, XYZ origin, XYZ leaderEnd, ElementId typeId)
            : base(document, view, null, new[] { reference }, typeId, BuiltInCategory.OST_SpotElevations)
        {
            Origin = origin;
            LeaderEndPosition = leaderEnd;
        }

        public XYZ Origin { get; }
        public XYZ LeaderEndPosition { get; }

        protected internal override BoundingBoxXYZ ComputeBoundingBox(View view) => BoundingBoxXYZ.FromPoints(new[] { Origin, LeaderEndPosition });
    }
}
