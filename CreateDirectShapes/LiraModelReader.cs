/*
 * Reads a LIRA structural model through its COM automation API and turns selected input tables
 * into plain data for Revit code: node coordinates in feet, elements with their node lists,
 * element-to-stiffness section data, node elevation extents and optional per-element
 * characteristics. Each public entry point resolves the file path, opens or finds the document
 * inside a ComScope, reads the geometry units, then fetches the tables it needs through
 * GetInputTable. GetInputTable creates a temporary table in the document, copies its contents into
 * a 2-D array and deletes the table again. The array parsers share tolerant cell readers
 * (TryReadInt, ReadDouble, ReadString), so mixed numeric and text cells are accepted. All COM
 * objects tracked by the scope are released when the scope is disposed, in reverse order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace CreateDirectShapes
{
    /// <summary>
    /// Stateless apart from the two compiled regexes; every call builds its own ComScope, so no COM
    /// object outlives a public call.
    /// </summary>
    internal static class LiraModelReader
    {
        /// <summary>
        /// Matches optionally negative runs of digits; used to pull node numbers out of free text
        /// and as the last fallback of TryReadInt, so "12 15 -3" yields 12, 15 and -3.
        /// </summary>
        private static readonly Regex IntegerRegex = new Regex(@"-?\d+", RegexOptions.Compiled);
        /// <summary>
        /// Matches key=value or key:value pairs whose key is letters, digits or underscores and
        /// whose value is either a pipe-delimited block (which may contain spaces) or a run of
        /// non-space characters; "H=40 B:20 Name=|a b|" gives H→40, B→20, Name→|a b| before
        /// ConvertParameterValue strips the pipes.
        /// </summary>
        private static readonly Regex StiffnessParameterRegex = new Regex(
            @"(?<key>[\p{L}\p{N}_]+)\s*(?:=|:)\s*(?<value>\|[^|]*\||[^\s]+)",
            RegexOptions.Compiled);

        /// <summary>
        /// Reads geometry only; the element characteristics tables are not requested, so the result
        /// carries LiraElementCharacteristicsData.Empty.
        /// </summary>
        public static LiraModelData Read(string modelPath)
        {
            return Read(modelPath, includeElementCharacteristics: false);
        }

        /// <summary>
        /// Throws ArgumentException or FileNotFoundException from ResolveModelPath before any COM
        /// call, and InvalidOperationException or NotSupportedException if the document, units or a
        /// table cannot be read.
        /// </summary>
        public static LiraModelData Read(string modelPath, bool includeElementCharacteristics)
        {
            var resolvedPath = ResolveModelPath(modelPath);

            // Everything tracked here is released when the using block ends, including on
            // exceptions, so the returned data must not hold live COM references; only parsed
            // values leave the block.
            using (var comScope = new ComScope())
            {
                dynamic application = comScope.Track<object>(LiraComApi.CreateFemApplication());
                string modelMessages = string.Empty;
                // The document's messages come back through the ref argument and end up in the
                // result, defaulting to empty if the call leaves them null.
                object documentObject = OpenDocument(application, resolvedPath, ref modelMessages);
                dynamic document = comScope.Track(documentObject);
                LiraUnitsGeometryEnum geometryUnits = GetGeometryUnits(application, comScope);
                // Resolved before any table is read, so a model in unsupported units fails with
                // NotSupportedException before the temporary tables are created.
                double geometryScaleToFeet = GetGeometryScaleToFeet(geometryUnits);

                Array nodesTable = GetInputTable(
                    document,
                    LiraTableEnum.kLiraTable_Nodes_Coordinates,
                    "Nodes coordinates",
                    comScope);

                Array elementsTable = GetInputTable(
                    document,
                    LiraTableEnum.kLiraTable_Elements_TypeAndNodes,
                    "Elements type and nodes",
                    comScope);

                var nodes = ReadNodes(nodesTable, geometryScaleToFeet);
                var elements = ReadElements(elementsTable);
                // The five extra tables are opened only on request; with the flag off the import
                // costs two table reads.
                LiraElementCharacteristicsData characteristics = includeElementCharacteristics
                    ? ReadElementCharacteristics(document, geometryUnits, comScope)
                    : LiraElementCharacteristicsData.Empty;

                return new LiraModelData(
                    resolvedPath,
                    geometryUnits.ToString(),
                    nodes,
                    elements,
                    characteristics,
                    modelMessages ?? string.Empty);
            }
        }

        /// <summary>
        /// Unlike Read, this path does not convert to feet: the Z values are returned in the
        /// model's own units together with the unit name, and unsupported units do not throw here.
        /// </summary>
        public static LiraNodeElevationExtents ReadNodeElevationExtents(string modelPath)
        {
            var resolvedPath = ResolveModelPath(modelPath);

            using (var comScope = new ComScope())
            {
                dynamic application = comScope.Track<object>(LiraComApi.CreateFemApplication());
                string modelMessages = string.Empty;
                object documentObject = OpenDocument(application, resolvedPath, ref modelMessages);
                dynamic document = comScope.Track(documentObject);
                LiraUnitsGeometryEnum geometryUnits = GetGeometryUnits(application, comScope);

                Array nodesTable = GetInputTable(
                    document,
                    LiraTableEnum.kLiraTable_Nodes_Coordinates,
                    "Nodes coordinates",
                    comScope);

                return ReadNodeElevationExtents(resolvedPath, geometryUnits.ToString(), nodesTable, modelMessages ?? string.Empty);
            }
        }

        /// <summary>
        /// Works only against a LIRA instance that is already running and already has this very
        /// file active; it never opens a document. Returns false when the application is not
        /// running, there is no active document, or the active document's path differs. A missing
        /// file still throws from ResolveModelPath before these checks.
        /// </summary>
        public static bool TryReadNodeElevationExtentsFromActiveDocument(string modelPath, out LiraNodeElevationExtents extents)
        {
            var resolvedPath = ResolveModelPath(modelPath);
            extents = null;

            if (!LiraComApi.IsFemApplicationRunning())
            {
                return false;
            }

            using (var comScope = new ComScope())
            {
                dynamic application = comScope.Track<object>(LiraComApi.CreateFemApplication());
                // The active document is read before being tracked; a null result returns false
                // without adding anything to the scope.
                object activeDocument = application.ActiveDocument;
                if (activeDocument == null)
                {
                    return false;
                }

                dynamic document = comScope.Track(activeDocument);
                string activePath = Convert.ToString(document.PathName, CultureInfo.InvariantCulture);
                // PathsEqual compares full paths case-insensitively, so a relative or differently
                // cased modelPath still matches the open document.
                if (!PathsEqual(resolvedPath, activePath))
                {
                    return false;
                }

                LiraUnitsGeometryEnum geometryUnits = GetGeometryUnits(application, comScope);

                Array nodesTable = GetInputTable(
                    document,
                    LiraTableEnum.kLiraTable_Nodes_Coordinates,
                    "Nodes coordinates",
                    comScope);

                // No messages are available because the document was not opened here, so an empty
                // string is passed.
                extents = ReadNodeElevationExtents(resolvedPath, geometryUnits.ToString(), nodesTable, string.Empty);
                return true;
            }
        }

        /// <summary>
        /// Builds section data by joining two tables: element number → stiffness number, then
        /// stiffness number → stiffness record. Elements whose stiffness number has no row in the
        /// stiffness table are left out of the result rather than reported.
        /// </summary>
        public static LiraSectionData ReadSections(string modelPath)
        {
            var resolvedPath = ResolveModelPath(modelPath);

            using (var comScope = new ComScope())
            {
                dynamic application = comScope.Track<object>(LiraComApi.CreateFemApplication());
                string modelMessages = string.Empty;
                object documentObject = OpenDocument(application, resolvedPath, ref modelMessages);
                dynamic document = comScope.Track(documentObject);

                Array stiffnessesTable = GetInputTable(
                    document,
                    LiraTableEnum.kLiraTable_Stiffnesses,
                    "Stiffnesses",
                    comScope);

                Array elementStiffnessTable = GetInputTable(
                    document,
                    LiraTableEnum.kLiraTable_Elements_Stiffnesses,
                    "Element stiffness assignments",
                    comScope);

                var stiffnesses = ReadStiffnesses(stiffnessesTable);
                var assignments = ReadElementStiffnessAssignments(elementStiffnessTable);
                var sections = new Dictionary<int, LiraElementSectionData>();

                foreach (var assignment in assignments)
                {
                    LiraStiffnessData stiffness;
                    if (!stiffnesses.TryGetValue(assignment.Value, out stiffness))
                    {
                        continue;
                    }

                    // Depth and width fall back from "H"/"B" to "H_"/"B_"; GetFirstParameter skips
                    // blank and "0" values, so H=0 with H_=30 yields "30".
                    sections[assignment.Key] = new LiraElementSectionData(
                        assignment.Key,
                        stiffness.Number,
                        stiffness.Type,
                        stiffness.Name,
                        GetParameter(stiffness.Parameters, "Section"),
                        GetParameter(stiffness.Parameters, "Shape"),
                        GetFirstParameter(stiffness.Parameters, "H", "H_"),
                        GetFirstParameter(stiffness.Parameters, "B", "B_"),
                        stiffness.RawParameters);
                }

                return new LiraSectionData(resolvedPath, sections, modelMessages ?? string.Empty);
            }
        }

        /// <summary>
        /// Returns an absolute path so later comparisons and the COM open call do not depend on the
        /// current directory.
        /// </summary>
        private static string ResolveModelPath(string modelPath)
        {
            if (string.IsNullOrWhiteSpace(modelPath))
            {
                throw new ArgumentException("LIRA model path is empty.", "modelPath");
            }

            string resolvedPath = Path.GetFullPath(modelPath);
            if (!File.Exists(resolvedPath))
            {
                throw new FileNotFoundException("LIRA model file was not found.", resolvedPath);
            }

            return resolvedPath;
        }

        /// <summary>
        /// Returns false instead of throwing when either path is blank or cannot be normalised;
        /// trailing directory separators are trimmed so "C:\a\" and "C:\a" compare equal.
        /// </summary>
        private static bool PathsEqual(string firstPath, string secondPath)
        {
            if (string.IsNullOrWhiteSpace(firstPath) || string.IsNullOrWhiteSpace(secondPath))
            {
                return false;
            }

            try
            {
                return string.Equals(
                    Path.GetFullPath(firstPath).TrimEnd(Path.DirectorySeparatorChar),
                    Path.GetFullPath(secondPath).TrimEnd(Path.DirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (NotSupportedException)
            {
                return false;
            }
            catch (PathTooLongException)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads a table by creating a new item of the given type in the document's table
        /// collection, refilling it from the model and copying out its contents, then deleting it
        /// in the finally block so the document is left with its original table count. The index of
        /// the new item is taken as the item count before creation. Any failure is rewrapped as
        /// InvalidOperationException with the table name and numeric type code.
        /// </summary>
        private static Array GetInputTable(dynamic document, LiraTableEnum tableType, string name, ComScope comScope)
        {
            dynamic tables = null;
            int tableIndex = -1;
            Exception exception = null;

            try
            {
                tables = comScope.Track((object)document.AllTables);
                int itemCount = Convert.ToInt32(tables.ItemCount, CultureInfo.InvariantCulture);
                object createdTable = tables.CreateNewItem((int)tableType, null, 0, name, -1);
                // Set only after CreateNewItem succeeds, so the finally block deletes nothing when
                // creation itself failed.
                tableIndex = itemCount;
                dynamic table = comScope.Track(createdTable);
                table.RefillFromModel();

                object contents = null;
                // The table returns its data through a ref object; only a two-dimensional array is
                // accepted, because every parser indexes it as rows by columns.
                table.GetContents(ref contents);

                var array = contents as Array;
                if (array == null || array.Rank != 2)
                {
                    throw new InvalidOperationException(String.Format("LIRA table '{0}' returned unexpected data.", name));
                }

                return array;
            }
            catch (Exception ex)
            {
                // Remembered so that a cleanup failure does not hide the original read error.
                exception = ex;
                throw new InvalidOperationException(String.Format(
                    "Не удалось прочитать входную таблицу ЛИРА «{0}» (код {1}).",
                    name,
                    ((int)tableType).ToString(CultureInfo.InvariantCulture)), ex);
            }
            finally
            {
                // If the read failed and Delete also fails, the delete error is swallowed and the
                // wrapped read error propagates; if the read succeeded, a failed Delete turns the
                // call into an exception.
                if (tables != null && tableIndex >= 0)
                {
                    try
                    {
                        tables.Delete(tableIndex);
                    }
                    catch (Exception cleanupError)
                    {
                        if (exception == null)
                        {
                            throw new InvalidOperationException(String.Format(
                                "Не удалось удалить служебную таблицу ЛИРА «{0}» после чтения.",
                                name), cleanupError);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Wraps any failure, including a null document, in one InvalidOperationException that
        /// names only the file name; the original error is kept as the inner exception.
        /// </summary>
        private static object OpenDocument(object application, string fullPath, ref string messages)
        {
            try
            {
                dynamic app = application;
                object document = app.OpenDocument(fullPath, false, true, ref messages);
                if (document == null)
                {
                    throw new InvalidOperationException("LIRA-FEM API returned an empty document.");
                }

                return document;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    String.Format("Не удалось открыть файл схемы через LIRA-FEM API: {0}.", Path.GetFileName(fullPath)),
                    ex);
            }
        }

        /// <summary>
        /// Expects the first four columns to be node number, X, Y and Z. Rows whose first cell has
        /// no integer are skipped; a repeated node number keeps the last row. Coordinates are
        /// multiplied by the feet scale, so 1500 in millimetres becomes 1500 ×
        /// 0.0032808398950131233 ≈ 4.921 ft.
        /// </summary>
        private static Dictionary<int, LiraNodeData> ReadNodes(Array table, double geometryScaleToFeet)
        {
            int row0 = table.GetLowerBound(0);
            int row1 = table.GetUpperBound(0);
            int col0 = table.GetLowerBound(1);
            if ((table.GetUpperBound(1) - col0 + 1) < 4)
            {
                throw new InvalidOperationException("LIRA nodes table must contain Node, X, Y and Z columns.");
            }

            var result = new Dictionary<int, LiraNodeData>();
            for (int row = row0; row <= row1; row++)
            {
                int node;
                if (!TryReadInt(table.GetValue(row, col0), out node))
                {
                    continue;
                }

                // ReadDouble returns 0 for an empty cell but throws FormatException for
                // unparseable text, which aborts the whole read.
                double x = ReadDouble(table.GetValue(row, col0 + 1)) * geometryScaleToFeet;
                double y = ReadDouble(table.GetValue(row, col0 + 2)) * geometryScaleToFeet;
                double z = ReadDouble(table.GetValue(row, col0 + 3)) * geometryScaleToFeet;
                result[node] = new LiraNodeData(node, new XYZ(x, y, z));
            }

            return result;
        }

        /// <summary>
        /// Scans Z only, in the model's units, and keeps the node with the lowest and the highest
        /// elevation. The strict comparisons keep the first node met on a tie: with rows (1, Z=0),
        /// (2, Z=0), (3, Z=9) the lowest is node 1 and the highest node 3. An empty or unreadable
        /// table throws.
        /// </summary>
        private static LiraNodeElevationExtents ReadNodeElevationExtents(
            string modelPath,
            string geometryUnits,
            Array table,
            string messages)
        {
            int row0 = table.GetLowerBound(0);
            int row1 = table.GetUpperBound(0);
            int col0 = table.GetLowerBound(1);
            if ((table.GetUpperBound(1) - col0 + 1) < 4)
            {
                throw new InvalidOperationException("LIRA nodes table must contain Node, X, Y and Z columns.");
            }

            bool hasNodes = false;
            int lowestNode = 0;
            int highestNode = 0;
            double lowestZ = 0;
            double highestZ = 0;

            for (int row = row0; row <= row1; row++)
            {
                int node;
                if (!TryReadInt(table.GetValue(row, col0), out node))
                {
                    continue;
                }

                double z = ReadDouble(table.GetValue(row, col0 + 3));
                // The hasNodes check seeds both extremes from the first readable row, so the
                // initial zero values never take part in the comparison.
                if (!hasNodes || z < lowestZ)
                {
                    lowestZ = z;
                    lowestNode = node;
                }

                if (!hasNodes || z > highestZ)
                {
                    highestZ = z;
                    highestNode = node;
                }

                hasNodes = true;
            }

            if (!hasNodes)
            {
                throw new InvalidOperationException("LIRA nodes table does not contain readable nodes.");
            }

            return new LiraNodeElevationExtents(
                modelPath,
                geometryUnits,
                lowestNode,
                lowestZ,
                highestNode,
                highestZ,
                messages);
        }

        /// <summary>
        /// Column layout is element number, type, then one or more node columns; every node column
        /// from the third on is scanned and all integers found in it are appended in order, so a
        /// cell "12 15" and a following cell "20" give nodes 12, 15, 20.
        /// </summary>
        private static List<LiraElementData> ReadElements(Array table)
        {
            int row0 = table.GetLowerBound(0);
            int row1 = table.GetUpperBound(0);
            int col0 = table.GetLowerBound(1);
            int col1 = table.GetUpperBound(1);
            if ((col1 - col0 + 1) < 3)
            {
                throw new InvalidOperationException("LIRA elements table must contain Element, Type and Nodes columns.");
            }

            var result = new List<LiraElementData>();
            for (int row = row0; row <= row1; row++)
            {
                int element;
                if (!TryReadInt(table.GetValue(row, col0), out element))
                {
                    continue;
                }

                int type;
                // The result is ignored: an unreadable type leaves the out value at 0 and the
                // element is still kept.
                TryReadInt(table.GetValue(row, col0 + 1), out type);

                var nodes = new List<int>();
                for (int column = col0 + 2; column <= col1; column++)
                {
                    AddNodeNumbers(nodes, table.GetValue(row, column));
                }

                // Elements without any node numbers are dropped, so the result can be shorter than
                // the table.
                if (nodes.Count > 0)
                {
                    result.Add(new LiraElementData(element, type, nodes));
                }
            }

            return result;
        }

        /// <summary>
        /// Layout is number, type, one column that is not read here, name, then a free-text
        /// parameter string. Missing trailing columns default to 0 or empty, and a repeated
        /// stiffness number keeps the last row.
        /// </summary>
        private static IReadOnlyDictionary<int, LiraStiffnessData> ReadStiffnesses(Array table)
        {
            int row0 = table.GetLowerBound(0);
            int row1 = table.GetUpperBound(0);
            int col0 = table.GetLowerBound(1);
            int col1 = table.GetUpperBound(1);

            var result = new Dictionary<int, LiraStiffnessData>();
            for (int row = row0; row <= row1; row++)
            {
                int number;
                if (!TryReadInt(table.GetValue(row, col0), out number))
                {
                    continue;
                }

                int sourceType = 0;
                if (col0 + 1 <= col1)
                {
                    TryReadInt(table.GetValue(row, col0 + 1), out sourceType);
                }

                string name = col0 + 3 <= col1 ? ReadString(table.GetValue(row, col0 + 3)) : String.Empty;
                string parameters = col0 + 4 <= col1 ? ReadString(table.GetValue(row, col0 + 4)) : String.Empty;
                // Both the raw parameter text and its parsed key/value map are stored, so callers
                // can fall back to the raw text when a key is missing.
                result[number] = new LiraStiffnessData(
                    number,
                    sourceType,
                    name,
                    parameters,
                    ReadStiffnessParameterMap(parameters));
            }

            return result;
        }

        /// <summary>
        /// Maps element number to stiffness number from the first two columns; rows where either
        /// cell is not an integer are skipped, and a table with fewer than two columns gives an
        /// empty map.
        /// </summary>
        private static IReadOnlyDictionary<int, int> ReadElementStiffnessAssignments(Array table)
        {
            int row0 = table.GetLowerBound(0);
            int row1 = table.GetUpperBound(0);
            int col0 = table.GetLowerBound(1);
            int col1 = table.GetUpperBound(1);
            var result = new Dictionary<int, int>();
            if ((col1 - col0 + 1) < 2)
            {
                return result;
            }

            for (int row = row0; row <= row1; row++)
            {
                int element;
                int stiffness;
                if (TryReadInt(table.GetValue(row, col0), out element) && TryReadInt(table.GetValue(row, col0 + 1), out stiffness))
                {
                    result[element] = stiffness;
                }
            }

            return result;
        }

        /// <summary>
        /// Reads five more temporary tables, one after another, in the same document. Local axes
        /// from the bar and plate tables go into one map as invariant strings, and plate rows are
        /// added second, so they overwrite a bar row with the same element number. Bar offsets are
        /// converted to metres, not feet.
        /// </summary>
        private static LiraElementCharacteristicsData ReadElementCharacteristics(
            object document,
            LiraUnitsGeometryEnum geometryUnits,
            ComScope comScope)
        {
            Array designSectionsCount = GetInputTable(
                (dynamic)document,
                LiraTableEnum.kLiraTable_Elements_DesignSectionsCount,
                "Element design sections count",
                comScope);

            Array elementStiffnesses = GetInputTable(
                (dynamic)document,
                LiraTableEnum.kLiraTable_Elements_Stiffnesses,
                "Element stiffness assignments",
                comScope);

            Array barsLocalAxes = GetInputTable(
                (dynamic)document,
                LiraTableEnum.kLiraTable_Bars_LocalAxes,
                "Bars local axes",
                comScope);

            Array platesLocalAxes = GetInputTable(
                (dynamic)document,
                LiraTableEnum.kLiraTable_Plates_LocalAxes,
                "Plates local axes",
                comScope);

            Array barsOffsets = GetInputTable(
                (dynamic)document,
                LiraTableEnum.kLiraTable_Bars_Offsets,
                "Bars offsets",
                comScope);

            var localAxesByElement = new Dictionary<int, string>();
            AddElementNumericValues(localAxesByElement, barsLocalAxes, 1.0);
            AddElementNumericValues(localAxesByElement, platesLocalAxes, 1.0);

            return new LiraElementCharacteristicsData(
                ReadElementIntegerValues(designSectionsCount),
                ReadElementIntegerValues(elementStiffnesses),
                localAxesByElement,
                ReadBarOffsets(barsOffsets, GetGeometryScaleToMeters(geometryUnits)));
        }

        /// <summary>
        /// Same two-column integer rule as ReadElementStiffnessAssignments, applied to any
        /// element-keyed table; later duplicate rows win.
        /// </summary>
        private static IReadOnlyDictionary<int, int> ReadElementIntegerValues(Array table)
        {
            int row0 = table.GetLowerBound(0);
            int row1 = table.GetUpperBound(0);
            int col0 = table.GetLowerBound(1);
            int col1 = table.GetUpperBound(1);
            var result = new Dictionary<int, int>();
            if ((col1 - col0 + 1) < 2)
            {
                return result;
            }

            for (int row = row0; row <= row1; row++)
            {
                int element;
                int value;
                if (TryReadInt(table.GetValue(row, col0), out element) && TryReadInt(table.GetValue(row, col0 + 1), out value))
                {
                    result[element] = value;
                }
            }

            return result;
        }

        /// <summary>
        /// Writes into the caller's map so several tables can be merged into one; a table with
        /// fewer than two columns adds nothing.
        /// </summary>
        private static void AddElementNumericValues(IDictionary<int, string> target, Array table, double scale)
        {
            int row0 = table.GetLowerBound(0);
            int row1 = table.GetUpperBound(0);
            int col0 = table.GetLowerBound(1);
            if ((table.GetUpperBound(1) - col0 + 1) < 2)
            {
                return;
            }

            for (int row = row0; row <= row1; row++)
            {
                int element;
                if (TryReadInt(table.GetValue(row, col0), out element))
                {
                    // An unparseable value throws FormatException from ReadDouble rather than
                    // skipping the row.
                    target[element] = FormatNumericValue(table.GetValue(row, col0 + 1), scale);
                }
            }
        }

        /// <summary>
        /// Needs the element number plus six numeric columns; a narrower table returns an empty map
        /// rather than throwing. The six values are passed in column order, each scaled to metres.
        /// </summary>
        private static IReadOnlyDictionary<int, LiraBarOffsetsData> ReadBarOffsets(Array table, double scaleToMeters)
        {
            int row0 = table.GetLowerBound(0);
            int row1 = table.GetUpperBound(0);
            int col0 = table.GetLowerBound(1);
            int col1 = table.GetUpperBound(1);
            var result = new Dictionary<int, LiraBarOffsetsData>();
            if ((col1 - col0 + 1) < 7)
            {
                return result;
            }

            for (int row = row0; row <= row1; row++)
            {
                int element;
                if (!TryReadInt(table.GetValue(row, col0), out element))
                {
                    continue;
                }

                result[element] = new LiraBarOffsetsData(
                    FormatNumericValue(table.GetValue(row, col0 + 1), scaleToMeters),
                    FormatNumericValue(table.GetValue(row, col0 + 2), scaleToMeters),
                    FormatNumericValue(table.GetValue(row, col0 + 3), scaleToMeters),
                    FormatNumericValue(table.GetValue(row, col0 + 4), scaleToMeters),
                    FormatNumericValue(table.GetValue(row, col0 + 5), scaleToMeters),
                    FormatNumericValue(table.GetValue(row, col0 + 6), scaleToMeters));
            }

            return result;
        }

        /// <summary>
        /// G17 with the invariant culture gives enough digits to round-trip the double and always
        /// uses a dot, so 2.0 with scale 1 becomes "2".
        /// </summary>
        private static string FormatNumericValue(object value, double scale)
        {
            return (ReadDouble(value) * scale).ToString("G17", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Any failure while reading the units is turned into an exception that stops the import,
        /// rather than falling back to a default unit and producing wrongly scaled geometry.
        /// </summary>
        private static LiraUnitsGeometryEnum GetGeometryUnits(object application, ComScope comScope)
        {
            try
            {
                dynamic app = application;
                // The units object is tracked so it is released with the scope.
                object units = comScope.Track((object)app.MeasurementUnits);
                return (LiraUnitsGeometryEnum)Convert.ToInt32(((dynamic)units).Geometry, CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Не удалось определить единицы геометрии модели ЛИРА. Импорт остановлен, чтобы не создать элементы в неверном масштабе.",
                    ex);
            }
        }

        /// <summary>
        /// Factors derived from 1 ft = 0.3048 m: metres use 1 / 0.3048 ≈ 3.2808, centimetres and
        /// millimetres are that divided by 100 and 1000, inches are 1/12. Any other unit throws
        /// NotSupportedException.
        /// </summary>
        private static double GetGeometryScaleToFeet(LiraUnitsGeometryEnum geometryUnits)
        {
            switch (geometryUnits)
            {
                case LiraUnitsGeometryEnum.kLiraUnitsGeometry_m:
                    return 3.280839895013123;
                case LiraUnitsGeometryEnum.kLiraUnitsGeometry_cm:
                    return 0.03280839895013123;
                case LiraUnitsGeometryEnum.kLiraUnitsGeometry_mm:
                    return 0.0032808398950131233;
                case LiraUnitsGeometryEnum.kLiraUnitsGeometry_ft:
                    return 1.0;
                case LiraUnitsGeometryEnum.kLiraUnitsGeometry_in:
                    return 0.08333333333333333;
                default:
                    throw new NotSupportedException(
                        "Неподдерживаемые единицы геометрии ЛИРА: " + geometryUnits + ".");
            }
        }

        /// <summary>
        /// Exact metric factors for the same five units; used only for bar offsets, so those values
        /// stay in metres while node coordinates are in feet.
        /// </summary>
        private static double GetGeometryScaleToMeters(LiraUnitsGeometryEnum geometryUnits)
        {
            switch (geometryUnits)
            {
                case LiraUnitsGeometryEnum.kLiraUnitsGeometry_m:
                    return 1.0;
                case LiraUnitsGeometryEnum.kLiraUnitsGeometry_cm:
                    return 0.01;
                case LiraUnitsGeometryEnum.kLiraUnitsGeometry_mm:
                    return 0.001;
                case LiraUnitsGeometryEnum.kLiraUnitsGeometry_ft:
                    return 0.3048;
                case LiraUnitsGeometryEnum.kLiraUnitsGeometry_in:
                    return 0.0254;
                default:
                    throw new NotSupportedException(
                        "Неподдерживаемые единицы геометрии ЛИРА: " + geometryUnits + ".");
            }
        }

        /// <summary>
        /// Blank cells add nothing; every integer match is added, including duplicates and negative
        /// numbers.
        /// </summary>
        private static void AddNodeNumbers(ICollection<int> target, object value)
        {
            string text = ReadString(value);
            if (String.IsNullOrWhiteSpace(text))
            {
                return;
            }

            foreach (Match match in IntegerRegex.Matches(text))
            {
                int node;
                if (Int32.TryParse(match.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out node))
                {
                    target.Add(node);
                }
            }
        }

        /// <summary>
        /// Accepts int, short, long, double and text. Doubles are rounded with Math.Round's default
        /// to-even rule, so 2.5 → 2 and 3.5 → 4. Text is tried as an integer, then as a double,
        /// then the first integer found anywhere in it, so "N12" yields 12. Null or blank gives
        /// false with result 0.
        /// </summary>
        private static bool TryReadInt(object value, out int result)
        {
            result = 0;

            if (value == null)
            {
                return false;
            }

            if (value is int)
            {
                result = (int)value;
                return true;
            }

            if (value is short)
            {
                result = (short)value;
                return true;
            }

            if (value is long)
            {
                // Convert.ToInt32 throws OverflowException for a long outside the int range rather
                // than returning false.
                result = Convert.ToInt32((long)value, CultureInfo.InvariantCulture);
                return true;
            }

            if (value is double)
            {
                double number = (double)value;
                result = Convert.ToInt32(Math.Round(number), CultureInfo.InvariantCulture);
                return true;
            }

            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (String.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            text = text.Trim();
            if (Int32.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
            {
                return true;
            }

            double doubleValue;
            // Covers text such as "7.0" or "7,0" that Int32.TryParse rejects; TryReadDouble
            // handles both separators.
            if (TryReadDouble(text, out doubleValue))
            {
                result = Convert.ToInt32(Math.Round(doubleValue), CultureInfo.InvariantCulture);
                return true;
            }

            // Last resort: takes the first digit run and ignores the rest, so "3-5" gives 3.
            Match match = IntegerRegex.Match(text);
            return match.Success && Int32.TryParse(match.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// Keys are compared case-insensitively, so "h" and "H" are the same key and a later
        /// occurrence overwrites an earlier one; blank input gives an empty map.
        /// </summary>
        private static IReadOnlyDictionary<string, string> ReadStiffnessParameterMap(string text)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (String.IsNullOrWhiteSpace(text))
            {
                return result;
            }

            MatchCollection matches = StiffnessParameterRegex.Matches(text);
            foreach (Match match in matches)
            {
                string key = match.Groups["key"].Value.Trim();
                string value = ConvertParameterValue(match.Groups["value"].Value);
                if (!String.IsNullOrWhiteSpace(key))
                {
                    result[key] = value;
                }
            }

            return result;
        }

        /// <summary>
        /// Strips one pair of surrounding pipes, then trailing commas, so "|40 x 20|" becomes "40 x
        /// 20" and "40," becomes "40"; the length check keeps a lone "|" intact.
        /// </summary>
        private static string ConvertParameterValue(string value)
        {
            string result = (value ?? String.Empty).Trim();
            if (result.StartsWith("|", StringComparison.Ordinal)
                && result.EndsWith("|", StringComparison.Ordinal)
                && result.Length >= 2)
            {
                result = result.Substring(1, result.Length - 2);
            }

            return result.Trim().TrimEnd(',');
        }

        /// <summary>
        /// Returns an empty string rather than null when the key is absent, so section fields are
        /// never null.
        /// </summary>
        private static string GetParameter(IReadOnlyDictionary<string, string> parameters, string name)
        {
            string value;
            return parameters.TryGetValue(name, out value) ? value : String.Empty;
        }

        /// <summary>
        /// Names are tried in the given order; "0" counts as unset, so a zero in the first key does
        /// not hide a real value under the next one.
        /// </summary>
        private static string GetFirstParameter(IReadOnlyDictionary<string, string> parameters, params string[] names)
        {
            foreach (string name in names)
            {
                string value;
                if (parameters.TryGetValue(name, out value)
                    && !String.IsNullOrWhiteSpace(value)
                    && !String.Equals(value, "0", StringComparison.Ordinal))
                {
                    return value;
                }
            }

            return String.Empty;
        }

        /// <summary>
        /// Null becomes 0.0; the common numeric types are converted directly, and anything else
        /// goes through its invariant string form and TryReadDouble. Text that still cannot be
        /// parsed throws FormatException with the offending text.
        /// </summary>
        private static double ReadDouble(object value)
        {
            if (value == null)
            {
                return 0.0;
            }

            if (value is double)
            {
                return (double)value;
            }

            if (value is float)
            {
                return (float)value;
            }

            if (value is decimal)
            {
                return Convert.ToDouble((decimal)value, CultureInfo.InvariantCulture);
            }

            if (value is int)
            {
                return (int)value;
            }

            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            double result;
            if (TryReadDouble(text, out result))
            {
                return result;
            }

            throw new FormatException("Cannot parse numeric LIRA value '" + text + "'.");
        }

        /// <summary>
        /// Null becomes an empty string, and all text is trimmed.
        /// </summary>
        private static string ReadString(object value)
        {
            return value == null ? String.Empty : Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
        }

        /// <summary>
        /// Tries the invariant culture, then the current culture, then the text with commas changed
        /// to dots. With NumberStyles.Float, commas are not group separators, so "1,5" fails the
        /// invariant parse and is read as 1.5 by the later steps.
        /// </summary>
        private static bool TryReadDouble(string text, out double result)
        {
            result = 0.0;
            if (String.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            text = text.Trim();
            if (Double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
            {
                return true;
            }

            if (Double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out result))
            {
                return true;
            }

            return Double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// Collects COM objects created during one read so they can all be released together when
        /// the using block ends.
        /// </summary>
        private sealed class ComScope : IDisposable
        {
            private readonly List<object> _objects = new List<object>();

            /// <summary>
            /// Returns its argument so it can wrap a call inline; nulls are not recorded.
            /// </summary>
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
                // Releases in reverse order of tracking, so tables and units go before the
                // document and the document before the application; objects that are not COM
                // objects are skipped.
                for (int i = _objects.Count - 1; i >= 0; i--)
                {
                    object value = _objects[i];
                    if (Marshal.IsComObject(value))
                    {
                        Marshal.FinalReleaseComObject(value);
                    }
                }
            }
        }
    }
}
