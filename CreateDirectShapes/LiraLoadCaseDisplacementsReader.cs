/*
 * Reads nodal results for a model's load cases through a COM results API and turns them into
 * export rows, one per load case, shape, history and selected node. Read builds a request naming
 * the document, the selected nodes and the component codes, and runs it. It then walks the
 * returned load cases, shapes and histories, asking the response for each component value of each
 * node. COM objects obtained along the way are tracked by one ComScope and released when Read
 * finishes, except the request's array wrappers, which FillArray releases at once. Collections are
 * read with zero-based indexing first, falling back to one-based indexing on any exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace CreateDirectShapes;

internal static class LiraLoadCaseDisplacementsReader
{
    /// <summary>
    /// Sent as the request's Deformation setting on every read.
    /// </summary>
    private const int DeformedShape = 0;

    /// <summary>
    /// Fixed leading columns, filled per row by CreateMetadataValues; its keys must match these
    /// strings exactly because that dictionary uses ordinal comparison.
    /// </summary>
    private static readonly string[] MetadataColumns =
    {
        "Загружение",
        "Форма",
        "Тип формы",
        "Индекс формы",
        "История"
    };

    /// <summary>
    /// Each entry pairs a direction code sent in the request with the column it fills, the response
    /// method GetValue calls for it, and a multiplier applied to the raw value. All entries scale
    /// by 1000 except code 15, which scales by 1, so a raw 0.5 from GetNodeX is written as 500.
    /// Array order sets both column order and fetch order.
    /// </summary>
    private static readonly DisplacementComponent[] Components =
    {
        new DisplacementComponent(1, "X, мм", "GetNodeX", 1000d),
        new DisplacementComponent(2, "Y, мм", "GetNodeY", 1000d),
        new DisplacementComponent(3, "Z, мм", "GetNodeZ", 1000d),
        new DisplacementComponent(4, "UX, RD*1000", "GetNodeUX", 1000d),
        new DisplacementComponent(5, "UY, RD*1000", "GetNodeUY", 1000d),
        new DisplacementComponent(6, "UZ, RD*1000", "GetNodeUZ", 1000d),
        new DisplacementComponent(7, "W, мм", "GetNodeW", 1000d),
        new DisplacementComponent(15, "T, °C", "GetNodeT", 1d)
    };

    /// <summary>
    /// Columns are the metadata columns, one per component, then the error column. With a null or
    /// empty selection it returns that header-only export without touching COM.
    /// </summary>
    public static LiraNodeDisplacementsExportData Read(
        string modelPath,
        ISet<int> selectedNodeNumbers)
    {
        var exportData = new LiraNodeDisplacementsExportData(
            MetadataColumns.Concat(Components.Select(component => component.Name))
                .Concat(new[] { "Ошибки перемещений" }));

        if (selectedNodeNumbers == null || selectedNodeNumbers.Count == 0)
        {
            return exportData;
        }

        using (var comScope = new ComScope())
        {
            // Tracked objects are released in reverse tracking order when the using block ends.
            dynamic access = comScope.Track(LiraComApi.CreateResultsAccess());
            dynamic request = comScope.Track((object)access.CreateNewRequest(1));
            request.DocumentName = Path.GetFileNameWithoutExtension(modelPath);
            request.Deformation = DeformedShape;
            // Node and direction lists are sent as sorted, space-separated text; FillArray
            // releases each array wrapper right after filling it, so the wrappers are not tracked.
            FillArray((object)request.Nodes, ToLiraNumberList(selectedNodeNumbers));
            FillArray(
                (object)request.Directions,
                ToLiraNumberList(Components.Select(component => component.Code)));

            dynamic values = comScope.Track((object)access.LoadCaseDisplacements(request));

            // Keeps only returned nodes that were selected, without repeats and in ascending
            // order; a selected node the response does not list gets no rows.
            var nodeNumbers = ReadLongs((object)values.NodeNumbers, comScope)
                .Where(selectedNodeNumbers.Contains)
                .Distinct()
                .OrderBy(number => number)
                .ToList();
            // An empty set means every component is fetched (see the check below).
            var directions = new HashSet<int>(ReadLongs((object)values.Directions, comScope));
            var loadCases = ReadComItems((object)values.LoadCases, comScope);
            var histories = ReadHistoryNumbers((object)values.Histories, comScope);
            exportData.LoadCaseCount = loadCases.Count;

            // Rows nest load case, shape, history, node, so 2 load cases with 3 shapes each, 1
            // history and 4 nodes give 24 rows.
            foreach (dynamic loadCase in loadCases)
            {
                int loadCaseNumber = ReadInt(loadCase.Number);
                foreach (ShapeInfo shape in GetShapes(loadCase, comScope))
                {
                    foreach (int history in histories)
                    {
                        foreach (int node in nodeNumbers)
                        {
                            // A fresh dictionary per row, because component values and errors are
                            // added to it before it is handed to AddRow.
                            var metadata = CreateMetadataValues(
                                loadCaseNumber,
                                shape,
                                history);
                            var errors = new List<string>();
                            foreach (DisplacementComponent component in Components)
                            {
                                // A component is fetched when the response reported no directions
                                // or reported its code; otherwise its cell stays empty. A failed
                                // fetch yields 0, written as "0", with the failure recorded in
                                // errors.
                                metadata[component.Name] = directions.Count == 0 || directions.Contains(component.Code)
                                    ? FormatValue(GetValue(
                                        values,
                                        component,
                                        node,
                                        loadCaseNumber,
                                        shape.ApiIndex,
                                        history,
                                        errors) * component.Scale)
                                    : string.Empty;
                            }

                            // Entries have the form column=ExceptionTypeName, joined with "|"; the
                            // cell is empty when no fetch failed.
                            metadata["Ошибки перемещений"] = string.Join("|", errors);
                            exportData.AddRow(node, metadata);
                        }
                    }
                }
            }
        }

        return exportData;
    }

    private static Dictionary<string, string> CreateMetadataValues(
        int loadCase,
        ShapeInfo shape,
        int history)
    {
        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Загружение"] = FormatInt(loadCase),
            ["Форма"] = shape.Label,
            ["Тип формы"] = shape.Kind,
            ["Индекс формы"] = FormatInt(shape.ApiIndex),
            ["История"] = FormatInt(history)
        };
    }

    /// <summary>
    /// Calls the response method named by component.ApiMethod with node, load case, shape index and
    /// history, then converts the result using the invariant culture. Each call is spelled out
    /// because the dynamic binder needs a literal member name. An unknown method name returns 0
    /// without recording an error. Any exception from the call or the conversion is recorded as the
    /// column name plus the exception type name, and 0 is returned.
    /// </summary>
    private static double GetValue(
        dynamic response,
        DisplacementComponent component,
        int node,
        int loadCase,
        int shape,
        int history,
        ICollection<string> errors)
    {
        try
        {
            switch (component.ApiMethod)
            {
                case "GetNodeX":
                    return Convert.ToDouble(response.GetNodeX(node, loadCase, shape, history), CultureInfo.InvariantCulture);
                case "GetNodeY":
                    return Convert.ToDouble(response.GetNodeY(node, loadCase, shape, history), CultureInfo.InvariantCulture);
                case "GetNodeZ":
                    return Convert.ToDouble(response.GetNodeZ(node, loadCase, shape, history), CultureInfo.InvariantCulture);
                case "GetNodeUX":
                    return Convert.ToDouble(response.GetNodeUX(node, loadCase, shape, history), CultureInfo.InvariantCulture);
                case "GetNodeUY":
                    return Convert.ToDouble(response.GetNodeUY(node, loadCase, shape, history), CultureInfo.InvariantCulture);
                case "GetNodeUZ":
                    return Convert.ToDouble(response.GetNodeUZ(node, loadCase, shape, history), CultureInfo.InvariantCulture);
                case "GetNodeW":
                    return Convert.ToDouble(response.GetNodeW(node, loadCase, shape, history), CultureInfo.InvariantCulture);
                case "GetNodeT":
                    return Convert.ToDouble(response.GetNodeT(node, loadCase, shape, history), CultureInfo.InvariantCulture);
                default:
                    return 0d;
            }
        }
        catch (Exception exception)
        {
            errors.Add(component.Name + "=" + exception.GetType().Name);
            return 0d;
        }
    }

    /// <summary>
    /// Explicit numbers from DeformedShapes take precedence; otherwise indices
    /// 1..DeformedShapeCount are used; if neither yields any shape, a single Static shape with
    /// index 0 is used. Summary shapes are then appended with negative indices and S labels.
    /// Example: no deformed shapes, DeformedShapeCount 0 and SummaryShapeCount 2 give 0/Static,
    /// S1/-1, S2/-2.
    /// </summary>
    private static List<ShapeInfo> GetShapes(dynamic loadCase, ComScope comScope)
    {
        List<int> deformed = ReadLongs((object)loadCase.DeformedShapes, comScope);
        int dynamicCount = ReadInt(loadCase.DynamicModeShapeCount);
        int summaryCount = ReadInt(loadCase.SummaryShapeCount);
        int deformedCount = ReadInt(loadCase.DeformedShapeCount);

        var result = new List<ShapeInfo>();
        // Deformed shapes are labelled Mode when the load case reports any dynamic or summary
        // shapes, otherwise LoadCase.
        string kind = dynamicCount > 0 || summaryCount > 0 ? "Mode" : "LoadCase";
        if (deformed.Count > 0)
        {
            for (int i = 0; i < deformed.Count; i++)
            {
                result.Add(new ShapeInfo(FormatInt(deformed[i]), kind, deformed[i]));
            }
        }
        else if (deformedCount > 0)
        {
            for (int i = 1; i <= deformedCount; i++)
            {
                result.Add(new ShapeInfo(FormatInt(i), kind, i));
            }
        }

        if (result.Count == 0)
        {
            result.Add(new ShapeInfo("0", "Static", 0));
        }

        for (int i = 1; i <= summaryCount; i++)
        {
            result.Add(new ShapeInfo("S" + FormatInt(i), "Summary", -i));
        }

        return result;
    }

    /// <summary>
    /// Reads the Number of each history item. An empty result becomes [0], so the row loops in Read
    /// still run once per shape.
    /// </summary>
    private static List<int> ReadHistoryNumbers(object valuesObject, ComScope comScope)
    {
        dynamic values = comScope.Track(valuesObject);
        int count = ReadInt(values.Count);
        var result = new List<int>();
        try
        {
            ReadHistoryNumbers(values, 0, count - 1, result, comScope);
        }
        catch
        {
            // The failed zero-based attempt may have added numbers before throwing, so they are
            // dropped before the one-based retry.
            result.Clear();
            ReadHistoryNumbers(values, 1, count, result, comScope);
        }

        if (result.Count == 0)
        {
            result.Add(0);
        }

        return result;
    }

    private static void ReadHistoryNumbers(
        dynamic values,
        int firstIndex,
        int lastIndex,
        ICollection<int> result,
        ComScope comScope)
    {
        for (int i = firstIndex; i <= lastIndex; i++)
        {
            dynamic item = comScope.Track((object)values[i]);
            result.Add(ReadInt(item.Number));
        }
    }

    /// <summary>
    /// Items tracked during a failed zero-based attempt stay in the scope and are released along
    /// with it.
    /// </summary>
    private static List<dynamic> ReadComItems(object valuesObject, ComScope comScope)
    {
        dynamic values = comScope.Track(valuesObject);
        int count = ReadInt(values.Count);
        try
        {
            return ReadComItems(values, 0, count - 1, comScope);
        }
        catch
        {
            return ReadComItems(values, 1, count, comScope);
        }
    }

    private static List<dynamic> ReadComItems(
        dynamic values,
        int firstIndex,
        int lastIndex,
        ComScope comScope)
    {
        var result = new List<dynamic>();
        for (int i = firstIndex; i <= lastIndex; i++)
        {
            result.Add(comScope.Track((object)values[i]));
        }

        return result;
    }

    /// <summary>
    /// A count of 0 returns an empty list without indexing. Items are converted with
    /// Convert.ToInt32 and are not tracked, since they are plain values.
    /// </summary>
    private static List<int> ReadLongs(object valuesObject, ComScope comScope)
    {
        dynamic values = comScope.Track(valuesObject);
        int count = ReadInt(values.Count);
        if (count == 0)
        {
            return new List<int>();
        }

        try
        {
            return ReadLongs(values, 0, count - 1);
        }
        catch
        {
            return ReadLongs(values, 1, count);
        }
    }

    private static List<int> ReadLongs(dynamic values, int firstIndex, int lastIndex)
    {
        var result = new List<int>();
        for (int i = firstIndex; i <= lastIndex; i++)
        {
            result.Add(ReadInt(values[i]));
        }

        return result;
    }

    /// <summary>
    /// Releases the wrapper even when AddFromString throws.
    /// </summary>
    private static void FillArray(object targetObject, string values)
    {
        try
        {
            dynamic target = targetObject;
            target.AddFromString(values);
        }
        finally
        {
            ReleaseComObject(targetObject);
        }
    }

    /// <summary>
    /// For example, {12, 3, 7} becomes "3 7 12".
    /// </summary>
    private static string ToLiraNumberList(IEnumerable<int> numbers)
    {
        return string.Join(" ", numbers.OrderBy(number => number).Select(FormatInt));
    }

    private static int ReadInt(object value)
    {
        return Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }

    private static string FormatInt(int value)
    {
        return value.ToString(CultureInfo.InvariantCulture);
    }

    private static string FormatValue(double value)
    {
        // G17 keeps enough digits to round-trip the double, and the invariant culture keeps a dot
        // as the decimal separator.
        return value.ToString("G17", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Ignores null and non-COM values, so callers may pass anything they tracked.
    /// </summary>
    private static void ReleaseComObject(object value)
    {
        if (value != null && Marshal.IsComObject(value))
        {
            Marshal.FinalReleaseComObject(value);
        }
    }

    private sealed class DisplacementComponent
    {
        public DisplacementComponent(int code, string name, string apiMethod, double scale)
        {
            Code = code;
            Name = name;
            ApiMethod = apiMethod;
            Scale = scale;
        }

        public int Code { get; }

        public string Name { get; }

        public string ApiMethod { get; }

        public double Scale { get; }
    }

    /// <summary>
    /// ApiIndex is the shape argument passed to the response methods; Label and Kind only fill the
    /// two shape columns.
    /// </summary>
    private sealed class ShapeInfo
    {
        public ShapeInfo(string label, string kind, int apiIndex)
        {
            Label = label;
            Kind = kind;
            ApiIndex = apiIndex;
        }

        public string Label { get; }

        public string Kind { get; }

        public int ApiIndex { get; }
    }

    /// <summary>
    /// Dispose walks the list backwards, so objects obtained later, such as items of a collection,
    /// are released before the objects they came from. Null values are never added.
    /// </summary>
    private sealed class ComScope : IDisposable
    {
        private readonly List<object> _objects = new List<object>();

        public T Track<T>(T value) where T : class
        {
            if (value != null)
            {
                _objects.Add(value);
            }

            return value;
        }

        public void Dispose()
        {
            for (int i = _objects.Count - 1; i >= 0; i--)
            {
                ReleaseComObject(_objects[i]);
            }
        }
    }
}
