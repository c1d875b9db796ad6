/*
 * Holds the working data for exporting reinforcement results per element. LiraSelectedElement
 * pairs element data with its kind. LiraReinforcementExportData collects column names without
 * duplicates, in the order they first appear, along with per-element values, kinds and errors.
 * Merge folds one such collection into another. LiraReinforcementRequestState counts the current
 * run of consecutive single-element failures, and any recorded success resets that run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CreateDirectShapes;

internal static partial class LiraCsvExporter
{
    private sealed partial class LiraCombinedElementRow
    {
        public int ElementNumber { get; }
        public LiraElementKind Kind { get; set; }
    }

    private sealed class LiraSelectedElement
    {
        public LiraSelectedElement(LiraElementData element, LiraElementKind kind)
        {
            Element = element;
            Kind = kind;
        }

        public LiraElementData Element { get; }
        public LiraElementKind Kind { get; }
    }

    private sealed class LiraReinforcementExportData
    {
        /// <summary>
        /// Mirrors Columns so AddColumn can reject duplicates quickly while Columns keeps
        /// first-added order. Ordinal comparison treats names that differ only by case as separate
        /// columns.
        /// </summary>
        private readonly HashSet<string> _columns = new HashSet<string>(StringComparer.Ordinal);

        public List<string> Columns { get; } = new List<string>();

        /// <summary>
        /// Sorted by element number, so rows come out ascending whatever order elements were added
        /// in.
        /// </summary>
        public SortedDictionary<int, Dictionary<string, string>> ValuesByElement { get; } =
            new SortedDictionary<int, Dictionary<string, string>>();

        public Dictionary<int, LiraElementKind> ElementKinds { get; } = new Dictionary<int, LiraElementKind>();
        public Dictionary<int, string> ErrorsByElement { get; } = new Dictionary<int, string>();

        /// <summary>
        /// Entries from source overwrite existing values for the same element and column, as well
        /// as existing kinds and errors. A null source changes nothing.
        /// </summary>
        public void Merge(LiraReinforcementExportData source)
        {
            if (source == null)
            {
                return;
            }

            foreach (var column in source.Columns)
            {
                AddColumn(column);
            }

            foreach (var sourceRow in source.ValuesByElement)
            {
                var targetRow = GetValues(sourceRow.Key);
                foreach (var value in sourceRow.Value)
                {
                    targetRow[value.Key] = value.Value;
                }
            }

            foreach (var elementKind in source.ElementKinds)
            {
                ElementKinds[elementKind.Key] = elementKind.Value;
            }

            foreach (var error in source.ErrorsByElement)
            {
                ErrorsByElement[error.Key] = error.Value;
            }
        }

        public void AddColumn(string column)
        {
            if (_columns.Add(column))
            {
                Columns.Add(column);
            }
        }

        /// <summary>
        /// Creates and stores an empty map on first request, so callers can write straight into the
        /// returned dictionary.
        /// </summary>
        public Dictionary<string, string> GetValues(int elementNumber)
        {
            if (!ValuesByElement.TryGetValue(elementNumber, out var values))
            {
                values = new Dictionary<string, string>(StringComparer.Ordinal);
                ValuesByElement.Add(elementNumber, values);
            }

            return values;
        }
    }

    private sealed class LiraReinforcementRequestState
    {
        private readonly List<int> _consecutiveFailureNumbers = new List<int>();

        public void RecordSuccess()
        {
            _consecutiveFailureNumbers.Clear();
        }

        /// <summary>
        /// Returns the length of the current failure run. For example, failures on elements 5 and
        /// then 9 after a success return 1 and then 2. A repeated number is counted again.
        /// </summary>
        public int RecordSingleFailure(int elementNumber)
        {
            _consecutiveFailureNumbers.Add(elementNumber);
            return _consecutiveFailureNumbers.Count;
        }

        public string GetConsecutiveFailureNumbers()
        {
            // Invariant formatting gives text such as "5, 9" whatever the current culture.
            return string.Join(", ", _consecutiveFailureNumbers.Select(number => number.ToString(CultureInfo.InvariantCulture)));
        }
    }
}
