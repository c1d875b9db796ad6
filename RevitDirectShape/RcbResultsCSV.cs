/*
 * Loads a reinforcement results table into a map from element number to a pair of value sets: one
 * for the full columns and one for the strength columns. Each row with a positive element number
 * yields one pair. The error cell is parsed first, so columns listed there are not read as values,
 * and codes other than 200 become messages and warnings. A later row with the same element number
 * replaces an earlier one.
 */
using CreateDirectShapes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RevitDirectShape
{
    /// <summary>
    /// «Результаты ЖБ»: таблица ЛИРА «Арматура» пластин (9.2_*_Пластины_Арматура_*: Элемент; Полное AS1 … Прочность ASW2;
    /// Ошибки армирования «столбец=код|…»), прочитанная TabularFileReader из CreateDirectShapes.
    /// </summary>
    public static class RcbResultsCSV
    {
        /// <summary>
        /// Each value stays null when its column is missing, marked as failed, or not a number.
        /// </summary>
        public sealed class RcValues
        {
            public double? AS1 { get; set; }
            public double? AS2 { get; set; }
            public double? AS3 { get; set; }
            public double? AS4 { get; set; }
            public double? ASW1 { get; set; }
            public double? ASW2 { get; set; }
            public string Message { get; set; }
        }

        public sealed class RcPair
        {
            public RcValues Full { get; set; }
            public RcValues Strength { get; set; }
        }

        public static Dictionary<int, RcPair> Load(string path, out List<string> warnings)
        {
            warnings = new List<string>();
            TabularData table;
            using (var reader = new TabularFileReader(new[] { path }))
                table = reader.Read(path);

            int elemCol = LiraExportFolderModelReader.RequireColumn(table, path, "Элемент");
            int errCol = LiraExportFolderModelReader.FindColumn(table, "Ошибки армирования");
            var result = new Dictionary<int, RcPair>();
            foreach (var row in table.Rows)
            {
                // Rows whose element cell does not parse as a positive integer are skipped.
                if (!LiraExportFolderModelReader.TryReadPositiveInt(LiraExportFolderModelReader.GetCell(row, elemCol), out int elemNo)) continue;
                var pair = new RcPair { Full = new RcValues(), Strength = new RcValues() };

                // ошибки: «Полное AS1=404|…»; код 200 — значения нет, прочие — сообщение
                var failed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in LiraExportFolderModelReader.GetCell(row, errCol).Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Splitting at the last '=' keeps the column name whole, and an item with no
                    // '=' or one that starts with '=' is ignored. Example: "Полное AS1=404" gives
                    // the column "Полное AS1" and the code 404.
                    int eq = item.LastIndexOf('=');
                    if (eq <= 0) continue;
                    string column = item.Substring(0, eq).Trim();
                    string code = item.Substring(eq + 1).Trim();
                    // The column is marked as failed for every code, including 200, so its cell is
                    // not read as a value below.
                    failed.Add(column);
                    var target = Target(pair, column);
                    // Code 200 only suppresses the value. Other codes append the raw item to the
                    // target's message, separated by "; ", and add a warning. A failed column that
                    // maps to neither set gets no message.
                    if (target == null || code == "200") continue;
                    target.Message = string.IsNullOrEmpty(target.Message) ? item.Trim() : target.Message + "; " + item.Trim();
                    warnings.Add($"Элемент {elemNo}: {column} — ошибка {code}.");
                }

                for (int col = 0; col < table.Header.Count; col++)
                {
                    string header = (table.Header[col] ?? string.Empty).Trim();
                    var target = Target(pair, header);
                    // A cell is read only when its header maps to a set, it is not the element
                    // column, it is not marked as failed, and it parses as a number.
                    if (col == elemCol || target == null || failed.Contains(header)
                        || !LiraExportFolderModelReader.TryReadDouble(LiraExportFolderModelReader.GetCell(row, col), out double v))
                        continue;
                    // The last word of the header chooses the field, without regard to case. Any
                    // other word, such as AS5, leaves the cell unused.
                    switch (header.Split(' ').Last().ToUpperInvariant())
                    {
                        case "AS1": target.AS1 = v; break;
                        case "AS2": target.AS2 = v; break;
                        case "AS3": target.AS3 = v; break;
                        case "AS4": target.AS4 = v; break;
                        case "ASW1": target.ASW1 = v; break;
                        case "ASW2": target.ASW2 = v; break;
                    }
                }
                result[elemNo] = pair;
            }
            return result;
        }

        private static RcValues Target(RcPair pair, string column)
        {
            // Only headers of exactly two words, whose first word is the full word or the strength
            // word, map to a set; any other header returns null.
            var parts = column.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2) return null;
            if (string.Equals(parts[0], "Полное", StringComparison.OrdinalIgnoreCase)) return pair.Full;
            if (string.Equals(parts[0], "Прочность", StringComparison.OrdinalIgnoreCase)) return pair.Strength;
            return null;
        }
    }
}
