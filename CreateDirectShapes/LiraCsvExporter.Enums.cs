/*
 * Private types shared by the exporter's parts: a value-reading delegate, element kind and
 * orientation categories, extremum kinds and output file formats.
 */
namespace CreateDirectShapes
{
    internal static partial class LiraCsvExporter
    {
        /// <summary>
        /// Returns a float and reports an integer status through error.
        /// </summary>
        private delegate float ValueGetter(out int error);

        private enum LiraElementKind
        {
            Unknown,
            Bar,
            Plate
        }

        private enum LiraElementOrientation
        {
            Other,
            Horizontal,
            Vertical
        }
        
        private enum ForceExtremumKind
        {
            Maximum,
            Minimum,
            AbsoluteMaximum
        }

        private enum LiraExportFileFormat
        {
            Csv,
            Xlsx,
            Xlsm,
            Xls
        }
    }
}
