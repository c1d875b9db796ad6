/*
 * Defines the fixed set of result-combination choices a user can pick, split into RSN and RSU
 * families and built once into two static read-only lists. Each entry records how its results are
 * stored: either as plain values narrowed by a filter name and value, or as precomputed extrema
 * with no filter. Each entry also records which extremum it represents. Three private factory
 * helpers fill in the constant parts of each kind, so the lists only state what differs between
 * entries. Instances are immutable after construction.
 */
using System;
using System.Collections.Generic;

namespace DirectShapeResultText
{
    internal sealed class LiraCombinationOption
    {
        public LiraCombinationOption(
            string id,
            LiraCombinationFamily family,
            string displayName,
            LiraCombinationStorage storage,
            string filterName,
            string filterValue,
            LiraLoadCaseExtremumMode extremumMode)
        {
            // Only the id is mandatory and throws on null. The other strings fall back to empty,
            // so readers of DisplayName, FilterName and FilterValue never need a null check.
            Id = id ?? throw new ArgumentNullException(nameof(id));
            Family = family;
            DisplayName = displayName ?? string.Empty;
            Storage = storage;
            FilterName = filterName ?? string.Empty;
            FilterValue = filterValue ?? string.Empty;
            ExtremumMode = extremumMode;
        }

        public string Id { get; }

        public LiraCombinationFamily Family { get; }

        public string DisplayName { get; }

        public LiraCombinationStorage Storage { get; }

        public string FilterName { get; }

        public string FilterValue { get; }

        public LiraLoadCaseExtremumMode ExtremumMode { get; }

        /// <summary>
        /// The three numbered entries read stored values filtered by combination number, while the
        /// last three read stored extrema and carry no filter. Ids here all start with "Rsn" and
        /// those in RsuOptions with "Rsu", so an Id is unique across both lists.
        /// </summary>
        public static IReadOnlyList<LiraCombinationOption> RsnOptions { get; } =
            new List<LiraCombinationOption>
            {
                RsnValue("Rsn1", "РСН1", "1"),
                RsnValue("Rsn2", "РСН2", "2"),
                RsnValue("Rsn3", "РСН3", "3"),
                RsnExtremum("RsnMaximum", "MAXIMUM", LiraLoadCaseExtremumMode.Maximum),
                RsnExtremum("RsnMinimum", "MINIMUM", LiraLoadCaseExtremumMode.Minimum),
                RsnExtremum("RsnAbsoluteMaximum", "MAX ABS", LiraLoadCaseExtremumMode.AbsoluteMaximum)
            };

        /// <summary>
        /// Twelve entries cover the four limit-state codes C, CL, N and NL, each with Maximum,
        /// Minimum and AbsoluteMaximum. All max/min pairs come first and the four absolute-maximum
        /// entries follow, so list order is not grouped by code.
        /// </summary>
        public static IReadOnlyList<LiraCombinationOption> RsuOptions { get; } =
            new List<LiraCombinationOption>
            {
                Rsu("RsuCMaximum", "РСУ расч. MAX", "C", LiraLoadCaseExtremumMode.Maximum),
                Rsu("RsuCMinimum", "РСУ расч. MIN", "C", LiraLoadCaseExtremumMode.Minimum),
                Rsu("RsuCLMaximum", "РСУ расч. (длит.) MAX", "CL", LiraLoadCaseExtremumMode.Maximum),
                Rsu("RsuCLMinimum", "РСУ расч. (длит.) MIN", "CL", LiraLoadCaseExtremumMode.Minimum),
                Rsu("RsuNMaximum", "РСУ нормат. MAX", "N", LiraLoadCaseExtremumMode.Maximum),
                Rsu("RsuNMinimum", "РСУ нормат. MIN", "N", LiraLoadCaseExtremumMode.Minimum),
                Rsu("RsuNLMaximum", "РСУ нормат. (длит.) MAX", "NL", LiraLoadCaseExtremumMode.Maximum),
                Rsu("RsuNLMinimum", "РСУ нормат. (длит.) MIN", "NL", LiraLoadCaseExtremumMode.Minimum),
                Rsu("RsuCAbsoluteMaximum", "РСУ расч. ABS_MAX", "C", LiraLoadCaseExtremumMode.AbsoluteMaximum),
                Rsu("RsuCLAbsoluteMaximum", "РСУ расч. (длит.) ABS_MAX", "CL", LiraLoadCaseExtremumMode.AbsoluteMaximum),
                Rsu("RsuNAbsoluteMaximum", "РСУ нормат. ABS_MAX", "N", LiraLoadCaseExtremumMode.AbsoluteMaximum),
                Rsu("RsuNLAbsoluteMaximum", "РСУ нормат. (длит.) ABS_MAX", "NL", LiraLoadCaseExtremumMode.AbsoluteMaximum)
            };

        /// <summary>
        /// The combination number becomes the filter value under the fixed filter name; for example
        /// RsnValue("Rsn2", "РСН2", "2") yields FilterName "Сочетание" and FilterValue "2". The
        /// extremum mode is always AbsoluteMaximum here, whatever the number.
        /// </summary>
        private static LiraCombinationOption RsnValue(
            string id,
            string displayName,
            string combinationNumber)
        {
            return new LiraCombinationOption(
                id,
                LiraCombinationFamily.Rsn,
                displayName,
                LiraCombinationStorage.Values,
                "Сочетание",
                combinationNumber,
                LiraLoadCaseExtremumMode.AbsoluteMaximum);
        }

        /// <summary>
        /// Extrema entries have empty filter name and value, so the extremum mode passed in is the
        /// only thing that distinguishes MAXIMUM, MINIMUM and MAX ABS.
        /// </summary>
        private static LiraCombinationOption RsnExtremum(
            string id,
            string displayName,
            LiraLoadCaseExtremumMode mode)
        {
            return new LiraCombinationOption(
                id,
                LiraCombinationFamily.Rsn,
                displayName,
                LiraCombinationStorage.Extrema,
                string.Empty,
                string.Empty,
                mode);
        }

        /// <summary>
        /// RSU entries always read stored values, filtered under "Предельное состояние" by the
        /// limit-state code, with the requested extremum mode carried alongside.
        /// </summary>
        private static LiraCombinationOption Rsu(
            string id,
            string displayName,
            string limitState,
            LiraLoadCaseExtremumMode mode)
        {
            return new LiraCombinationOption(
                id,
                LiraCombinationFamily.Rsu,
                displayName,
                LiraCombinationStorage.Values,
                "Предельное состояние",
                limitState,
                mode);
        }
    }
}
