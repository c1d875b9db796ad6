using Autodesk.Revit.DB;
using CreateDirectShapes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace RevitDirectShape
{
    /// <summary>
    /// Контуры элементов из таблиц ЛИРА: «Элементы» (Элемент; Узлы) и «Узлы» (Узел; X, м; Y, м; Z, м),
    /// прочитанных TabularFileReader (CSV/XLSX) из CreateDirectShapes.
    /// </summary>
    public static class CoordsFromCSV
    {
        // № элемента → точки его узлов (м) в порядке обхода из столбца «Узлы»
        public static Dictionary<int, List<XYZ>> BuildPolygonsMeters(string elementsPath, string coordsPath, out List<string> warnings)
        {
            warnings = new List<string>();
            TabularData elements, coords;
            using (var reader = new TabularFileReader(new[] { elementsPath, coordsPath }))
            {
                elements = reader.Read(elementsPath);
                coords = reader.Read(coordsPath);
            }

            int nodeCol = RequireColumn(coords, coordsPath, "Узел");
            int xCol = RequireColumn(coords, coordsPath, "X, м", "X");
            int yCol = RequireColumn(coords, coordsPath, "Y, м", "Y");
            int zCol = RequireColumn(coords, coordsPath, "Z, м", "Z");
            var nodes = new Dictionary<int, XYZ>();
            foreach (var row in coords.Rows)
            {
                if (!TryReadInt(Cell(row, nodeCol), out int node)) continue;
                if (TryReadDouble(Cell(row, xCol), out double x) && TryReadDouble(Cell(row, yCol), out double y) && TryReadDouble(Cell(row, zCol), out double z))
                    nodes[node] = new XYZ(x, y, z);
                else
                    warnings.Add($"Узел {node}: не удалось прочитать координаты.");
            }

            int elemCol = RequireColumn(elements, elementsPath, "Элемент");
            int nodesCol = RequireColumn(elements, elementsPath, "Узлы");
            var result = new Dictionary<int, List<XYZ>>();
            foreach (var row in elements.Rows)
            {
                if (!TryReadInt(Cell(row, elemCol), out int num)) continue;
                var numbers = LiraExportFolderModelReader.ReadNumberList(Cell(row, nodesCol));
                var missing = numbers.Where(n => !nodes.ContainsKey(n)).ToList();
                if (missing.Count > 0)
                    warnings.Add($"Элемент {num}: нет координат узлов {string.Join(", ", missing)} — пропущен.");
                else if (numbers.Count < 3)
                    warnings.Add($"Элемент {num}: меньше 3 узлов — пропущен.");
                else
                    result[num] = numbers.Select(n => nodes[n]).ToList();
            }
            return result;
        }

        internal static int RequireColumn(TabularData table, string path, params string[] names)
        {
            int col = FindColumn(table, names);
            if (col < 0)
                throw new InvalidOperationException(Path.GetFileName(path) + ": отсутствует столбец «" + names[0] + "».");
            return col;
        }

        internal static int FindColumn(TabularData table, params string[] names)
        {
            for (int i = 0; i < table.Header.Count; i++)
            {
                string h = (table.Header[i] ?? string.Empty).Trim().TrimStart('\uFEFF').Replace('ё', 'е');
                if (names.Any(n => string.Equals(h, n, StringComparison.OrdinalIgnoreCase))) return i;
            }
            return -1;
        }

        internal static string Cell(IReadOnlyList<string> row, int col)
            => col >= 0 && col < row.Count ? row[col] ?? string.Empty : string.Empty;

        internal static bool TryReadInt(string s, out int value)
        {
            value = 0;
            if (!TryReadDouble(s, out double d) || d < 1 || d > int.MaxValue || d != Math.Round(d)) return false;
            value = (int)d;
            return true;
        }

        internal static bool TryReadDouble(string s, out double value)
            => double.TryParse((s ?? string.Empty).Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}
