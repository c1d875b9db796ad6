/*
 * Turns CSV or Excel files into a header row plus data rows of strings. TabularFileReader sends
 * every non-CSV path to one shared ExcelComTableReader and every CSV path to
 * DelimitedTextTableReader. DelimitedTextTableReader decodes the file, guesses the delimiter from
 * the first non-blank line, and splits the text into quoted cells. Blank rows are then dropped,
 * and the first remaining row becomes the header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CreateDirectShapes
{
    internal sealed class TabularData
    {
        public TabularData(
            IReadOnlyList<string> header,
            IReadOnlyList<IReadOnlyList<string>> rows)
        {
            Header = header;
            Rows = rows;
        }

        public IReadOnlyList<string> Header { get; }

        public IReadOnlyList<IReadOnlyList<string>> Rows { get; }
    }

    /// <summary>
    /// The Excel reader is created only when the constructor's paths include a non-CSV file. Read
    /// should therefore be called only with those paths, and Dispose should be called to release
    /// the Excel reader.
    /// </summary>
    internal sealed class TabularFileReader : IDisposable
    {
        private readonly ExcelComTableReader _excelReader;

        public TabularFileReader(IEnumerable<string> paths)
        {
            if (paths.Any(IsExcelFile))
            {
                _excelReader = new ExcelComTableReader();
            }
        }

        public TabularData Read(string path)
        {
            return IsExcelFile(path)
                ? _excelReader.Read(path)
                : DelimitedTextTableReader.Read(path);
        }

        public void Dispose()
        {
            _excelReader?.Dispose();
        }

        /// <summary>
        /// Every extension other than .csv, not only .xls, .xlsx and .xlsm, is routed to the Excel
        /// reader.
        /// </summary>
        private static bool IsExcelFile(string path)
        {
            return !string.Equals(
                Path.GetExtension(path),
                ".csv",
                StringComparison.OrdinalIgnoreCase);
        }
    }

    internal static class DelimitedTextTableReader
    {
        public static TabularData Read(string path)
        {
            string text = ReadText(path);
            char delimiter = DetectDelimiter(text);
            // Rows whose cells are all empty or whitespace are dropped before the header is taken,
            // so leading blank lines do not become the header.
            var rows = Parse(text, delimiter)
                .Where(row => row.Any(cell => !string.IsNullOrWhiteSpace(cell)))
                .ToList();
            if (rows.Count == 0)
            {
                throw new InvalidOperationException(
                    Path.GetFileName(path) + ": файл пуст.");
            }

            return new TabularData(rows[0], rows.Skip(1).ToList());
        }

        /// <summary>
        /// Strict UTF-8 throws on the first invalid byte sequence, and the whole file is then
        /// decoded again with Windows code page 1251 (Cyrillic).
        /// </summary>
        private static string ReadText(string path)
        {
            try
            {
                return ReadText(path, new UTF8Encoding(true, true));
            }
            catch (DecoderFallbackException)
            {
                return ReadText(path, CodePagesEncodingProvider.Instance.GetEncoding(1251));
            }
        }

        private static string ReadText(string path, Encoding encoding)
        {
            // Sharing read, write and delete lets the file be read while another program still has
            // it open.
            using (var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream, encoding, true))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Only the first non-blank line is inspected. Any semicolon there selects ';', otherwise
        /// any tab selects '\t', and otherwise ',' is used. Quoting is ignored here, so a semicolon
        /// inside a quoted header cell still selects ';'.
        /// </summary>
        private static char DetectDelimiter(string content)
        {
            string firstLine =
                (content ?? string.Empty)
                    .Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None)
                    .FirstOrDefault(line => !string.IsNullOrWhiteSpace(line))
                ?? string.Empty;

            if (firstLine.Count(character => character == ';') >= 1)
            {
                return ';';
            }

            if (firstLine.Count(character => character == '\t') >= 1)
            {
                return '\t';
            }

            return ',';
        }

        /// <summary>
        /// Double quotes toggle quoted mode anywhere in a cell and are not kept. Inside quotes, ""
        /// gives one literal quote, and delimiters and line breaks stay part of the cell. A CR LF
        /// pair ends one row, not two.
        /// </summary>
        private static List<IReadOnlyList<string>> Parse(
            string content,
            char delimiter)
        {
            var rows = new List<IReadOnlyList<string>>();
            var row = new List<string>();
            var cell = new StringBuilder();
            bool inQuotes = false;

            for (int i = 0; i < content.Length; i++)
            {
                char character = content[i];
                if (character == '"')
                {
                    if (inQuotes && i + 1 < content.Length && content[i + 1] == '"')
                    {
                        cell.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = !inQuotes;
                    }
                    continue;
                }

                if (!inQuotes && character == delimiter)
                {
                    row.Add(cell.ToString());
                    cell.Clear();
                    continue;
                }

                if (!inQuotes && (character == '\r' || character == '\n'))
                {
                    if (character == '\r' && i + 1 < content.Length && content[i + 1] == '\n')
                    {
                        i++;
                    }
                    row.Add(cell.ToString());
                    cell.Clear();
                    rows.Add(row);
                    row = new List<string>();
                    continue;
                }

                cell.Append(character);
            }

            // Text after the last line break becomes a final row, but a trailing line break adds
            // no empty row.
            if (cell.Length > 0 || row.Count > 0)
            {
                row.Add(cell.ToString());
                rows.Add(row);
            }
            return rows;
        }
    }
}
