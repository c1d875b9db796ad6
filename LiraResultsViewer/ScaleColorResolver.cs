/*
 * Maps a numeric value to a Revit colour using scale rows ordered by their area sums. Each row's
 * AreaSum acts as an upper threshold, ScaleIntervalResolver picks the row, and values above the
 * last threshold get a separate overflow colour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Revit = Autodesk.Revit.DB;

namespace LiraResultsViewer
{
    internal sealed class ScaleRowSnapshot
    {
        public Color Color { get; set; }
        public double AreaSum { get; set; }
    }

    internal sealed class ScaleColorResolver
    {
        private readonly IReadOnlyList<ScaleRowSnapshot> _rows;
        private readonly IReadOnlyList<double> _thresholds;
        private readonly Revit.Color _overflowColor;

        /// <summary>
        /// Rows are sorted here, so callers may pass them in any order; an empty sequence is
        /// rejected.
        /// </summary>
        public ScaleColorResolver(IEnumerable<ScaleRowSnapshot> rows, Revit.Color overflowColor)
        {
            _rows = (rows ?? throw new ArgumentNullException(nameof(rows))).OrderBy(row => row.AreaSum).ToList();
            if (_rows.Count == 0)
                throw new ArgumentException("At least one scale row is required.", nameof(rows));
            _thresholds = _rows.Select(row => row.AreaSum).ToList();
            _overflowColor = overflowColor;
        }

        /// <summary>
        /// Example: thresholds 2.0 and 5.0 send 2.0 to row 0, 3.0 to row 1 and 6.0 to bucket 2,
        /// which equals the row count and yields the overflow colour. The alpha channel of the row
        /// colour is dropped.
        /// </summary>
        public Revit.Color Resolve(double value)
        {
            int bucket = ScaleIntervalResolver.ResolveBucket(_thresholds, value);
            if (bucket == _rows.Count)
                return _overflowColor;

            Color color = _rows[bucket].Color;
            return new Revit.Color(color.R, color.G, color.B);
        }
    }
}
