using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace QuaviBex.Geometry
{
    /// <summary>
    /// Источник линии: конструкция или арматура.
    /// </summary>
    public enum LineSourceKind
    {
        Wall,
        Column,
        Beam,
        Slab,
        Foundation,
        Rebar,
        RebarInSystem
    }

    /// <summary>
    /// Линия вида с элементом-источником.
    /// </summary>
    public class LineItem
    {
        /// <summary>
        /// Arguments are not checked. VisibleLineFilter drops items whose Line is null.
        /// </summary>
        public LineItem(Line line, ElementId elementId, LineSourceKind sourceKind)
        {
            Line = line;
            ElementId = elementId;
            SourceKind = sourceKind;
        }

        public Line Line { get; }

        public ElementId ElementId { get; }

        /// <summary>
        /// Rebar and RebarInSystem lines skip both visibility passes in VisibleLineFilter and are
        /// always kept.
        /// </summary>
        public LineSourceKind SourceKind { get; }
    }

    /// <summary>
    /// Группа линий одного направления в плоскости вида.
    /// </summary>
    public class DirectionGroup
    {
        /// <summary>Направление первой линии группы в модели.</summary>
        public XYZ Dir3D { get; set; }

        /// <summary>Составляющая направления по RightDirection вида.</summary>
        public double DirU { get; set; }

        /// <summary>Составляющая направления по UpDirection вида.</summary>
        public double DirV { get; set; }

        public IList<LineItem> Items { get; } = new List<LineItem>();
    }
}
