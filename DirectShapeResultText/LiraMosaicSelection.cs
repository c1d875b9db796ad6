/*
 * Captures one result to display: a component plus exactly one source, chosen by which constructor
 * is used. The source is a single load case, a set of ordinary load cases reduced by an extremum
 * mode, or a combination option. The Uses* flags are derived from which of LoadCase,
 * SelectedLoadCases or Combination is non-null. DisplayName, ScaleDisplayName and Identity all
 * test the combination first, then the selected set, and otherwise fall back to the single load
 * case. Identity is built from storage keys and enum names rather than labels, so it can serve as
 * a stable key while the labels carry the readable text.
 */
using System;
using System.Collections.Generic;

namespace DirectShapeResultText
{
    internal sealed class LiraMosaicSelection
    {
        public LiraMosaicSelection(LiraResultComponentOption component, LiraLoadCaseOption loadCase)
        {
            Component = component ?? throw new ArgumentNullException(nameof(component));
            LoadCase = loadCase ?? throw new ArgumentNullException(nameof(loadCase));
            // Leaving SelectedLoadCases and Combination null keeps both Uses* flags false, which
            // routes every text property to LoadCase.
            SelectedLoadCases = null;
        }

        /// <summary>
        /// Only this constructor sets ExtremumMode; the other two leave it at the enum's default,
        /// and nothing reads it in those cases.
        /// </summary>
        public LiraMosaicSelection(
            LiraResultComponentOption component,
            IReadOnlyList<LiraLoadCaseOption> selectedLoadCases,
            LiraLoadCaseExtremumMode extremumMode)
        {
            Component = component ?? throw new ArgumentNullException(nameof(component));
            if (selectedLoadCases == null)
            {
                throw new ArgumentNullException(nameof(selectedLoadCases));
            }

            // Copying into a private list means later edits to the caller's list cannot change
            // this selection.
            var normalizedLoadCases = new List<LiraLoadCaseOption>();
            foreach (var loadCase in selectedLoadCases)
            {
                // The first null or non-ordinary entry aborts construction, so a selection never
                // holds a mixed set.
                if (loadCase == null || loadCase.Kind != LiraLoadCaseKind.Ordinary)
                {
                    throw new ArgumentException(
                        "Only ordinary load cases can be used for a calculated extremum.",
                        nameof(selectedLoadCases));
                }

                normalizedLoadCases.Add(loadCase);
            }

            // An empty set is rejected. Duplicates are kept, so a repeated load case appears twice
            // in both the label and Identity.
            if (normalizedLoadCases.Count == 0)
            {
                throw new ArgumentException(
                    "At least one load case must be selected.",
                    nameof(selectedLoadCases));
            }

            SelectedLoadCases = normalizedLoadCases.AsReadOnly();
            ExtremumMode = extremumMode;
        }

        /// <summary>
        /// Combination selections leave LoadCase and SelectedLoadCases null; the combination
        /// carries its own extremum mode.
        /// </summary>
        public LiraMosaicSelection(
            LiraResultComponentOption component,
            LiraCombinationOption combination)
        {
            Component = component ?? throw new ArgumentNullException(nameof(component));
            Combination = combination ?? throw new ArgumentNullException(nameof(combination));
        }

        public LiraResultComponentOption Component { get; }

        public LiraLoadCaseOption LoadCase { get; }

        public IReadOnlyList<LiraLoadCaseOption> SelectedLoadCases { get; }

        public LiraCombinationOption Combination { get; }

        public LiraLoadCaseExtremumMode ExtremumMode { get; }

        public bool UsesSelectedLoadCaseExtrema => SelectedLoadCases != null;

        public bool UsesCombination => Combination != null;

        /// <summary>
        /// Example: bar component N with a load case labelled "1" gives "Усилия в стержнях — N —
        /// 1". A MAX over cases "A" and "B" gives "… — N — MAX по загружениям: A, B".
        /// </summary>
        public string DisplayName
        {
            get
            {
                var prefix = GetFamilyDisplayName(Component.Family) + " — " +
                             Component.DisplayName + " — ";
                if (!UsesCombination)
                {
                    return UsesSelectedLoadCaseExtrema
                        ? prefix +
                          GetExtremumModeDisplayName(ExtremumMode) +
                          " по загружениям: " +
                          GetSelectedLoadCaseDisplayNames()
                        : prefix + LoadCase.DisplayName;
                }

                return prefix + Combination.DisplayName;
            }
        }

        /// <summary>
        /// Same text as DisplayName, minus the leading result-family label.
        /// </summary>
        public string ScaleDisplayName
        {
            get
            {
                var prefix = Component.DisplayName + " — ";
                if (!UsesCombination)
                {
                    return UsesSelectedLoadCaseExtrema
                        ? prefix +
                          GetExtremumModeDisplayName(ExtremumMode) +
                          " по загружениям: " +
                          GetSelectedLoadCaseDisplayNames()
                        : prefix + LoadCase.DisplayName;
                }

                return prefix + Combination.DisplayName;
            }
        }

        /// <summary>
        /// Enum values concatenate as their member names. For example, a plate component Txy with
        /// combination RsuCMaximum yields "PlateStresses|Txy|Combination|RsuCMaximum", and a single
        /// load case adds its Kind and StorageValue instead.
        /// </summary>
        public string Identity
        {
            get
            {
                var prefix = Component.Family + "|" + Component.StorageKey + "|";
                if (!UsesCombination)
                {
                    if (UsesSelectedLoadCaseExtrema)
                    {
                        return prefix +
                               "SelectedLoadCases|" +
                               ExtremumMode +
                               "|" +
                               GetSelectedLoadCaseStorageValues();
                    }

                    return prefix + LoadCase.Kind + "|" + LoadCase.StorageValue;
                }

                return prefix + "Combination|" + Combination.Id;
            }
        }

        /// <summary>
        /// Every mode other than Maximum and Minimum, AbsoluteMaximum included, is shown as "ABS".
        /// </summary>
        public static string GetExtremumModeDisplayName(LiraLoadCaseExtremumMode mode)
        {
            switch (mode)
            {
                case LiraLoadCaseExtremumMode.Maximum:
                    return "MAX";
                case LiraLoadCaseExtremumMode.Minimum:
                    return "MIN";
                default:
                    return "ABS";
            }
        }

        /// <summary>
        /// Labels are joined with ", " in the order the load cases were selected.
        /// </summary>
        private string GetSelectedLoadCaseDisplayNames()
        {
            var names = new List<string>();
            foreach (var loadCase in SelectedLoadCases)
            {
                names.Add(loadCase.DisplayName);
            }

            return string.Join(", ", names);
        }

        private string GetSelectedLoadCaseStorageValues()
        {
            var values = new List<string>();
            foreach (var loadCase in SelectedLoadCases)
            {
                values.Add(loadCase.StorageValue);
            }

            // Storage values are joined with the U+001E control character rather than a printable
            // comma, so the key differs from the display text.
            return string.Join("\u001E", values);
        }

        /// <summary>
        /// Any family other than BarForces receives the plate label.
        /// </summary>
        private static string GetFamilyDisplayName(LiraResultFamily family)
        {
            return family == LiraResultFamily.BarForces
                ? "Усилия в стержнях"
                : "Напряжения в пластинах";
        }
    }
}
