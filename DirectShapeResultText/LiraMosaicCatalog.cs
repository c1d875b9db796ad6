/*
 * Describes what a result source offers: its list of load cases and three flags saying which
 * combination data exist. IsAvailable turns those flags into a yes or no for a single combination
 * option, so callers can filter RsnOptions and RsuOptions down to what can actually be shown.
 */
using System;
using System.Collections.Generic;

namespace DirectShapeResultText
{
    internal sealed class LiraMosaicCatalog
    {
        public LiraMosaicCatalog(
            IReadOnlyList<LiraLoadCaseOption> loadCases,
            bool hasRsnValues = false,
            bool hasRsnExtrema = false,
            bool hasRsuValues = false)
        {
            LoadCases = loadCases ?? throw new ArgumentNullException(nameof(loadCases));
            HasRsnValues = hasRsnValues;
            HasRsnExtrema = hasRsnExtrema;
            HasRsuValues = hasRsuValues;
        }

        public IReadOnlyList<LiraLoadCaseOption> LoadCases { get; }

        public bool HasRsnValues { get; }

        public bool HasRsnExtrema { get; }

        public bool HasRsuValues { get; }

        /// <summary>
        /// Null returns false. RSU options depend only on RSU values. RSN extremum options are also
        /// offered when only RSN values exist; for example, hasRsnValues true and hasRsnExtrema
        /// false still allows MAXIMUM. Numbered RSN options need RSN values.
        /// </summary>
        public bool IsAvailable(LiraCombinationOption option)
        {
            if (option == null)
            {
                return false;
            }

            if (option.Family == LiraCombinationFamily.Rsu)
            {
                return HasRsuValues;
            }

            if (option.Storage == LiraCombinationStorage.Extrema)
            {
                return HasRsnExtrema || HasRsnValues;
            }

            return HasRsnValues;
        }
    }
}
