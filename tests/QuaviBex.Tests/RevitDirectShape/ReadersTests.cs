/*
 * Checks the two CSV readers on small semicolon-separated files. CoordsFromCSV joins an element
 * table with a node table into polygons in node order. RcbResultsCSV reads reinforcement areas
 * into full and strength groups, with error text per group. Each test gets a fresh temporary
 * directory, and Dispose removes it.
 */
using System;
using System.IO;
using System.Linq;
using QuaviBex.Tests.TestSupport;
using RevitDirectShape;
using Xunit;

namespace QuaviBex.Tests.RevitDirectShape
{
    public class ReadersTests : IDisposable
    {
        private readonly string _dir = RepoPaths.NewTempDir();

        public void Dispose() => Directory.Delete(_dir, true);

        private string Write(string name, params string[] lines)
        {
            string path = Path.Combine(_dir, name);
            File.WriteAllLines(path, lines);
            return path;
        }

        [Fact]
        public void BuildPolygonsMeters_TakesNodesInOrder_AndSkipsElementWithMissingNode()
        {
            // Element 2 lists node 0, an empty slot; element 3 refers to node 9, which the node
            // table lacks.
            string elements = Write("1_Пластины_Элементы_1.csv",
                "Элемент;Тип КЭ;Узлы", "1;44;1, 2, 3, 4", "2;42;2, 5, 3, 0", "3;44;1, 2, 9, 4");
            // Node 3 uses a decimal comma and node 4 a decimal point; both must read as 4.5.
            string coords = Write("2_Пластины_Узлы_1.csv",
                "Узел;X, м;Y, м;Z, м", "1;0;0;3", "2;6;0;3", "3;6;4,5;3", "4;0;4.5;3", "5;9;2;3");

            var shapes = CoordsFromCSV.BuildPolygonsMeters(elements, coords, out var warnings);

            // Element 3 is left out entirely, not built with a gap.
            Assert.Equal(new[] { 1, 2 }, shapes.Keys.OrderBy(k => k));
            Assert.Equal(new[] { 0.0, 6, 6, 0 }, shapes[1].Select(p => p.X));
            Assert.Equal(new[] { 0.0, 0, 4.5, 4.5 }, shapes[1].Select(p => p.Y));
            Assert.All(shapes[1], p => Assert.Equal(3.0, p.Z));
            Assert.Equal(new[] { 6.0, 9, 6 }, shapes[2].Select(p => p.X)); // пустой слот узла 0 не считается узлом
            Assert.Contains(warnings, w => w.Contains("Элемент 3") && w.Contains("9"));
        }

        [Fact]
        public void Load_ReadsFullAndStrength_AndTurnsErrorsIntoMessage()
        {
            // Row 2 has a blank full AS1 and an error cell naming one full and one strength value,
            // joined by '|'.
            string path = Write("9.2_Пластины_Арматура_1.csv",
                "Элемент;Полное AS1;Полное AS2;Полное ASW1;Прочность AS1;Прочность ASW2;Ошибки армирования",
                "1;1.5;2,25;0;1.2;0.3;",
                "2;;3;1;2;4;Полное AS1=404|Прочность ASW2=200");

            var map = RcbResultsCSV.Load(path, out var warnings);

            Assert.Equal(1.5, map[1].Full.AS1);
            Assert.Equal(2.25, map[1].Full.AS2);
            Assert.Equal(1.2, map[1].Strength.AS1);
            Assert.Equal(0.3, map[1].Strength.ASW2);
            Assert.Null(map[1].Full.AS3);
            Assert.Null(map[1].Full.Message);
            Assert.Null(map[2].Full.AS1);
            Assert.Equal(3.0, map[2].Full.AS2);
            // The strength ASW2 cell holds 4 but reads as null, while the strength message stays
            // null.
            Assert.Null(map[2].Strength.ASW2);
            Assert.Contains("AS1=404", map[2].Full.Message);
            Assert.Null(map[2].Strength.Message);
            Assert.Single(warnings);
        }
    }
}
