using Autodesk.Revit.DB;
using CreateDirectShapes;
using System.Collections.Generic;
using System.Linq;

namespace RevitDirectShape
{
    /// <summary>
    /// Контуры элементов из таблиц ЛИРА «Элементы» (Элемент; Узлы) и «Узлы» (Узел; X, м; Y, м; Z, м),
    /// прочитанных TabularFileReader (CSV/XLSX) и разобранных LiraExportFolderModelReader из CreateDirectShapes.
    /// </summary>
    public static class CoordsFromCSV
    {
        // № элемента → точки его узлов (м) в порядке обхода из столбца «Узлы»
        public static Dictionary<int, List<XYZ>> BuildPolygonsMeters(string elementsPath, string coordsPath, out List<string> warnings)
        {
            warnings = new List<string>();
            var nodes = new Dictionary<int, LiraExportFolderModelReader.NodeCoordinateMeters>();
            var nodesByElement = new Dictionary<int, IReadOnlyList<int>>();
            var elements = new Dictionary<int, LiraElementData>();
            using (var reader = new TabularFileReader(new[] { elementsPath, coordsPath }))
            {
                // The node table is read first because nodesByElement, filled here, is passed into
                // ReadElementTable.
                LiraExportFolderModelReader.ReadNodeTable(reader.Read(coordsPath), coordsPath, nodes, nodesByElement);
                LiraExportFolderModelReader.ReadElementTable(reader.Read(elementsPath), elementsPath, nodesByElement, elements);
            }

            var result = new Dictionary<int, List<XYZ>>();
            foreach (var element in elements.Values)
            {
                // An element with any missing node is skipped as a whole and reported in warnings.
                // Nothing is thrown.
                var missing = element.NodeNumbers.Where(n => !nodes.ContainsKey(n)).ToList();
                if (missing.Count > 0)
                    warnings.Add($"Элемент {element.Number}: нет координат узлов {string.Join(", ", missing)} — пропущен.");
                else if (element.NodeNumbers.Count < 3)
                    warnings.Add($"Элемент {element.Number}: меньше 3 узлов — пропущен.");
                else
                    result[element.Number] = element.NodeNumbers.Select(n => new XYZ(nodes[n].X, nodes[n].Y, nodes[n].Z)).ToList();
            }
            return result;
        }
    }
}
