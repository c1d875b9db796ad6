/*
 * Groups exported rows by node number, with columns fixed at construction. AddRow appends each row
 * to its node's list, creating it on first use, and counts it; LoadCaseCount is only stored.
 */
using System.Collections.Generic;
using System.Linq;

namespace CreateDirectShapes
{
    internal sealed class LiraNodeDisplacementsExportData
    {
        public LiraNodeDisplacementsExportData(IEnumerable<string> columns)
        {
            // ToArray takes a snapshot, so later changes to the source sequence don't alter
            // Columns.
            Columns = columns.ToArray();
        }

        public IReadOnlyList<string> Columns { get; }
        /// <summary>
        /// Sorted keys make enumeration yield nodes in ascending number order.
        /// </summary>
        public SortedDictionary<int, List<IReadOnlyDictionary<string, string>>> RowsByNode { get; } =
            new SortedDictionary<int, List<IReadOnlyDictionary<string, string>>>();
        public int LoadCaseCount { get; set; }
        public int RowCount { get; private set; }

        public void AddRow(int nodeNumber, IReadOnlyDictionary<string, string> values)
        {
            if (!RowsByNode.TryGetValue(nodeNumber, out List<IReadOnlyDictionary<string, string>> rows))
            {
                rows = new List<IReadOnlyDictionary<string, string>>();
                RowsByNode.Add(nodeNumber, rows);
            }

            rows.Add(values);
            // Counts rows across all nodes, so repeated node numbers still each add one.
            RowCount++;
        }
    }
}
