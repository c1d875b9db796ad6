// Замена Revit API (хост недоступен): OverrideGraphicSettings — переопределение графики элемента на виде (View.SetElementOverrides)
namespace Autodesk.Revit.DB
{
    public partial class OverrideGraphicSettings : System.IDisposable
    {
        public OverrideGraphicSettings() { }

        public OverrideGraphicSettings(OverrideGraphicSettings other)
        {
            SurfaceForegroundPatternId = other.SurfaceForegroundPatternId;
            SurfaceForegroundPatternColor = other.SurfaceForegroundPatternColor == null ? null : new Color(other.SurfaceForegroundPatternColor.Red, other.SurfaceForegroundPatternColor.Green, other.SurfaceForegroundPatternColor.Blue);
        }

        /// <summary>InvalidElementId — без переопределения.</summary>
        public ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;

        /// <summary>null — без переопределения (в Revit — недействительный цвет).</summary>
        public Color SurfaceForegroundPatternColor { get; private set; }

        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId fillPatternId)
        {
            // A null id quietly clears the override in this stub, and a null color in the setter
            // below does the same, while Revit throws ArgumentNullException for null arguments.
            SurfaceForegroundPatternId = fillPatternId ?? ElementId.InvalidElementId;
            return this;
        }

        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color)
        {
            SurfaceForegroundPatternColor = color == null ? null : new Color(color.Red, color.Green, color.Blue);
            return this;
        }

        public void Dispose() { }
    }
}
