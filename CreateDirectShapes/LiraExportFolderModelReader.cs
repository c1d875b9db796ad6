/*
 * Builds a finite-element model from a folder of exported CSV or Excel tables, where files whose
 * names contain "_Элементы_" list each element's nodes and files whose names contain "_Узлы_"
 * carry node coordinates. Read resolves the folder and splits the sorted file list into the two
 * groups. It reads every node table first, collecting coordinates in metres and, for per-element
 * layouts, each element's node order. It then reads the element tables and checks them against
 * that node order. Finally it checks that every referenced node has coordinates, converts metres
 * to feet for XYZ, and returns the model.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace CreateDirectShapes
{
    internal static class LiraExportFolderModelReader
    {
        /// <summary>
        /// Exact reciprocal of 0.3048 metres per foot, so a value of 1 m becomes about 3.2808 ft in
        /// the XYZ points.
        /// </summary>
        private const double FeetPerMeter = 3.280839895013123;
        /// <summary>
        /// Largest per-axis difference, in metres, allowed between two readings of the same node
        /// before AddCoordinate rejects them.
        /// </summary>
        private const double CoordinateToleranceMeters = 1e-9;

        /// <summary>
        /// Throws InvalidOperationException when either file group is empty, when no element is
        /// read, when no coordinates are read, or when an element refers to a node without
        /// coordinates. Any exception thrown by the table readers also leaves this method.
        /// </summary>
        public static LiraModelData Read(string folderPath)
        {
            string resolvedPath = ResolveFolderPath(folderPath);
            // Sorting by file name fixes the order in which files are read, so the first reading
            // of a duplicated node or element, and which file a mismatch error names, does not
            // depend on the order in which the directory lists its files.
            var files = Directory.EnumerateFiles(resolvedPath)
                .Where(IsSupportedTableFile)
                .OrderBy(path => Path.GetFileName(path), StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            var elementFiles = files.Where(IsElementFile).ToList();
            var nodeFiles = files.Where(IsNodeFile).ToList();

            if (elementFiles.Count == 0)
            {
                throw new InvalidOperationException(
                    "В выбранной папке не найдены файлы *_Элементы_*.csv/xlsx/xlsm/xls.");
            }

            if (nodeFiles.Count == 0)
            {
                throw new InvalidOperationException(
                    "В выбранной папке не найдены файлы *_Узлы_*.csv/xlsx/xlsm/xls.");
            }

            var nodeCoordinatesInMeters = new Dictionary<int, NodeCoordinateMeters>();
            var nodesByElement = new Dictionary<int, IReadOnlyList<int>>();
            var elements = new Dictionary<int, LiraElementData>();

            // The reader is given every path up front so it can decide once whether an Excel
            // reader is needed; disposing it releases that reader after all tables are read.
            using (var reader = new TabularFileReader(elementFiles.Concat(nodeFiles)))
            {
                // Node tables go first because ReadElementTable compares each element's node list
                // against nodesByElement, which only node tables fill.
                foreach (string path in nodeFiles)
                {
                    ReadNodeTable(reader.Read(path), path, nodeCoordinatesInMeters, nodesByElement);
                }

                foreach (string path in elementFiles)
                {
                    ReadElementTable(reader.Read(path), path, nodesByElement, elements);
                }
            }

            if (elements.Count == 0)
            {
                throw new InvalidOperationException("В файлах элементов не найдено ни одного КЭ.");
            }

            if (nodeCoordinatesInMeters.Count == 0)
            {
                throw new InvalidOperationException(
                    "В файлах *_Узлы_* отсутствуют координаты X/Y/Z. Выполните новую выгрузку обновленной версией плагина.");
            }

            // Each node number is checked once even if many elements share it. At most the first
            // 12 missing numbers, in ascending order, appear in the message, followed by "..."
            // when there are more.
            var missingNodes = elements.Values
                .SelectMany(element => element.NodeNumbers)
                .Distinct()
                .Where(nodeNumber => !nodeCoordinatesInMeters.ContainsKey(nodeNumber))
                .OrderBy(nodeNumber => nodeNumber)
                .ToList();
            if (missingNodes.Count > 0)
            {
                throw new InvalidOperationException(
                    "Не найдены координаты узлов: " +
                    string.Join(", ", missingNodes.Take(12)) +
                    (missingNodes.Count > 12 ? "..." : string.Empty));
            }

            // Coordinates stay in metres up to here and are multiplied by FeetPerMeter only now;
            // for example, a node at Z = 3 m becomes about 9.8425 ft.
            var nodeCoordinates = nodeCoordinatesInMeters.ToDictionary(
                item => item.Key,
                item => new LiraNodeData(
                    item.Key,
                    new XYZ(
                        item.Value.X * FeetPerMeter,
                        item.Value.Y * FeetPerMeter,
                        item.Value.Z * FeetPerMeter)));
            string note =
                "Источник: файлы выгрузки; файлов элементов: " +
                elementFiles.Count.ToString(CultureInfo.InvariantCulture) +
                "; файлов узлов: " +
                nodeFiles.Count.ToString(CultureInfo.InvariantCulture) +
                ".";

            // Elements are returned in ascending order of element number, whatever order the files
            // listed them in.
            return new LiraModelData(
                resolvedPath,
                "kLiraUnitsGeometry_m",
                nodeCoordinates,
                elements.Values.OrderBy(element => element.Number).ToList(),
                LiraElementCharacteristicsData.Empty,
                note);
        }

        /// <summary>
        /// Finds the nodes with the lowest and highest Z. On equal elevations the node with the
        /// smaller number wins at both ends. The Z values are converted from feet back to metres by
        /// multiplying by 0.3048, so a point at 9.8425 ft reports about 3 m.
        /// </summary>
        public static LiraNodeElevationExtents GetNodeElevationExtents(LiraModelData model)
        {
            if (model == null || model.Nodes.Count == 0)
            {
                throw new InvalidOperationException("В файлах выгрузки не найдены узлы.");
            }

            LiraNodeData lowestNode = model.Nodes.Values
                .OrderBy(node => node.Point.Z)
                .ThenBy(node => node.Number)
                .First();
            LiraNodeData highestNode = model.Nodes.Values
                .OrderByDescending(node => node.Point.Z)
                .ThenBy(node => node.Number)
                .First();

            return new LiraNodeElevationExtents(
                model.ModelPath,
                "kLiraUnitsGeometry_m",
                lowestNode.Number,
                lowestNode.Point.Z * 0.3048,
                highestNode.Number,
                highestNode.Point.Z * 0.3048,
                model.Messages);
        }

        /// <summary>
        /// Adds one element per row, keyed by element number. Rows whose element number is empty,
        /// unreadable or not positive are skipped. When the "Тип КЭ" column is missing or its cell
        /// cannot be read, the type is 0.
        /// </summary>
        internal static void ReadElementTable(
            TabularData table,
            string filePath,
            IReadOnlyDictionary<int, IReadOnlyList<int>> nodesByElement,
            IDictionary<int, LiraElementData> elements)
        {
            int elementColumn = RequireColumn(table, filePath, "Элемент");
            int nodesColumn = RequireColumn(table, filePath, "Узлы");
            int typeColumn = FindColumn(table, "Тип КЭ");

            foreach (var row in table.Rows)
            {
                if (!TryReadPositiveInt(GetCell(row, elementColumn), out int elementNumber))
                {
                    continue;
                }

                // Any text may separate node numbers in the cell; for example, "12 15 18" and
                // "12;15;18" both give [12, 15, 18].
                List<int> nodes = ReadNumberList(GetCell(row, nodesColumn));
                if (nodes.Count < 2)
                {
                    throw new InvalidOperationException(
                        Path.GetFileName(filePath) +
                        ": элемент " + elementNumber.ToString() +
                        " не содержит как минимум два узла в столбце «Узлы».");
                }

                // Node order matters: [12, 15] and [15, 12] count as different. An element that no
                // node table listed is accepted without this check.
                if (nodesByElement.TryGetValue(elementNumber, out var expectedNodes) &&
                    !expectedNodes.SequenceEqual(nodes))
                {
                    throw new InvalidOperationException(
                        Path.GetFileName(filePath) +
                        ": для элемента " + elementNumber.ToString() +
                        " список узлов отличается от файла *_Узлы_*.");
                }

                int type = 0;
                if (typeColumn >= 0)
                {
                    TryReadInt(GetCell(row, typeColumn), out type);
                }

                // The same element may appear in several files only with the same type and the
                // same nodes in the same order; the first copy is kept and later copies are
                // skipped.
                if (elements.TryGetValue(elementNumber, out var previous))
                {
                    if (previous.Type != type || !previous.NodeNumbers.SequenceEqual(nodes))
                    {
                        throw new InvalidOperationException(
                            "В нескольких файлах найдены разные данные элемента " +
                            elementNumber.ToString(CultureInfo.InvariantCulture) + ".");
                    }
                    continue;
                }

                elements.Add(elementNumber, new LiraElementData(elementNumber, type, nodes));
            }
        }

        /// <summary>
        /// Accepts two layouts. If a column named exactly "Узел" exists, each row is one node with
        /// its X, Y and Z. Otherwise each row is one element with up to four slots, "Узел 1" to
        /// "Узел 4". Each slot may carry its own coordinate columns. In that case the row also
        /// records the element's node order into nodesByElement.
        /// </summary>
        internal static void ReadNodeTable(
            TabularData table,
            string filePath,
            IDictionary<int, NodeCoordinateMeters> coordinates,
            IDictionary<int, IReadOnlyList<int>> nodesByElement)
        {
            // Header matching ignores surrounding spaces and letter case and treats ё as е, but
            // the whole name must match, so "Узел 1" does not select the standalone layout.
            int standaloneNodeColumn = FindColumn(table, "Узел");
            if (standaloneNodeColumn >= 0)
            {
                ReadStandaloneNodeTable(table, filePath, standaloneNodeColumn, coordinates);
                return;
            }

            int elementColumn = RequireColumn(table, filePath, "Элемент");
            var slots = new List<NodeSlotColumns>();
            // Slots whose "Узел N" column is absent are skipped, so a table may have columns for
            // slots 1, 2 and 4 only, but it must have at least two slots.
            for (int nodeIndex = 1; nodeIndex <= 4; nodeIndex++)
            {
                int nodeColumn = FindColumn(table, "Узел " + nodeIndex.ToString());
                if (nodeColumn < 0)
                {
                    continue;
                }

                slots.Add(new NodeSlotColumns(
                    nodeIndex,
                    nodeColumn,
                    FindCoordinateColumn(table, 'x', nodeIndex),
                    FindCoordinateColumn(table, 'y', nodeIndex),
                    FindCoordinateColumn(table, 'z', nodeIndex)));
            }

            if (slots.Count < 2)
            {
                throw new InvalidOperationException(
                    Path.GetFileName(filePath) + ": требуются столбцы «Узел 1» и «Узел 2».");
            }

            foreach (var row in table.Rows)
            {
                if (!TryReadPositiveInt(GetCell(row, elementColumn), out int elementNumber))
                {
                    continue;
                }

                var rowNodes = new List<int>();
                foreach (var slot in slots)
                {
                    // A blank node cell in a slot is skipped, so a two-node element in a four-slot
                    // table yields a list of two nodes.
                    if (!TryReadPositiveInt(GetCell(row, slot.NodeColumn), out int node))
                    {
                        continue;
                    }

                    rowNodes.Add(node);
                    // A slot whose X, Y or Z column was not found adds its node to the order but
                    // gives no coordinates. The coordinates must then come from another node
                    // table, or Read reports the node as missing.
                    if (!slot.HasCoordinates)
                    {
                        continue;
                    }

                    // Once all three coordinate columns exist, an unreadable value in any of them
                    // stops the whole read instead of skipping the node.
                    if (!TryReadDouble(GetCell(row, slot.X.Column), out double x) ||
                        !TryReadDouble(GetCell(row, slot.Y.Column), out double y) ||
                        !TryReadDouble(GetCell(row, slot.Z.Column), out double z))
                    {
                        throw new InvalidOperationException(
                            Path.GetFileName(filePath) +
                            ": не удалось прочитать координаты узла " +
                            node.ToString(CultureInfo.InvariantCulture) + ".");
                    }

                    // Each axis is scaled separately by the unit found in its own header, so X in
                    // mm and Z in m still give metres.
                    AddCoordinate(
                        coordinates,
                        node,
                        new NodeCoordinateMeters(
                            x * slot.X.ScaleToMeters,
                            y * slot.Y.ScaleToMeters,
                            z * slot.Z.ScaleToMeters),
                        filePath);
                }

                // Other node files may repeat an element, but only with the same node order as the
                // first reading.
                if (nodesByElement.TryGetValue(elementNumber, out var previous))
                {
                    if (!previous.SequenceEqual(rowNodes))
                    {
                        throw new InvalidOperationException(
                            "В нескольких файлах *_Узлы_* найдены разные узлы элемента " +
                            elementNumber.ToString(CultureInfo.InvariantCulture) + ".");
                    }
                    continue;
                }

                nodesByElement.Add(elementNumber, rowNodes);
            }
        }

        /// <summary>
        /// Requires X, Y and Z columns and reads one node per row. Rows without a positive node
        /// number are skipped, and a row with an unreadable coordinate stops the read.
        /// </summary>
        private static void ReadStandaloneNodeTable(
            TabularData table,
            string filePath,
            int nodeColumn,
            IDictionary<int, NodeCoordinateMeters> coordinates)
        {
            CoordinateColumn xColumn = FindStandaloneCoordinateColumn(table, 'x');
            CoordinateColumn yColumn = FindStandaloneCoordinateColumn(table, 'y');
            CoordinateColumn zColumn = FindStandaloneCoordinateColumn(table, 'z');
            if (xColumn.Column < 0 || yColumn.Column < 0 || zColumn.Column < 0)
            {
                throw new InvalidOperationException(
                    Path.GetFileName(filePath) +
                    ": требуются столбцы «Узел», «X, м», «Y, м», «Z, м».");
            }

            foreach (var row in table.Rows)
            {
                if (!TryReadPositiveInt(GetCell(row, nodeColumn), out int node))
                {
                    continue;
                }

                if (!TryReadDouble(GetCell(row, xColumn.Column), out double x) ||
                    !TryReadDouble(GetCell(row, yColumn.Column), out double y) ||
                    !TryReadDouble(GetCell(row, zColumn.Column), out double z))
                {
                    throw new InvalidOperationException(
                        Path.GetFileName(filePath) +
                        ": не удалось прочитать координаты узла " +
                        node.ToString(CultureInfo.InvariantCulture) + ".");
                }

                AddCoordinate(
                    coordinates,
                    node,
                    new NodeCoordinateMeters(
                        x * xColumn.ScaleToMeters,
                        y * yColumn.ScaleToMeters,
                        z * zColumn.ScaleToMeters),
                    filePath);
            }
        }

        /// <summary>
        /// Stores the first coordinate seen for a node. A later coordinate for the same node is
        /// dropped if each axis lies within CoordinateToleranceMeters of the stored one. It is
        /// rejected if any axis differs by more.
        /// </summary>
        private static void AddCoordinate(
            IDictionary<int, NodeCoordinateMeters> coordinates,
            int nodeNumber,
            NodeCoordinateMeters coordinate,
            string filePath)
        {
            if (coordinates.TryGetValue(nodeNumber, out var previous))
            {
                if (Math.Abs(previous.X - coordinate.X) > CoordinateToleranceMeters ||
                    Math.Abs(previous.Y - coordinate.Y) > CoordinateToleranceMeters ||
                    Math.Abs(previous.Z - coordinate.Z) > CoordinateToleranceMeters)
                {
                    throw new InvalidOperationException(
                        Path.GetFileName(filePath) +
                        ": для узла " + nodeNumber.ToString() +
                        " найдены разные координаты.");
                }
                return;
            }
            coordinates.Add(nodeNumber, coordinate);
        }

        /// <summary>
        /// Looks for the column of one axis for slot N under three header forms, such as "X узла
        /// 1", "X узел 1" or "X1", each optionally followed by a unit. For example, "X узла 1, мм"
        /// is reduced to "xузла1мм", the unit is stripped to "xузла1" with scale 0.001, and the
        /// header matches. The first matching column wins.
        /// </summary>
        private static CoordinateColumn FindCoordinateColumn(
            TabularData table,
            char axis,
            int nodeIndex)
        {
            string[] names =
            {
                axis + "узла" + nodeIndex.ToString(),
                axis + "узел" + nodeIndex.ToString(),
                axis + nodeIndex.ToString(CultureInfo.InvariantCulture)
            };

            for (int i = 0; i < table.Header.Count; i++)
            {
                double scale;
                string header = RemoveCoordinateUnit(
                    CanonicalHeader(table.Header[i]), out scale);
                if (names.Contains(header, StringComparer.Ordinal))
                {
                    return new CoordinateColumn(i, scale);
                }
            }
            return CoordinateColumn.Missing;
        }

        /// <summary>
        /// Matches a header that reduces to the bare axis letter; for example, "X, м" becomes "xм",
        /// then "x" with scale 1.
        /// </summary>
        private static CoordinateColumn FindStandaloneCoordinateColumn(
            TabularData table,
            char axis)
        {
            string name = axis.ToString();
            for (int i = 0; i < table.Header.Count; i++)
            {
                double scale;
                string header = RemoveCoordinateUnit(
                    CanonicalHeader(table.Header[i]), out scale);
                if (string.Equals(header, name, StringComparison.Ordinal))
                {
                    return new CoordinateColumn(i, scale);
                }
            }
            return CoordinateColumn.Missing;
        }

        /// <summary>
        /// Reads the unit from the end of a canonical header and returns the header without it,
        /// together with the factor that turns values into metres. "мм" and "см" are tested before
        /// "м" because both end in "м". Tested the other way round, "xмм" would lose only its last
        /// letter and be read as metres.
        /// </summary>
        private static string RemoveCoordinateUnit(string value, out double scaleToMeters)
        {
            if (value.EndsWith("мм", StringComparison.Ordinal))
            {
                scaleToMeters = 0.001;
                return value.Substring(0, value.Length - 2);
            }
            if (value.EndsWith("см", StringComparison.Ordinal))
            {
                scaleToMeters = 0.01;
                return value.Substring(0, value.Length - 2);
            }
            if (value.EndsWith("ft", StringComparison.Ordinal))
            {
                scaleToMeters = 0.3048;
                return value.Substring(0, value.Length - 2);
            }
            if (value.EndsWith("м", StringComparison.Ordinal))
            {
                scaleToMeters = 1.0;
                return value.Substring(0, value.Length - 1);
            }
            // A header with no known unit is taken as already in metres.
            scaleToMeters = 1.0;
            return value;
        }

        internal static int RequireColumn(TabularData table, string path, string name)
        {
            int column = FindColumn(table, name);
            if (column < 0)
            {
                throw new InvalidOperationException(
                    Path.GetFileName(path) + ": отсутствует столбец «" + name + "».");
            }
            return column;
        }

        /// <summary>
        /// Returns the index of the first header equal to the name after normalisation, or -1 when
        /// none matches.
        /// </summary>
        internal static int FindColumn(TabularData table, string name)
        {
            string expected = NormalizeHeader(name);
            for (int i = 0; i < table.Header.Count; i++)
            {
                if (string.Equals(
                    NormalizeHeader(table.Header[i]),
                    expected,
                    StringComparison.Ordinal))
                {
                    return i;
                }
            }
            return -1;
        }

        private static string NormalizeHeader(string value)
        {
            return (value ?? string.Empty).Trim().ToLowerInvariant().Replace('ё', 'е');
        }

        /// <summary>
        /// Besides normalising, it drops every character that is not a letter or digit, so spaces,
        /// commas and brackets do not affect matching; "X узла 1, м" becomes "xузла1м".
        /// </summary>
        private static string CanonicalHeader(string value)
        {
            return new string(NormalizeHeader(value).Where(character =>
                char.IsLetterOrDigit(character)).ToArray());
        }

        /// <summary>
        /// An index of -1 or one past the end of a short row gives an empty string, so a missing
        /// column or a short row reads as a blank cell instead of throwing.
        /// </summary>
        internal static string GetCell(
            IReadOnlyList<string> row,
            int column)
        {
            return column >= 0 && column < row.Count ? row[column] : string.Empty;
        }

        /// <summary>
        /// Collects each run of digits as one number. Signs and decimal points act as separators,
        /// so "-3" gives [3] and "1.5" gives [1, 5]. Zeros are dropped. A run too long for int
        /// makes int.Parse throw OverflowException.
        /// </summary>
        internal static List<int> ReadNumberList(string value)
        {
            var result = new List<int>();
            var digits = new StringBuilder();
            string text = value ?? string.Empty;
            for (int i = 0; i < text.Length; i++)
            {
                char character = text[i];
                if (char.IsDigit(character))
                {
                    digits.Append(character);
                    continue;
                }

                if (digits.Length > 0)
                {
                    result.Add(int.Parse(
                        digits.ToString(),
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture));
                    digits.Clear();
                }
            }

            if (digits.Length > 0)
            {
                result.Add(int.Parse(
                    digits.ToString(),
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture));
            }
            return result.Where(item => item > 0).ToList();
        }

        internal static bool TryReadPositiveInt(string value, out int result)
        {
            return TryReadInt(value, out result) && result > 0;
        }

        /// <summary>
        /// Tries a plain integer first and then falls back to a real number rounded to the nearest
        /// integer. Math.Round rounds halves to even, so "3.0" gives 3 and "2.5" gives 2. On
        /// failure the result is 0, because the failed int.TryParse has already set it.
        /// </summary>
        private static bool TryReadInt(string value, out int result)
        {
            if (int.TryParse(
                (value ?? string.Empty).Trim(),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out result))
            {
                return true;
            }

            if (TryReadDouble(value, out double floating) &&
                floating >= int.MinValue &&
                floating <= int.MaxValue)
            {
                result = (int)Math.Round(floating);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Tries the invariant culture, then the current culture, then the text with commas turned
        /// into dots. For example, "1,5" fails the first attempt because NumberStyles.Float allows
        /// no thousands separator. It then succeeds under a culture with a comma decimal separator,
        /// or as "1.5" on the last attempt.
        /// </summary>
        internal static bool TryReadDouble(string value, out double result)
        {
            string text = (value ?? string.Empty).Trim();
            if (double.TryParse(
                    text,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out result) ||
                double.TryParse(
                    text,
                    NumberStyles.Float,
                    CultureInfo.CurrentCulture,
                    out result))
            {
                return true;
            }

            return double.TryParse(
                text.Replace(',', '.'),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out result);
        }

        /// <summary>
        /// Matching is a case-insensitive substring search on the name without extension, so
        /// "Модель_элементы_1.csv" counts as an element file.
        /// </summary>
        private static bool IsElementFile(string path)
        {
            return Path.GetFileNameWithoutExtension(path)
                .IndexOf("_Элементы_", StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        private static bool IsNodeFile(string path)
        {
            return Path.GetFileNameWithoutExtension(path)
                .IndexOf("_Узлы_", StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        private static bool IsSupportedTableFile(string path)
        {
            string extension = Path.GetExtension(path);
            return string.Equals(extension, ".csv", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(extension, ".xlsx", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(extension, ".xlsm", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(extension, ".xls", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Throws ArgumentException for a blank path and DirectoryNotFoundException when the folder
        /// is absent. Otherwise it returns the full path without trailing separators, so "C:\data\"
        /// becomes "C:\data".
        /// </summary>
        private static string ResolveFolderPath(string folderPath)
        {
            if (string.IsNullOrWhiteSpace(folderPath))
            {
                throw new ArgumentException(
                    "Папка с файлами выгрузки не выбрана.",
                    nameof(folderPath));
            }

            string fullPath = Path.GetFullPath(folderPath);
            if (!Directory.Exists(fullPath))
            {
                throw new DirectoryNotFoundException("Папка не найдена: " + fullPath);
            }
            return fullPath.TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
        }

        internal sealed class NodeCoordinateMeters
        {
            public NodeCoordinateMeters(double x, double y, double z)
            {
                X = x;
                Y = y;
                Z = z;
            }

            public double X { get; }

            public double Y { get; }

            public double Z { get; }
        }

        /// <summary>
        /// Column indexes for one "Узел N" slot; HasCoordinates is true only when all three axis
        /// columns were found.
        /// </summary>
        private sealed class NodeSlotColumns
        {
            public NodeSlotColumns(
                int nodeIndex,
                int nodeColumn,
                CoordinateColumn x,
                CoordinateColumn y,
                CoordinateColumn z)
            {
                NodeIndex = nodeIndex;
                NodeColumn = nodeColumn;
                X = x;
                Y = y;
                Z = z;
            }

            public int NodeIndex { get; }

            public int NodeColumn { get; }

            public CoordinateColumn X { get; }

            public CoordinateColumn Y { get; }

            public CoordinateColumn Z { get; }

            public bool HasCoordinates
            {
                get { return X.Column >= 0 && Y.Column >= 0 && Z.Column >= 0; }
            }
        }

        /// <summary>
        /// An index of -1 with scale 1, as in Missing, means the axis column was not found.
        /// </summary>
        private sealed class CoordinateColumn
        {
            public static readonly CoordinateColumn Missing =
                new CoordinateColumn(-1, 1.0);

            public CoordinateColumn(int column, double scaleToMeters)
            {
                Column = column;
                ScaleToMeters = scaleToMeters;
            }

            public int Column { get; }

            public double ScaleToMeters { get; }
        }
    }
}
