/*
 * Collects exported force rows grouped by element number, keeping each element's rows in insertion
 * order and elements in ascending numeric order. Rows enter one at a time through AddRow, and
 * Merge folds another instance in by replaying its rows through AddRow, so RowCount stays
 * consistent.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CreateDirectShapes
{
    internal static partial class LiraLoadCaseForcesReader
    {
    }

    internal sealed class LiraForcesExportData
    {
        public LiraForcesExportData(IEnumerable<string> columns, IEnumerable<string> forceComponents)
        {
            // ToArray copies the sequences, so later changes to the caller's collections do not
            // alter this instance.
            Columns = columns.ToArray();
            ForceComponents = forceComponents.ToArray();
        }

        public IReadOnlyList<string> Columns { get; }

        public IReadOnlyList<string> ForceComponents { get; }

        public SortedDictionary<int, List<IReadOnlyDictionary<string, string>>> RowsByElement { get; } =
            new SortedDictionary<int, List<IReadOnlyDictionary<string, string>>>();

        public int LoadCaseCount { get; set; }

        /// <summary>
        /// Counts every row across all elements, unlike RowsByElement.Count, which counts distinct
        /// elements.
        /// </summary>
        public int RowCount { get; private set; }

        public void AddRow(int elementNumber, IReadOnlyDictionary<string, string> values)
        {
            List<IReadOnlyDictionary<string, string>> rows;
            if (!RowsByElement.TryGetValue(elementNumber, out rows))
            {
                rows = new List<IReadOnlyDictionary<string, string>>();
                RowsByElement.Add(elementNumber, rows);
            }

            rows.Add(values);
            RowCount++;
        }

        public void Merge(LiraForcesExportData source)
        {
            if (source == null)
            {
                return;
            }

            // Takes the larger count rather than summing, so merging 3 and 5 load cases gives 5.
            LoadCaseCount = Math.Max(LoadCaseCount, source.LoadCaseCount);
            foreach (KeyValuePair<int, List<IReadOnlyDictionary<string, string>>> item in source.RowsByElement)
            {
                foreach (IReadOnlyDictionary<string, string> values in item.Value)
                {
                    // Row dictionaries are added by reference, so both instances share them.
                    AddRow(item.Key, values);
                }
            }
        }
    }
}
