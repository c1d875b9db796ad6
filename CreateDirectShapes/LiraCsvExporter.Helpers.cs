/*
 * Helpers for exporting tables of structural-model data to CSV or Excel. They build output file
 * names from an order prefix, the model name, the table name and a timestamp, and they map file
 * extensions to export formats. Elements are sorted into bars or plates by counting their distinct
 * nonzero nodes. For Excel, a 1-based object array holding the header and numeric-or-text cells is
 * assigned to a resized range in one call, and COM objects are released in finally blocks. For
 * CSV, cells are reformatted, quoted and joined with semicolons. Rounding rewrites rows in place,
 * and the stage wrappers tag any failure with a stage name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace CreateDirectShapes
{
    internal static partial class LiraCsvExporter
    {
        /// <summary>
        /// Writes one table starting at A1, with a header row above the data rows. Load case
        /// columns that hold composite values get the text format before Value2 is assigned, so
        /// those values are stored as text and are not converted.
        /// </summary>
        private static void WriteExcelTable(dynamic worksheet, LiraExportTable table)
        {
            worksheet.Name = NormalizeSheetName(table.Name);

            // The +1 is the header row. The column count is at least 1, so Resize gets a valid
            // size even when the header is empty.
            int rowCount = table.Rows.Count + 1;
            int columnCount = Math.Max(1, table.Header.Count);
            Array values = CreateExcelValueArray(table, rowCount, columnCount);
            dynamic rangeStart = null;
            dynamic writableRange = null;
            try
            {
                rangeStart = worksheet.Range["A1"];
                writableRange = rangeStart.Resize[rowCount, columnCount];

                // Table columns are 0-based while the Excel Columns collection is 1-based, hence
                // the colIndex + 1 below.
                for (int colIndex = 0; colIndex < table.Header.Count; colIndex++)
                {
                    if (!ShouldStoreExcelColumnAsText(table, colIndex))
                    {
                        continue;
                    }

                    dynamic columns = null;
                    dynamic column = null;
                    try
                    {
                        columns = writableRange.Columns;
                        column = columns[colIndex + 1];
                        // "@" is the Excel text number format.
                        column.NumberFormat = "@";
                    }
                    finally
                    {
                        // Released in reverse order of acquisition: the single column first, then
                        // the collection it came from.
                        ReleaseComObject(column);
                        ReleaseComObject(columns);
                    }
                }

                // One bulk assignment of the whole 2D array writes every cell in a single COM call
                // instead of one call per cell.
                writableRange.Value2 = values;
            }
            finally
            {
                ReleaseComObject(writableRange);
                ReleaseComObject(rangeStart);
            }
        }

        /// <summary>
        /// Lower bounds of 1,1 match the layout Excel uses for Value2. Array row 1 holds the header
        /// and table row r goes to array row r+2. For example, 3 rows and 2 header columns give a
        /// 4x2 array, and table row 0 lands in array row 2.
        /// </summary>
        private static Array CreateExcelValueArray(
            LiraExportTable table,
            int rowCount,
            int columnCount)
        {
            Array values = Array.CreateInstance(
                typeof(object),
                new[] { rowCount, columnCount },
                new[] { 1, 1 });

            for (int colIndex = 0; colIndex < table.Header.Count; colIndex++)
            {
                // A null header cell is written as an empty string.
                values.SetValue(table.Header[colIndex] ?? string.Empty, 1, colIndex + 1);
            }

            for (int rowOffset = 0; rowOffset < table.Rows.Count; rowOffset++)
            {
                IReadOnlyList<string> row = table.Rows[rowOffset];
                for (int colIndex = 0; colIndex < row.Count; colIndex++)
                {
                    values.SetValue(
                        ConvertCellForExcel(row[colIndex]),
                        rowOffset + 2,
                        colIndex + 1);
                }
            }

            return values;
        }

        /// <summary>
        /// Text that parses as a number becomes a double, so Excel stores a number; anything else
        /// stays text and null becomes empty. "1 - 2" does not parse, so it stays a string.
        /// </summary>
        private static object ConvertCellForExcel(string value)
        {
            if (TryReadNumber(value, out double number))
            {
                return number;
            }

            return value ?? string.Empty;
        }

        /// <summary>
        /// Checks format limits before anything is written, counting the header as one row. XLS has
        /// its own limits; every other format is checked against the Open XML limits. The messages,
        /// in Russian, point the user to XLSX or XLSM for large exports.
        /// </summary>
        private static void ValidateExcelBounds(
            LiraExportTable table,
            LiraExportFileFormat exportFormat)
        {
            int rowCount = table.Rows.Count + 1;
            int columnCount = Math.Max(1, table.Header.Count);

            if (exportFormat == LiraExportFileFormat.Xls)
            {
                if (rowCount > XlsMaxRowCount || columnCount > XlsMaxColumnCount)
                {
                    throw new InvalidOperationException(
                        "Формат XLS поддерживает не более " +
                        XlsMaxRowCount.ToString(CultureInfo.InvariantCulture) +
                        " строк и " +
                        XlsMaxColumnCount.ToString(CultureInfo.InvariantCulture) +
                        " столбцов. Для более крупных выгрузок выберите XLSX или XLSM.");
                }

                return;
            }

            if (rowCount > OpenXmlMaxRowCount || columnCount > OpenXmlMaxColumnCount)
            {
                throw new InvalidOperationException(
                    "Excel поддерживает не более " +
                    OpenXmlMaxRowCount.ToString(CultureInfo.InvariantCulture) +
                    " строк и " +
                    OpenXmlMaxColumnCount.ToString(CultureInfo.InvariantCulture) +
                    " столбцов.");
            }
        }

        /// <summary>
        /// Unknown, or any kind other than Bar and Plate, is never included.
        /// </summary>
        private static bool ShouldInclude(LiraElementKind kind, LiraCsvExportOptions options)
        {
            if (kind == LiraElementKind.Bar)
            {
                return options.IncludeBars;
            }

            return kind == LiraElementKind.Plate && options.IncludePlates;
        }

        /// <summary>
        /// Yields Bar before Plate whenever both options are on.
        /// </summary>
        private static IEnumerable<LiraElementKind> GetSelectedElementKinds(
            LiraCsvExportOptions options)
        {
            if (options.IncludeBars)
            {
                yield return LiraElementKind.Bar;
            }

            if (options.IncludePlates)
            {
                yield return LiraElementKind.Plate;
            }
        }

        private static string GetElementTypeName(LiraElementKind kind)
        {
            // Every kind other than Bar, including Unknown, gets the plate name.
            return kind == LiraElementKind.Bar ? "Стержни" : "Пластины";
        }

        /// <summary>
        /// Zero node numbers are ignored and repeats are counted once. Nodes {5, 7, 0, 0} give 2, a
        /// Bar; {5, 7, 9, 9} give 3, a Plate; {5, 5} give 1, Unknown.
        /// </summary>
        private static LiraElementKind GetElementKind(LiraElementData element)
        {
            int uniqueNodeCount = element.NodeNumbers
                .Where(number => number != 0)
                .Distinct()
                .Count();

            if (uniqueNodeCount == 2)
            {
                return LiraElementKind.Bar;
            }

            if (uniqueNodeCount >= 3)
            {
                return LiraElementKind.Plate;
            }

            return LiraElementKind.Unknown;
        }

        /// <summary>
        /// Builds prefix_model_suffix_timestamp.ext inside the full output directory. A model
        /// "Frame.lir" with suffix "Стержни_Усилия" gives
        /// "10.1_Frame_Стержни_Усилия_&lt;yyyyMMdd_HHmmss&gt;.csv".
        /// </summary>
        private static string CreateDataOutputPath(
            string modelPath,
            LiraCsvExportOptions options,
            string suffix)
        {
            // A null extension falls back to ".csv", and a missing leading dot is added. The
            // extension is lowercased when the name is built.
            string extension = options.OutputExtension ?? ".csv";
            if (!extension.StartsWith(".", StringComparison.Ordinal))
            {
                extension = "." + extension;
            }

            string modelName = SanitizeFileName(
                Path.GetFileNameWithoutExtension(modelPath));
            string timestamp = options.ExportTimestamp.ToString(
                "yyyyMMdd_HHmmss",
                CultureInfo.InvariantCulture);
            // GetFileOrderPrefix throws for a table name it does not know, so every exported table
            // name must appear in its switch.
            string fileName = GetFileOrderPrefix(suffix) + "_" +
                              modelName + "_" +
                              SanitizeFileName(suffix) + "_" +
                              timestamp +
                              extension.ToLowerInvariant();

            return Path.Combine(
                Path.GetFullPath(options.OutputDirectory),
                fileName);
        }

        /// <summary>
        /// Gives each table a numeric prefix so the files sort in export order. A leading
        /// "Стержни_" or "Пластины_" is stripped and adds ".1" or ".2". For example,
        /// "Пластины_Перемещения" gives "4.2" and "Узлы" gives "2".
        /// </summary>
        private static string GetFileOrderPrefix(string suffix)
        {
            string tableName = suffix ?? string.Empty;
            string elementSuffix = string.Empty;
            string barPrefix = GetElementTypeName(LiraElementKind.Bar) + "_";
            string platePrefix =
                GetElementTypeName(LiraElementKind.Plate) + "_";

            if (tableName.StartsWith(barPrefix, StringComparison.Ordinal))
            {
                tableName = tableName.Substring(barPrefix.Length);
                elementSuffix = ".1";
            }
            else if (tableName.StartsWith(platePrefix, StringComparison.Ordinal))
            {
                tableName = tableName.Substring(platePrefix.Length);
                elementSuffix = ".2";
            }

            int baseOrder;
            switch (tableName)
            {
                case "Элементы":
                    baseOrder = 1;
                    break;
                case "Узлы":
                    baseOrder = 2;
                    break;
                // SectionColumnName is a constant shared with "Сечения" at order 3. As a case
                // label it must not equal any other label, or the switch will not compile.
                case SectionColumnName:
                case "Сечения":
                    baseOrder = 3;
                    break;
                case "Перемещения":
                    baseOrder = 4;
                    break;
                case "Периоды колебаний":
                    baseOrder = 5;
                    break;
                case "Формы колебаний":
                    baseOrder = 6;
                    break;
                case "Инерционные силы":
                    baseOrder = 7;
                    break;
                case "Распределения весов масс":
                    baseOrder = 8;
                    break;
                case "Арматура":
                    baseOrder = 9;
                    break;
                case "Усилия":
                    baseOrder = 10;
                    break;
                case "Усилия max-min":
                    baseOrder = 11;
                    break;
                case "РСУ":
                    baseOrder = 12;
                    break;
                case "РСУ max-min":
                    baseOrder = 13;
                    break;
                case "РСН":
                    baseOrder = 14;
                    break;
                case "РСН max-min":
                    baseOrder = 15;
                    break;
                // A name missing from this list stops the export instead of producing a file
                // without an order number.
                default:
                    throw new InvalidOperationException(
                        "Не задан порядковый номер для таблицы '" +
                        suffix + "'.");
            }

            return baseOrder.ToString(CultureInfo.InvariantCulture) +
                   elementSuffix;
        }

        /// <summary>
        /// Matches the extension case-insensitively. The out value is set to Csv up front, so it is
        /// assigned even when the method returns false for a missing or unknown extension.
        /// </summary>
        private static bool TryGetExportFileFormat(
            string outputPath,
            out LiraExportFileFormat format)
        {
            format = LiraExportFileFormat.Csv;
            string extension = Path.GetExtension(outputPath);
            if (string.IsNullOrWhiteSpace(extension))
            {
                return false;
            }

            switch (extension.ToLowerInvariant())
            {
                case ".csv":
                    format = LiraExportFileFormat.Csv;
                    return true;
                case ".xlsx":
                    format = LiraExportFileFormat.Xlsx;
                    return true;
                case ".xlsm":
                    format = LiraExportFileFormat.Xlsm;
                    return true;
                case ".xls":
                    format = LiraExportFileFormat.Xls;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Replaces each character that is invalid in file names with '_' and trims the result.
        /// Blank input gives "lira"; input made only of invalid characters becomes underscores, not
        /// the fallback.
        /// </summary>
        private static string SanitizeFileName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "lira";
            }

            string result = value;
            foreach (char invalidChar in Path.GetInvalidFileNameChars())
            {
                result = result.Replace(invalidChar, '_');
            }

            return result.Trim();
        }

        /// <summary>
        /// Applies Excel sheet-name rules: forbidden characters are replaced, end apostrophes are
        /// stripped and whitespace is trimmed. The name is capped at 31 characters, and a blank
        /// result becomes "Sheet1". For example, "'Усилия'" gives "Усилия".
        /// </summary>
        private static string NormalizeSheetName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "Sheet1";
            }

            string result = value;
            char[] forbiddenChars = { '[', ']', ':', '*', '?', '/', '\\' };
            foreach (char forbiddenChar in forbiddenChars)
            {
                result = result.Replace(forbiddenChar, '_');
            }

            result = result.Trim('\'').Trim();
            if (result.Length == 0)
            {
                return "Sheet1";
            }

            return result.Length > 31 ? result.Substring(0, 31) : result;
        }

        /// <summary>
        /// Plain join in which every cell gets the default formatting, with no column-specific
        /// handling.
        /// </summary>
        private static string JoinCsv(IEnumerable<string> cells)
        {
            return string.Join(";", cells.Select(FormatCsvCell));
        }

        /// <summary>
        /// Formats each cell according to the header of its column. Cells beyond the end of the
        /// header get the default formatting.
        /// </summary>
        private static string JoinCsv(
            IReadOnlyList<string> cells,
            IReadOnlyList<string> header)
        {
            var formattedCells = new List<string>(cells.Count);
            for (int index = 0; index < cells.Count; index++)
            {
                // Only the "ЗАГР" column qualifies, and only for values of the form "a - b" with
                // two integers.
                bool protectFromExcelDateConversion =
                    index < header.Count &&
                    IsLoadCaseColumn(header[index]) &&
                    IsCompositeLoadCaseValue(cells[index]);
                // Coordinate columns always use '.' as the decimal separator. Other numbers use
                // the current culture, for example a comma under a Russian culture, which does not
                // clash with the ';' delimiter.
                bool useInvariantDecimalSeparator =
                    index < header.Count &&
                    IsNodeCoordinateColumn(header[index]);
                formattedCells.Add(
                    FormatCsvCell(
                        cells[index],
                        protectFromExcelDateConversion,
                        useInvariantDecimalSeparator));
            }

            return string.Join(";", formattedCells);
        }

        private static string FormatCsvCell(string value)
        {
            return FormatCsvCell(value, false, false);
        }

        /// <summary>
        /// Three steps: a numeric value is re-rendered through decimal in the chosen culture, then
        /// optionally wrapped in a formula, then escaped. For example, "1 - 2" in "ЗАГР" becomes
        /// ="1 - 2", and because it now contains quotes it is written as "=""1 - 2""".
        /// </summary>
        private static string FormatCsvCell(
            string value,
            bool protectFromExcelDateConversion,
            bool useInvariantDecimalSeparator)
        {
            if (TryReadDecimal(value, out decimal number))
            {
                value = number.ToString(
                    useInvariantDecimalSeparator
                        ? CultureInfo.InvariantCulture
                        : CultureInfo.CurrentCulture);
            }

            if (protectFromExcelDateConversion)
            {
                // Excel по умолчанию читает такой шаблон как дату, заменяя
                // разделитель составного номера слэшем. Формула сохраняет
                // исходный текст, не меняя формат всего столбца.
                value = "=\"" + value.Replace("\"", "\"\"") + "\"";
            }

            return EscapeCsv(value);
        }

        /// <summary>
        /// A column is stored as text only if its header is "ЗАГР" and at least one row holds a
        /// composite value at that index. Rows too short to have that cell are skipped.
        /// </summary>
        private static bool ShouldStoreExcelColumnAsText(
            LiraExportTable table,
            int columnIndex)
        {
            if (columnIndex < 0 ||
                columnIndex >= table.Header.Count ||
                !IsLoadCaseColumn(table.Header[columnIndex]))
            {
                return false;
            }

            return table.Rows.Any(
                row => columnIndex < row.Count &&
                       IsCompositeLoadCaseValue(row[columnIndex]));
        }

        private static bool IsLoadCaseColumn(string columnName)
        {
            return string.Equals(columnName, "ЗАГР", StringComparison.Ordinal);
        }

        /// <summary>
        /// Composite means exactly two invariant integers separated by " - " with spaces. "3 - 12"
        /// qualifies; "3-12" and "3 - 1 - 2" do not.
        /// </summary>
        private static bool IsCompositeLoadCaseValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            string[] parts = value.Split(new[] { " - " }, StringSplitOptions.None);
            return parts.Length == 2 &&
                   int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out _) &&
                   int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out _);
        }

        /// <summary>
        /// Wraps a value in quotes and doubles any inner quotes when it contains the ';' delimiter,
        /// a quote or a line break. Null becomes empty.
        /// </summary>
        private static string EscapeCsv(string value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            if (value.IndexOf(';') >= 0 ||
                value.IndexOf('"') >= 0 ||
                value.IndexOf('\r') >= 0 ||
                value.IndexOf('\n') >= 0)
            {
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            }

            return value;
        }

        /// <summary>
        /// Tries invariant culture, then the current culture, then invariant again with commas
        /// turned into dots. For "1,5": the invariant parse fails because Float does not allow
        /// thousands separators. A Russian culture then gives 1.5; under en-US that also fails, and
        /// "1.5" succeeds on the last try.
        /// </summary>
        private static bool TryReadNumber(string value, out double result)
        {
            if (double.TryParse(
                    value,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out result))
            {
                return true;
            }

            if (double.TryParse(
                    value,
                    NumberStyles.Float,
                    CultureInfo.CurrentCulture,
                    out result))
            {
                return true;
            }

            return double.TryParse(
                (value ?? string.Empty).Replace(',', '.'),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out result);
        }

        /// <summary>
        /// Column 0 is never rounded, and neither are identifier columns or cells beyond the
        /// header. Each row is replaced by a new list holding the rounded text.
        /// </summary>
        private static void ApplyRounding(
            IReadOnlyList<LiraExportTable> tables,
            decimal roundingStep)
        {
            foreach (LiraExportTable table in tables)
            {
                for (int rowIndex = 0; rowIndex < table.Rows.Count; rowIndex++)
                {
                    // A copy is made because the stored row is read-only.
                    List<string> row = table.Rows[rowIndex].ToList();
                    int columnCount = Math.Min(row.Count, table.Header.Count);
                    for (int colIndex = 1; colIndex < columnCount; colIndex++)
                    {
                        if (!IsIdentifierColumn(table.Header[colIndex]))
                        {
                            row[colIndex] = RoundNumericCell(row[colIndex], roundingStep);
                        }
                    }

                    table.Rows[rowIndex] = row;
                }
            }
        }

        /// <summary>
        /// Columns holding numbers, indices, names or coordinates that must keep their exact text.
        /// It uses exact names, the "Узел " prefix, suffixes for per-element load case, form and
        /// history columns, and all coordinate columns.
        /// </summary>
        private static bool IsIdentifierColumn(string columnName)
        {
            return string.Equals(columnName, "Элемент", StringComparison.Ordinal) ||
                   string.Equals(columnName, "Тип КЭ", StringComparison.Ordinal) ||
                   string.Equals(columnName, "Количество сечений", StringComparison.Ordinal) ||
                   string.Equals(columnName, "Номер жесткости", StringComparison.Ordinal) ||
                   string.Equals(columnName, "Узлы", StringComparison.Ordinal) ||
                   string.Equals(columnName, "УЗЕЛ", StringComparison.Ordinal) ||
                   string.Equals(columnName, "N п/п", StringComparison.Ordinal) ||
                   columnName.StartsWith("Узел ", StringComparison.Ordinal) ||
                   string.Equals(columnName, "Загружение", StringComparison.Ordinal) ||
                   string.Equals(columnName, "Форма", StringComparison.Ordinal) ||
                   string.Equals(columnName, "Индекс формы", StringComparison.Ordinal) ||
                   string.Equals(columnName, "История", StringComparison.Ordinal) ||
                   string.Equals(columnName, "Расчетное сечение", StringComparison.Ordinal) ||
                   string.Equals(columnName, "Таблица сочетаний", StringComparison.Ordinal) ||
                   string.Equals(columnName, "Сочетание", StringComparison.Ordinal) ||
                   string.Equals(columnName, "Сочетание РСУ", StringComparison.Ordinal) ||
                   string.Equals(columnName, "Номер формулы", StringComparison.Ordinal) ||
                   string.Equals(columnName, "Предельное состояние", StringComparison.Ordinal) ||
                   string.Equals(columnName, "Определяющие загружения", StringComparison.Ordinal) ||
                   string.Equals(columnName, "Критерий", StringComparison.Ordinal) ||
                   string.Equals(columnName, "Столбец", StringComparison.Ordinal) ||
                   string.Equals(columnName, "Внутренняя группа", StringComparison.Ordinal) ||
                   IsNodeCoordinateColumn(columnName) ||
                   columnName.EndsWith(" Загружение", StringComparison.Ordinal) ||
                   columnName.EndsWith(" Форма", StringComparison.Ordinal) ||
                   columnName.EndsWith(" История", StringComparison.Ordinal);
        }

        /// <summary>
        /// Exact X/Y/Z columns in metres plus per-node variants that start with "X узла " and so
        /// on.
        /// </summary>
        private static bool IsNodeCoordinateColumn(string columnName)
        {
            return string.Equals(columnName, "X, м", StringComparison.Ordinal) ||
                   string.Equals(columnName, "Y, м", StringComparison.Ordinal) ||
                   string.Equals(columnName, "Z, м", StringComparison.Ordinal) ||
                   columnName.StartsWith("X узла ", StringComparison.Ordinal) ||
                   columnName.StartsWith("Y узла ", StringComparison.Ordinal) ||
                   columnName.StartsWith("Z узла ", StringComparison.Ordinal);
        }

        /// <summary>
        /// Rounds to the nearest multiple of the step with midpoints away from zero, printed with
        /// as many decimals as the step has. "2.345" with step 0.01 gives 234.5, then 235, then
        /// "2.35"; "1.25" with step 0.5 gives 2.5, then 3, then "1.5". Non-numeric text is returned
        /// unchanged.
        /// </summary>
        private static string RoundNumericCell(string value, decimal roundingStep)
        {
            if (!TryReadDecimal(value, out decimal number))
            {
                return value;
            }

            decimal rounded;
            try
            {
                rounded = Math.Round(
                    number / roundingStep,
                    0,
                    MidpointRounding.AwayFromZero) * roundingStep;
            }
            catch (OverflowException)
            {
                // Очень большие значения вроде 1E+308 могут переполнить decimal
                // при промежуточном делении. Такие значения уже не требуют
                // ручного округления: оставляем исходную научную запись.
                return value;
            }

            // Normalises a zero result, which may carry a sign or scale left over from the
            // arithmetic, to plain 0m before formatting.
            if (rounded == 0m)
            {
                rounded = 0m;
            }

            int decimalPlaces = GetDecimalPlaces(roundingStep);
            string format = decimalPlaces == 0
                ? "0"
                : "0." + new string('0', decimalPlaces);
            // Invariant output always uses '.', and TryReadDecimal accepts that form again when
            // the cell is formatted later.
            return rounded.ToString(format, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Same three-step order as TryReadNumber, but with decimal. Values outside the decimal
        /// range, such as 1E+308, fail here and stay as text.
        /// </summary>
        private static bool TryReadDecimal(string value, out decimal result)
        {
            if (decimal.TryParse(
                    value,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out result))
            {
                return true;
            }

            if (decimal.TryParse(
                    value,
                    NumberStyles.Float,
                    CultureInfo.CurrentCulture,
                    out result))
            {
                return true;
            }

            return decimal.TryParse(
                (value ?? string.Empty).Replace(',', '.'),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out result);
        }

        /// <summary>
        /// Counts the digits after the point in the shortest invariant form, since '#' drops
        /// trailing zeros: 0.050 gives "0.05", so 2, and 5 gives 0.
        /// </summary>
        private static int GetDecimalPlaces(decimal value)
        {
            string text = value.ToString("0.############################", CultureInfo.InvariantCulture);
            int dotIndex = text.IndexOf('.');
            return dotIndex < 0 ? 0 : text.Length - dotIndex - 1;
        }

        /// <summary>
        /// Null and non-COM values are ignored. FinalReleaseComObject drops every reference the
        /// runtime wrapper holds, so the object must not be used afterwards.
        /// </summary>
        private static void ReleaseComObject(object value)
        {
            if (value != null && Marshal.IsComObject(value))
            {
                Marshal.FinalReleaseComObject(value);
            }
        }

        /// <summary>
        /// Wraps any failure in LiraExportStageException tagged with the stage name. An existing
        /// stage exception is rethrown unchanged, so with nested stages the innermost stage name is
        /// kept.
        /// </summary>
        private static T RunStage<T>(string stage, Func<T> action)
        {
            try
            {
                return action();
            }
            catch (LiraExportStageException)
            {
                throw;
            }
            catch (Exception exception)
            {
                throw new LiraExportStageException(stage, exception);
            }
        }

        /// <summary>
        /// Void overload that reuses the generic version by returning a dummy true.
        /// </summary>
        private static void RunStage(string stage, Action action)
        {
            RunStage(stage, () =>
            {
                action();
                return true;
            });
        }
    }
}
