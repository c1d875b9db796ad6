/*
 * Collects the reinforcement values read from LIRA results into three integer-keyed dictionaries,
 * together with a list of warnings capped at twenty entries. Storage values sort their keys
 * ignoring case and silently drop entries that are unusable.
 */
using System;
using System.Collections.Generic;

namespace CreateDirectShapes
{
    internal sealed class LiraReinforcementReadResult
    {
        /// <summary>
        /// Warnings beyond this count are dropped without notice, so Warnings may understate how
        /// many problems occurred.
        /// </summary>
        private const int WarningLimit = 20;
        private readonly List<string> _warnings = new List<string>();

        private LiraReinforcementReadResult()
        {
        }

        public Dictionary<int, string> BarValues { get; } = new Dictionary<int, string>();
        public Dictionary<int, PlateReinforcementValues> PlateValues { get; } = new Dictionary<int, PlateReinforcementValues>();
        public Dictionary<int, LiraReinforcementStorageValues> StorageValues { get; } = new Dictionary<int, LiraReinforcementStorageValues>();
        public IReadOnlyList<string> Warnings => _warnings;

        /// <summary>
        /// The constructor is private, so instances are created only through this factory, which
        /// returns empty collections.
        /// </summary>
        public static LiraReinforcementReadResult Empty()
            => new LiraReinforcementReadResult();

        public void AddWarning(string warning)
        {
            if (_warnings.Count < WarningLimit)
                _warnings.Add(warning);
        }
    }

    internal sealed class LiraReinforcementStorageValues
    {
        /// <summary>
        /// Keys differing only in case refer to the same entry, and the last value set wins; Values
        /// enumerates them in sorted key order.
        /// </summary>
        private readonly SortedDictionary<string, double> _values = new SortedDictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        public LiraReinforcementStorageValues(string elementKind)
        {
            ElementKind = elementKind ?? string.Empty;
        }

        public string ElementKind { get; }
        public IReadOnlyDictionary<string, double> Values => _values;

        public void Set(string key, double value)
        {
            // Blank keys and NaN or infinite values are ignored, so the values stored are always
            // finite numbers.
            if (string.IsNullOrWhiteSpace(key) || double.IsNaN(value) || double.IsInfinity(value))
                return;

            _values[key] = value;
        }
    }

    internal sealed class PlateReinforcementValues
    {
        private readonly Dictionary<string, double> _values = new Dictionary<string, double>();

        public IReadOnlyDictionary<string, double> Values => _values;

        /// <summary>
        /// Unlike the storage values, any name and any number are accepted, and a repeated name
        /// overwrites the earlier value.
        /// </summary>
        public void Set(string parameterName, double value)
        {
            _values[parameterName] = value;
        }
    }
}
