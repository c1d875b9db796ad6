/*
 * Helpers for colouring result elements in a view: one finds a solid fill pattern in the document,
 * and the other overrides an element's surface foreground pattern and colour with it.
 */
using System.Linq;
using Revit = Autodesk.Revit.DB;

namespace LiraResultsViewer
{
    internal static class ResultsGraphics
    {
        /// <summary>
        /// Returns the first solid fill pattern the collector yields, or InvalidElementId when the
        /// document has none.
        /// </summary>
        public static Revit.ElementId GetSolidFillPatternId(Revit.Document document)
        {
            return new Revit.FilteredElementCollector(document)
                       .OfClass(typeof(Revit.FillPatternElement))
                       .Cast<Revit.FillPatternElement>()
                       .FirstOrDefault(item => item.GetFillPattern().IsSolidFill)?.Id
                   ?? Revit.ElementId.InvalidElementId;
        }

        /// <summary>
        /// Builds fresh override settings, so any other overrides the element had in this view are
        /// replaced. The caller must have an open transaction, because this changes the view.
        /// </summary>
        public static void ApplySurfaceColor(Revit.View view, Revit.ElementId elementId, Revit.ElementId fillPatternId, Revit.Color color)
        {
            var overrides = new Revit.OverrideGraphicSettings();
            overrides.SetSurfaceForegroundPatternId(fillPatternId);
            overrides.SetSurfaceForegroundPatternColor(color);
            view.SetElementOverrides(elementId, overrides);
        }
    }
}
