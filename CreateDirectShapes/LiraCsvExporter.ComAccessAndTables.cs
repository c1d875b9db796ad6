/*
 * Holds helpers for reading element results from a late-bound COM object, plus the containers that
 * gather those results into named tables for CSV export. The read helpers catch failures and
 * return fallback values, so one bad element does not stop an export. Some helpers release COM
 * objects after use, and ComScope releases tracked objects in reverse order when it is disposed.
 * Tables pair a copied header with rows that callers add later, and files group one or more tables
 * under a name suffix. ForceComponentExtrema keeps the maximum, minimum and largest-magnitude
 * value of each force component, along with the row each came from.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace CreateDirectShapes;

internal static partial class LiraCsvExporter
{
    private static readonly int DefaultStage = 0;
    private static readonly int DefaultSuperElement = -1;
    private static readonly LiraReinforcementDataEnum TotalReinforcement = LiraReinforcementDataEnum.kLiraReinforcementData_Total;
    private static readonly LiraReinforcementDataEnum StrengthReinforcement = LiraReinforcementDataEnum.kLiraReinforcementData_Strength;
    /// <summary>
    /// Lists Total first and Strength second, which is the order a loop over this array visits
    /// them.
    /// </summary>
    private static readonly LiraReinforcementDataEnum[] ReinforcementDataKinds =
    [
        TotalReinforcement,
        StrengthReinforcement
    ];
    private static readonly string[] BarReinforcementComponents =
    {
        "AS1", "AS2", "AS3", "AS4", "ASW1", "ASW2",
        "AU1", "AU2", "AU3", "AU4", "PERC",
        "CrackSHORT", "CrackLONG"
    };
    private static readonly string[] PlateReinforcementComponents =
    {
        "AS1", "AS2", "AS3", "AS4", "ASW1", "ASW2",
        "PERCX", "PERCY", "PERCXY",
        "CrackSHORT", "CrackLONG"
    };

    /// <summary>
    /// Any exception from the COM call or the integer conversion yields kLiraFamily_Undefined
    /// instead of propagating.
    /// </summary>
    private static LiraElementFamilyEnum GetFamilySafe(dynamic response, int elementNumber)
    {
        try
        {
            return (LiraElementFamilyEnum)Convert.ToInt32(response.GetFamily(elementNumber), CultureInfo.InvariantCulture);
        }
        catch
        {
            return LiraElementFamilyEnum.kLiraFamily_Undefined;
        }
    }

    private static int GetSectionCountSafe(dynamic response, int elementNumber)
    {
        try
        {
            int sectionCount = Convert.ToInt32(response.GetSectionCount(elementNumber), CultureInfo.InvariantCulture);
            // A count of zero or less becomes 1, and so does a failed call. For example, 0 gives
            // 1, so callers always see at least one section.
            return sectionCount > 0 ? sectionCount : 1;
        }
        catch
        {
            return 1;
        }
    }

    private static List<int> ReadLongs(dynamic values)
    {
        try
        {
            // First tries zero-based indices 0 to Count-1. If any access throws, it starts again
            // with a new list over 1 to Count, so partial results are dropped. For Count 3, it
            // reads 0,1,2 and on failure reads 1,2,3.
            return ReadLongs(values, 0, values.Count - 1);
        }
        catch
        {
            return ReadLongs(values, 1, values.Count);
        }
    }

    private static List<int> ReadLongs(dynamic values, int first, int last)
    {
        List<int> result = new();
        // Both bounds are inclusive, and last less than first gives an empty list.
        for (int valuesIndex = first; valuesIndex <= last; valuesIndex++)
            result.Add(Convert.ToInt32(values.Item[valuesIndex], CultureInfo.InvariantCulture));

        return result;
    }

    private static void AddLongArrayFromString(dynamic targetObject, IEnumerable<int> values)
    {
        try
        {
            // Joins the values with invariant culture and no spaces, so [3,7,12] becomes "3,7,12"
            // and an empty sequence becomes "".
            targetObject.AddFromString(string.Join(",", values.Select(value => value.ToString(CultureInfo.InvariantCulture))));
        }
        finally
        {
            // The target goes to ReleaseComObject even when AddFromString throws.
            ReleaseComObject(targetObject);
        }
    }

    private sealed class ComScope : IDisposable
    {
        private readonly List<object> _objects = [];

        public T Track<T>(T value) where T : class
        {
            // Null is not stored, so Track can wrap a call that may return null and still pass the
            // result through.
            if (value is not null)
                _objects.Add(value);

            return value;
        }

        public void Dispose()
        {
            // Releases objects in reverse order of tracking. Only COM objects are released, and
            // FinalReleaseComObject means none of them may be used after Dispose.
            for (int index = _objects.Count - 1; index >= 0; index--)
            {
                object value = _objects[index];
                if (Marshal.IsComObject(value))
                    Marshal.FinalReleaseComObject(value);
            }
        }
    }

    private sealed class LiraExportTable
    {
        public LiraExportTable(string name, IReadOnlyList<string> header)
        {
            Name = name;
            // The header is copied, so later changes to the caller's list do not affect the table.
            Header = header.ToList();
        }

        public string Name { get; }

        public IReadOnlyList<string> Header { get; }

        public List<IReadOnlyList<string>> Rows { get; } = [];
    }

    private sealed class LiraExportFile
    {
        /// <summary>
        /// Wraps the single table in a one-element list.
        /// </summary>
        public LiraExportFile(string fileNameSuffix, LiraExportTable table)
            : this(fileNameSuffix, [table])
        {
        }

        public LiraExportFile(string fileNameSuffix, IReadOnlyList<LiraExportTable> tables)
        {
            FileNameSuffix = fileNameSuffix;
            Tables = tables;
        }

        public string FileNameSuffix { get; }

        public IReadOnlyList<LiraExportTable> Tables { get; }
    }

    private sealed class ForceExtremaElementRow
    {
        public ForceExtremaElementRow(int elementNumber, string section)
        {
            ElementNumber = elementNumber;
            // A null section is stored as an empty string.
            Section = section ?? string.Empty;
        }

        public int ElementNumber { get; }

        public string Section { get; }

        /// <summary>
        /// Keys are compared ordinally, so component names are case-sensitive.
        /// </summary>
        public Dictionary<string, ForceComponentExtrema> Components { get; } = new(StringComparer.Ordinal);
    }

    private sealed class ForceComponentExtrema
    {
        public ForceExtremum Maximum { get; private set; }

        public ForceExtremum Minimum { get; private set; }

        public ForceExtremum AbsoluteMaximum { get; private set; }

        /// <summary>
        /// The first call sets all three extrema. After that, each one is replaced only on a strict
        /// improvement, so ties keep the earlier value and source. For inputs 5, -8, 8: the maximum
        /// goes 5 then 8, the minimum goes 5 then -8, and the absolute maximum goes 5 then -8 and
        /// stays -8, because 8 is not greater than 8.
        /// </summary>
        public void Consider(double number, string value, IReadOnlyDictionary<string, string> source)
        {
            if (Maximum is null || number > Maximum.Number)
                Maximum = new ForceExtremum(number, value, source);

            if (Minimum is null || number < Minimum.Number)
                Minimum = new ForceExtremum(number, value, source);

            if (AbsoluteMaximum is null || Math.Abs(number) > Math.Abs(AbsoluteMaximum.Number))
                AbsoluteMaximum = new ForceExtremum(number, value, source);
        }
    }

    private sealed class ForceExtremum
    {
        public ForceExtremum(double number, string value, IReadOnlyDictionary<string, string> source)
        {
            Number = number;
            Value = value;
            Source = source;
        }

        public double Number { get; }

        public string Value { get; }

        public IReadOnlyDictionary<string, string> Source { get; }
    }

    private sealed partial class LiraCombinedElementRow
    {
        public LiraCombinedElementRow(int elementNumber, LiraElementKind kind)
        {
            ElementNumber = elementNumber;
            Kind = kind;
        }

        public List<int> NodeNumbers { get; } = new();

        public Dictionary<string, string> Values { get; } = new(StringComparer.Ordinal);
    }
}
