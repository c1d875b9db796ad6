/*
 * Gathers per-element result text for a LIRA model into one LiraDirectShapeResultData, keyed by
 * element number. Read uses its flags to choose which families to load. It calls the section,
 * load-case and combination readers, with bars and plates in separate passes and unknown elements
 * sent to both. Each element's rows are flattened into "name=value" fields joined by "; ", with
 * rows or groups joined by " | ". Extremum helpers scan the rows for each component's maximum,
 * minimum and absolute maximum, parsing numbers leniently. A COMException from any reader becomes
 * a capped warning on the result and the remaining families still run; any other exception reaches
 * the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace CreateDirectShapes
{
    internal static class LiraDirectShapeResultDataReader
    {
        /// <summary>
        /// Sections are read once for all three sets, while the force and combination families each
        /// run a bar pass and then a plate pass. Unknown elements go into both passes, so if both
        /// return rows for the same element, the plate-pass text replaces the bar-pass text,
        /// because dictionary assignment overwrites. Any family whose flags are all false leaves
        /// its dictionaries empty.
        /// </summary>
        public static LiraDirectShapeResultData Read(
            string modelPath,
            ISet<int> barElementNumbers,
            ISet<int> plateElementNumbers,
            ISet<int> unknownElementNumbers,
            bool readSections,
            bool readForces,
            bool readForceExtrema,
            bool readRsu,
            bool readRsuExtrema,
            bool readRsn,
            bool readRsnExtrema)
        {
            var result = new LiraDirectShapeResultData();

            if (readSections)
            {
                ReadSections(
                    modelPath,
                    barElementNumbers,
                    plateElementNumbers,
                    unknownElementNumbers,
                    result);
            }

            // Values and extrema come from the same read, so either flag triggers both passes, and
            // the flags then decide which dictionaries are filled.
            if (readForces || readForceExtrema)
            {
                ReadForceFamily(
                    modelPath,
                    Union(barElementNumbers, unknownElementNumbers),
                    true,
                    readForces,
                    readForceExtrema,
                    result);
                ReadForceFamily(
                    modelPath,
                    Union(plateElementNumbers, unknownElementNumbers),
                    false,
                    readForces,
                    readForceExtrema,
                    result);
            }

            // Both combination kinds go through one method per pass, and each kind is read only
            // when its values or its extrema are requested.
            if (readRsu || readRsuExtrema || readRsn || readRsnExtrema)
            {
                ReadCombinationForceFamily(
                    modelPath,
                    Union(barElementNumbers, unknownElementNumbers),
                    true,
                    readRsu,
                    readRsuExtrema,
                    readRsn,
                    readRsnExtrema,
                    result);
                ReadCombinationForceFamily(
                    modelPath,
                    Union(plateElementNumbers, unknownElementNumbers),
                    false,
                    readRsu,
                    readRsuExtrema,
                    readRsn,
                    readRsnExtrema,
                    result);
            }

            return result;
        }

        /// <summary>
        /// Membership is tested for bars first, then plates, then unknown. An element found in
        /// several sets therefore gets the bar format, and elements that are in none of the sets
        /// are skipped.
        /// </summary>
        private static void ReadSections(
            string modelPath,
            ISet<int> barElementNumbers,
            ISet<int> plateElementNumbers,
            ISet<int> unknownElementNumbers,
            LiraDirectShapeResultData result)
        {
            try
            {
                var sections = LiraModelReader.ReadSections(modelPath);

                foreach (var element in sections.Elements)
                {
                    if (barElementNumbers.Contains(element.Key))
                    {
                        result.SectionValues[element.Key] = FormatBarSection(element.Value);
                    }
                    else if (plateElementNumbers.Contains(element.Key))
                    {
                        result.SectionValues[element.Key] = FormatPlateSection(element.Value);
                    }
                    else if (unknownElementNumbers.Contains(element.Key))
                    {
                        result.SectionValues[element.Key] = FormatUnknownSection(element.Value);
                    }
                }
            }
            catch (COMException exception)
            {
                // The HResult is printed as eight uppercase hex digits, so for example -1 appears
                // as FFFFFFFF.
                result.AddWarning(
                    "LIRA sections failed, COM 0x" + exception.HResult.ToString("X8")
                    + ": " + exception.Message);
            }
        }

        private static void ReadForceFamily(
            string modelPath,
            HashSet<int> elementNumbers,
            bool bars,
            bool readForces,
            bool readForceExtrema,
            LiraDirectShapeResultData result)
        {
            // An empty set skips the reader call entirely, so a model with no plate or unknown
            // elements makes no plate pass and can add no plate warning.
            if (elementNumbers.Count == 0)
            {
                return;
            }

            try
            {
                var forces = LiraLoadCaseForcesReader.Read(
                    modelPath,
                    elementNumbers,
                    bars,
                    !bars);

                foreach (var kvp in forces.RowsByElement)
                {
                    if (readForces)
                    {
                        result.ForceValues[kvp.Key] = FormatForceRows(
                            kvp.Value,
                            forces.Columns);
                        // LoadCaseValues is filled only together with ForceValues and never by the
                        // extrema flag on its own.
                        result.LoadCaseValues[kvp.Key] = FormatLoadCases(kvp.Value);
                    }

                    if (readForceExtrema)
                    {
                        // Extrema scan only forces.ForceComponents, while the row text above
                        // prints every column in forces.Columns.
                        result.ForceExtremaValues[kvp.Key] = FormatForceExtrema(
                            kvp.Value,
                            forces.ForceComponents);
                    }
                }
            }
            catch (COMException exception)
            {
                result.AddWarning(
                    "LIRA load-case forces ("
                    + (bars ? "bars" : "plates")
                    + ") failed, COM 0x"
                    + exception.HResult.ToString("X8")
                    + ": " + exception.Message);
            }
        }

        private static void ReadCombinationForceFamily(
            string modelPath,
            HashSet<int> elementNumbers,
            bool bars,
            bool readRsu,
            bool readRsuExtrema,
            bool readRsn,
            bool readRsnExtrema,
            LiraDirectShapeResultData result)
        {
            if (elementNumbers.Count == 0)
            {
                return;
            }

            // Each combination kind has its own try block, so a COMException while reading one
            // kind still lets the other kind be read and stored.
            if (readRsu || readRsuExtrema)
            {
                try
                {
                    var combinations = LiraCombinationForcesReader.ReadRsu(
                        modelPath,
                        elementNumbers,
                        bars,
                        !bars);
                    StoreCombinationResults(
                        combinations,
                        readRsu,
                        readRsuExtrema,
                        result.RsuValues,
                        result.RsuExtremaValues);
                }
                catch (COMException exception)
                {
                    AddCombinationWarning(result, "RSU", bars, exception);
                }
            }

            if (readRsn || readRsnExtrema)
            {
                try
                {
                    var combinations = LiraCombinationForcesReader.ReadRsn(
                        modelPath,
                        elementNumbers,
                        bars,
                        !bars);
                    StoreCombinationResults(
                        combinations,
                        readRsn,
                        readRsnExtrema,
                        result.RsnValues,
                        result.RsnExtremaValues);
                }
                catch (COMException exception)
                {
                    AddCombinationWarning(result, "RSN", bars, exception);
                }
            }
        }

        /// <summary>
        /// Both combination kinds share this method, and the caller supplies the destination
        /// dictionaries, so one loop fills either the RSU pair or the RSN pair. Elements that have
        /// no entry in data.RowsByElement get no entry in either destination.
        /// </summary>
        private static void StoreCombinationResults(
            LiraForcesExportData data,
            bool readValues,
            bool readExtrema,
            IDictionary<int, string> valuesDestination,
            IDictionary<int, string> extremaDestination)
        {
            foreach (var kvp in data.RowsByElement)
            {
                if (readValues)
                {
                    valuesDestination[kvp.Key] = FormatForceRows(
                        kvp.Value,
                        data.Columns);
                }

                if (readExtrema)
                {
                    extremaDestination[kvp.Key] = FormatCombinationForceExtrema(
                        kvp.Value,
                        data.Columns,
                        data.ForceComponents);
                }
            }
        }

        /// <summary>
        /// Produces the same message shape as the load-case warning, for example "LIRA RSN (bars)
        /// failed, COM 0x...: " followed by the exception message.
        /// </summary>
        private static void AddCombinationWarning(
            LiraDirectShapeResultData result,
            string combinationName,
            bool bars,
            COMException exception)
        {
            result.AddWarning(
                "LIRA " + combinationName + " ("
                + (bars ? "bars" : "plates")
                + ") failed, COM 0x"
                + exception.HResult.ToString("X8")
                + ": " + exception.Message);
        }

        /// <summary>
        /// Bars report a display value chosen by GetBarSectionDisplayValue, followed by Height and
        /// Width exactly as stored.
        /// </summary>
        private static string FormatBarSection(LiraElementSectionData section)
        {
            return JoinValues(new[]
            {
                Pair("Сечение", GetBarSectionDisplayValue(section)),
                Pair("Высота", section.Height),
                Pair("Ширина", section.Width)
            });
        }

        /// <summary>
        /// Plates carry a single field, filled from section.Height.
        /// </summary>
        private static string FormatPlateSection(LiraElementSectionData section)
        {
            return Pair("Сечение", section.Height);
        }

        /// <summary>
        /// Unknown elements get the same three fields as bars.
        /// </summary>
        private static string FormatUnknownSection(LiraElementSectionData section)
        {
            return JoinValues(new[]
            {
                Pair("Сечение", GetBarSectionDisplayValue(section)),
                Pair("Высота", section.Height),
                Pair("Ширина", section.Width)
            });
        }

        /// <summary>
        /// The display value falls back in order. Shape is used when it is present; otherwise, if
        /// both Height and Width are present, it becomes "Height Х Width", so "400" and "200" give
        /// "400 Х 200"; otherwise SectionType is used; otherwise StiffnessName, with null turned
        /// into empty. Whitespace-only strings count as missing at every step.
        /// </summary>
        private static string GetBarSectionDisplayValue(LiraElementSectionData section)
        {
            if (!string.IsNullOrWhiteSpace(section.Shape))
            {
                return section.Shape;
            }

            if (!string.IsNullOrWhiteSpace(section.Height) &&
                !string.IsNullOrWhiteSpace(section.Width))
            {
                return section.Height + " Х " + section.Width;
            }

            if (!string.IsNullOrWhiteSpace(section.SectionType))
            {
                return section.SectionType;
            }

            return section.StiffnessName ?? string.Empty;
        }

        /// <summary>
        /// Each row becomes a list of fields in column order, and a missing cell prints as empty.
        /// For example, columns [N, My] and rows {N:"1.2"} and {N:"3", My:"4"} give "N=1.2; My= |
        /// N=3; My=4".
        /// </summary>
        private static string FormatForceRows(
            IEnumerable<IReadOnlyDictionary<string, string>> rows,
            IReadOnlyList<string> columns)
        {
            return string.Join(" | ", rows.Select(row =>
                JoinValues(columns.Select(column => Pair(column, GetValue(row, column))))));
        }

        /// <summary>
        /// Load-case names are taken from every row, with blanks and duplicates dropped. Numeric
        /// names sort by value, and the rest follow in ordinal order. For example, "10", "2", "2"
        /// and "A" give "2, 10, A".
        /// </summary>
        private static string FormatLoadCases(
            IEnumerable<IReadOnlyDictionary<string, string>> rows)
        {
            var cases = rows
                .Select(row => GetValue(row, "Загружение"))
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Distinct(StringComparer.Ordinal)
                .OrderBy(GetIntegerSortValue)
                .ThenBy(value => value, StringComparer.Ordinal);

            return string.Join(", ", cases);
        }

        /// <summary>
        /// Enum.GetValues returns these values sorted by their underlying value, which here matches
        /// declaration order. Every extremum listing therefore runs Maximum, then Minimum, then
        /// AbsoluteMaximum.
        /// </summary>
        private enum ForceExtremumKind
        {
            Maximum,
            Minimum,
            AbsoluteMaximum
        }

        /// <summary>
        /// Holds the parsed number used for comparisons, the original cell text that gets printed,
        /// and the whole winning row, so that its other columns can be reported beside the value.
        /// </summary>
        private sealed class ForceExtremum
        {
            public ForceExtremum(
                double number,
                string value,
                IReadOnlyDictionary<string, string> source)
            {
                Number = number;
                Value = value;
                Source = source;
            }

            public double Number { get; }
            public string Value { get; }
            public IReadOnlyDictionary<string, string> Source { get; }
        }

        /// <summary>
        /// Rows are grouped by the design-section column. Rows without that column share an empty
        /// key, and groups are ordered numerically with unparseable keys last. Each group lists,
        /// for every kind and then every component, the extremum text and four fields copied from
        /// the winning row. A component with no numeric cell in the group is left out. Groups are
        /// joined by " | ".
        /// </summary>
        private static string FormatForceExtrema(
            IEnumerable<IReadOnlyDictionary<string, string>> rows,
            IReadOnlyList<string> components)
        {
            var materialSections = new List<string>();

            foreach (var materialGroup in rows
                .GroupBy(row => GetValue(row, "Расчетное сечение"))
                .OrderBy(group => GetNumberSortValue(group.Key)))
            {
                var fields = new List<string>
                {
                    Pair("Расчетное сечение", materialGroup.Key)
                };

                foreach (ForceExtremumKind kind in Enum.GetValues(
                    typeof(ForceExtremumKind)))
                {
                    var kindName = GetExtremumName(kind);

                    foreach (var component in components)
                    {
                        var extremum = FindExtremum(materialGroup, component, kind);
                        if (extremum == null)
                        {
                            continue;
                        }

                        var prefix = kindName + " " + component;
                        fields.Add(Pair(prefix, extremum.Value));
                        fields.Add(Pair(prefix + " Загружение", GetValue(
                            extremum.Source,
                            "Загружение")));
                        fields.Add(Pair(prefix + " Форма", GetValue(
                            extremum.Source,
                            "Форма")));
                        fields.Add(Pair(prefix + " Тип формы", GetValue(
                            extremum.Source,
                            "Тип формы")));
                        fields.Add(Pair(prefix + " История", GetValue(
                            extremum.Source,
                            "История")));
                    }
                }

                materialSections.Add(JoinValues(fields));
            }

            return string.Join(" | ", materialSections);
        }

        /// <summary>
        /// Unlike the load-case extrema, this searches all of the element's rows without grouping.
        /// It copies every column from the winning row except the components themselves and the
        /// force-error column. For example, columns [N, K] and components [N] give "Maximum N=5;
        /// Maximum N K=..." for each kind.
        /// </summary>
        private static string FormatCombinationForceExtrema(
            IEnumerable<IReadOnlyDictionary<string, string>> rows,
            IReadOnlyList<string> columns,
            IReadOnlyList<string> components)
        {
            // The rows are materialized because they are enumerated once for each kind and
            // component pair; with two components that is six scans.
            var rowList = rows.ToList();
            var componentNames = new HashSet<string>(components, StringComparer.Ordinal);
            var preservedColumns = columns
                .Where(column =>
                    !componentNames.Contains(column) &&
                    !string.Equals(column, "Ошибки усилий", StringComparison.Ordinal))
                .ToList();
            var fields = new List<string>();

            foreach (ForceExtremumKind kind in Enum.GetValues(
                typeof(ForceExtremumKind)))
            {
                var kindName = GetExtremumName(kind);
                foreach (var component in components)
                {
                    var extremum = FindExtremum(rowList, component, kind);
                    if (extremum == null)
                    {
                        continue;
                    }

                    var prefix = kindName + " " + component;
                    fields.Add(Pair(prefix, extremum.Value));
                    foreach (var column in preservedColumns)
                    {
                        fields.Add(Pair(
                            prefix + " " + column,
                            GetValue(extremum.Source, column)));
                    }
                }
            }

            return JoinValues(fields);
        }

        /// <summary>
        /// Makes one pass over the rows and keeps the best row found so far. For example, cells
        /// "-5", "3" and "4.5" give a Maximum of 4.5, a Minimum of -5 and an AbsoluteMaximum of -5,
        /// because |-5| is greater than 4.5. The method returns null when no row holds a usable
        /// number.
        /// </summary>
        private static ForceExtremum FindExtremum(
            IEnumerable<IReadOnlyDictionary<string, string>> rows,
            string component,
            ForceExtremumKind kind)
        {
            ForceExtremum result = null;

            foreach (var row in rows)
            {
                var text = GetValue(row, component);
                // Blank cells, unparseable text, NaN and infinities are skipped, so a missing
                // column simply yields null.
                if (!TryReadNumber(text, out var number) ||
                    double.IsNaN(number) ||
                    double.IsInfinity(number))
                {
                    continue;
                }

                var comparisonValue = kind == ForceExtremumKind.AbsoluteMaximum
                    ? Math.Abs(number)
                    : number;
                // The 0.0 used when result is null is never compared, because isBetter is already
                // true for the first usable row.
                var currentValue = result == null
                    ? 0.0
                    : kind == ForceExtremumKind.AbsoluteMaximum
                        ? Math.Abs(result.Number)
                        : result.Number;
                // All comparisons are strict, so on a tie the earliest row is kept; for example, a
                // second 4.5 does not replace the first.
                var isBetter = result == null ||
                    (kind == ForceExtremumKind.Maximum && comparisonValue > currentValue) ||
                    (kind == ForceExtremumKind.Minimum && comparisonValue < currentValue) ||
                    (kind == ForceExtremumKind.AbsoluteMaximum && comparisonValue > currentValue);

                if (isBetter)
                {
                    // The stored value keeps the original sign and text, so an AbsoluteMaximum
                    // reports "-5" rather than 5.
                    result = new ForceExtremum(number, text, row);
                }
            }

            return result;
        }

        private static string Pair(string name, string value)
        {
            return name + "=" + (value ?? string.Empty);
        }

        private static string JoinValues(IEnumerable<string> values)
        {
            return string.Join("; ", values);
        }

        private static string GetValue(
            IReadOnlyDictionary<string, string> values,
            string name)
        {
            // A null dictionary or a missing key both give an empty string, so callers never
            // receive null from here.
            return values != null && values.TryGetValue(name, out var result)
                ? result
                : string.Empty;
        }

        /// <summary>
        /// Anything that is not a plain integer maps to int.MaxValue. It then sorts after all
        /// numbers, and the ordinal ThenBy in FormatLoadCases orders those entries among
        /// themselves.
        /// </summary>
        private static int GetIntegerSortValue(string value)
        {
            return int.TryParse(
                value,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var result)
                ? result
                : int.MaxValue;
        }

        /// <summary>
        /// Unparseable or empty design-section keys map to double.MaxValue, so those groups come
        /// last.
        /// </summary>
        private static double GetNumberSortValue(string value)
        {
            return TryReadNumber(value, out var result) ? result : double.MaxValue;
        }

        /// <summary>
        /// Parsing is tried three ways in order: invariant culture, then current culture, then
        /// invariant culture after turning commas into dots. For example, "1,5" fails the first try
        /// because NumberStyles.Float has no thousands separator. It parses under a comma-decimal
        /// current culture, and otherwise becomes "1.5" on the third try. A null value fails all
        /// three tries.
        /// </summary>
        private static bool TryReadNumber(string value, out double number)
        {
            if (double.TryParse(
                value,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out number))
            {
                return true;
            }

            if (double.TryParse(
                value,
                NumberStyles.Float,
                CultureInfo.CurrentCulture,
                out number))
            {
                return true;
            }

            return double.TryParse(
                (value ?? string.Empty).Replace(',', '.'),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out number);
        }

        /// <summary>
        /// The union is built in a new set, so the caller's sets are never modified.
        /// </summary>
        private static HashSet<int> Union(ISet<int> first, ISet<int> second)
        {
            var result = new HashSet<int>(first);
            result.UnionWith(second);
            return result;
        }

        private static string GetExtremumName(ForceExtremumKind kind)
        {
            // The default branch covers AbsoluteMaximum and any other value.
            switch (kind)
            {
                case ForceExtremumKind.Maximum:
                    return "Maximum";
                case ForceExtremumKind.Minimum:
                    return "Minimum";
                default:
                    return "AbsoluteMaximum";
            }
        }
    }

    /// <summary>
    /// Receives everything Read produces. Each dictionary maps an element number to its formatted
    /// text, and elements without data get no key.
    /// </summary>
    internal sealed class LiraDirectShapeResultData
    {
        /// <summary>
        /// Caps the number of stored warnings.
        /// </summary>
        private const int WarningLimit = 20;
        private readonly List<string> _warnings = new List<string>();

        public IReadOnlyList<string> Warnings => _warnings;
        public Dictionary<int, string> SectionValues { get; } =
            new Dictionary<int, string>();
        public Dictionary<int, string> ForceValues { get; } =
            new Dictionary<int, string>();
        public Dictionary<int, string> ForceExtremaValues { get; } =
            new Dictionary<int, string>();
        public Dictionary<int, string> RsuValues { get; } =
            new Dictionary<int, string>();
        public Dictionary<int, string> RsuExtremaValues { get; } =
            new Dictionary<int, string>();
        public Dictionary<int, string> RsnValues { get; } =
            new Dictionary<int, string>();
        public Dictionary<int, string> RsnExtremaValues { get; } =
            new Dictionary<int, string>();
        public Dictionary<int, string> LoadCaseValues { get; } =
            new Dictionary<int, string>();

        /// <summary>
        /// Blank messages are ignored. Once 20 warnings are stored, later ones are dropped without
        /// notice, so only the earliest failures are kept.
        /// </summary>
        public void AddWarning(string warning)
        {
            if (!string.IsNullOrWhiteSpace(warning) && _warnings.Count < WarningLimit)
            {
                _warnings.Add(warning);
            }
        }
    }
}
