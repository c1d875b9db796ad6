/*
 * Tests the LIRA import window's jobs end to end against an in-memory Revit document. Each test
 * writes the sample export folder from LiraTestFolder and imports it into DirectShapes through the
 * Import helper inside a transaction. It then checks geometry, result storage, alignment or
 * deletion. Results are added by dropping CSV files with LIRA-style names into the same folder
 * before WriteResults, so Import must run first for the writer to find shapes. Shapes are found
 * again by the element number at the end of their ApplicationDataId, and point lists are compared
 * with a tolerance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using CreateDirectShapes;
using Xunit;

namespace QuaviBex.Tests.CreateDirectShapes
{
    /// <summary>Кнопки окна импорта: то, что команда ImportLiraModelCommand вызывает после закрытия окна.</summary>
    public class JobsTests
    {
        /// <summary>
        /// Feet per metre (about 3.2808). The export gives nodes in metres and Revit works in feet,
        /// so 3 * Ft is a 3 m height and 6 * Ft the 6 m bar length.
        /// </summary>
        private const double Ft = 1 / 0.3048;

        /// <summary>
        /// Heights 0..3 m keep bar 1 (z = 0) and plate 2 (z up to 3 m) but drop bar 3, which rises
        /// from 3 m to 9 m. Of 3 elements, one bar and one plate are built, one is height-filtered,
        /// none is skipped, and no shape ends in :3.
        /// </summary>
        [Fact]
        public void Build_CreatesBarAndPlateShapesWithinHeightRange()
        {
            var folder = LiraTestFolder.CreateModel();
            var doc = new Document();

            var report = Import(doc, folder, 0, 3 * Ft, null);

            Assert.Equal((5, 3, 1, 1, 1, 0), (report.NodeCount, report.ElementCount, report.BarsCreated, report.PlatesCreated, report.HeightFilteredElements, report.SkippedElements));
            var bar = Shape(doc, 1);
            var plate = Shape(doc, 2);
            Assert.Null(Shape(doc, 3));
            Assert.Equal("CreateDirectShapes.LiraModelImport", bar.ApplicationId);
            Assert.EndsWith(":bar:1", bar.ApplicationDataId);
            Assert.EndsWith(":plate:2", plate.ApplicationDataId);
            Assert.Equal(BuiltInCategory.OST_Entourage, plate.Category.BuiltInCategory);
            // Without a binding the transform is the identity, so bar 1 runs from node 1 at the
            // origin to node 2 at 6 m on X, in feet.
            Assert.Equal(new[] { XYZ.Zero, new XYZ(6 * Ft, 0, 0) }, Points(bar), new XyzComparer());
            // Points are made distinct first, so however the mesh repeats vertices the plate must
            // have exactly the four corners of nodes 1-2-3-4.
            Assert.Equal(4, Points(plate).Distinct(new XyzComparer()).Count());
            Assert.Equal(report.CreatedElementIds.OrderBy(id => id.Value), new[] { bar.Id, plate.Id }.OrderBy(id => id.Value));
        }

        /// <summary>
        /// Nodes 1 and 2 lie 6 m apart along X and their targets lie 6 m apart along Y. The
        /// transform is therefore a quarter turn about Z plus a shift to (10, 20, 0), and node 3 at
        /// (6, 0, 3) m lands at (10, 20 + 6 m, 3 m). The range -100..100 ft keeps every element.
        /// </summary>
        [Fact]
        public void Build_PlacesNodesThroughBindingTransform()
        {
            var folder = LiraTestFolder.CreateModel();
            var doc = new Document();
            var first = new XYZ(10, 20, 0);
            var second = new XYZ(10, 20 + 6 * Ft, 0);

            Import(doc, folder, -100, 100, (first, second));

            Assert.Equal(new[] { first, second }, Points(Shape(doc, 1)), new XyzComparer());
            Assert.Contains(new XYZ(10, 20 + 6 * Ft, 3 * Ft), Points(Shape(doc, 2)), new XyzComparer());
        }

        /// <summary>
        /// The header words become keys such as Section.1.Total.AS1 and Total.AS1, and the comma
        /// decimal 1,25 still reads as 1.25.
        /// </summary>
        [Fact]
        public void WriteResults_StoresEntitiesAndCsvForShapesInView()
        {
            var folder = LiraTestFolder.CreateModel();
            var doc = new Document();
            Import(doc, folder, 0, 3 * Ft, null);
            WriteResult(folder, "9.1_model_Стержни_Арматура_1.csv", "Элемент;Сечение 1 Полное AS1;Сечение 1 Прочность AS1;Ошибки армирования\n1;1,25;1.1;\n");
            WriteResult(folder, "9.2_model_Пластины_Арматура_1.csv", "Элемент;Полное AS1;Прочность AS2\n2;3.5;2\n");
            // The second force row of bar 1 reports My=5 in its error column, so its My is left
            // out and a warning is raised, while its N is kept.
            WriteResult(folder, "10.1_model_Стержни_Усилия_1.csv", "Элемент;Загружение;Расчетное сечение;N;My;Ошибки усилий\n1;1;1;-12.5;3.25;\n1;2;1;-10;1;My=5\n");

            var report = WriteResults(doc, folder);

            // One reinforcement entity each for bar and plate, but a force entity for the bar
            // only, since the forces file has no row for element 2.
            Assert.Equal((2, 2, 1), (report.DirectShapesFound, report.ReinforcementEntitiesWritten, report.ForceEntitiesWritten));
            var bar = Shape(doc, 1);
            Assert.Equal(1.25, Entity(bar, "337E9871-84CD-4FD3-90BF-E7A4DAA2534C").Get<IDictionary<string, double>>("Values", UnitTypeId.General)["Section.1.Total.AS1"]);
            Assert.Equal(3.5, Entity(Shape(doc, 2), "337E9871-84CD-4FD3-90BF-E7A4DAA2534C").Get<IDictionary<string, double>>("Values", UnitTypeId.General)["Total.AS1"]);
            var forces = Entity(bar, "D947D8CB-F5E4-4231-9DBC-AC49C0C1A693");
            var numbers = forces.Get<IDictionary<string, double>>("NumericValues", UnitTypeId.General);
            // With two force rows for one element, values are keyed by a four-digit row number.
            Assert.Equal((-12.5, -10.0), (numbers["Row.0001.N"], numbers["Row.0002.N"]));
            Assert.False(numbers.ContainsKey("Row.0002.My"));
            Assert.Equal(new[] { "1", "2" }, forces.Get<IList<string>>("LoadCases"));
            Assert.Contains(report.Warnings, w => w.Contains("My returned error 5"));
            // The CSV name is the folder name, _visible-results_ and the view name, which is 3D
            // from the WriteResults helper.
            var csv = Assert.Single(Directory.GetFiles(folder, new DirectoryInfo(folder).Name + "_visible-results_3D_*.csv"));
            Assert.Equal(csv, report.CsvPath);
            Assert.Equal(3, File.ReadAllLines(csv).Length);
        }

        /// <summary>
        /// Both files share the bar forces prefix. _2 is set one hour older, so the newer _1 is
        /// read even though its suffix is smaller.
        /// </summary>
        [Fact]
        public void WriteResults_TakesNewestFileOfAPrefix()
        {
            var folder = LiraTestFolder.CreateModel();
            var doc = new Document();
            Import(doc, folder, 0, 3 * Ft, null);
            WriteResult(folder, "10.1_model_Стержни_Усилия_2.csv", "Элемент;Загружение;N\n1;1;-1\n");
            WriteResult(folder, "10.1_model_Стержни_Усилия_1.csv", "Элемент;Загружение;N\n1;1;-2\n");
            File.SetLastWriteTimeUtc(Path.Combine(folder, "10.1_model_Стержни_Усилия_2.csv"), DateTime.UtcNow.AddHours(-1));

            var report = WriteResults(doc, folder);

            // A single force row gives the plain key N, without the Row.0001 prefix of the two-row
            // case.
            Assert.Equal(-2, Entity(Shape(doc, 1), "D947D8CB-F5E4-4231-9DBC-AC49C0C1A693").Get<IDictionary<string, double>>("NumericValues", UnitTypeId.General)["N"]);
            Assert.EndsWith("10.1_model_Стержни_Усилия_1.csv", Assert.Single(report.SourceFiles));
        }

        /// <summary>
        /// The folder holds only node and element files, so both imported shapes stay without
        /// values and the warning names the bar reinforcement file pattern.
        /// </summary>
        [Fact]
        public void WriteResults_FolderWithoutResultFiles_WritesNothingAndWarns()
        {
            var folder = LiraTestFolder.CreateModel();
            var doc = new Document();
            Import(doc, folder, 0, 3 * Ft, null);

            var report = WriteResults(doc, folder);

            Assert.False(LiraResultFolderReader.ContainsResultFiles(folder));
            Assert.Equal(0, report.ExtensibleStorageEntitiesWritten);
            Assert.Equal(2, report.ElementsWithoutValues);
            Assert.Contains(report.Warnings, w => w.Contains("9.1_*_Стержни_Арматура_*"));
        }

        [Fact]
        public void Build_FolderWithMalformedElementRow_IsRejected()
        {
            var folder = LiraTestFolder.CreateModel();
            // Adds bar element 4 listing only node 5; Read must throw an error naming that element
            // before anything is imported.
            File.AppendAllText(Path.Combine(folder, "1.1_model_Стержни_Элементы_20240101_120000.csv"), "4;10;5\n");

            var error = Assert.Throws<InvalidOperationException>(() => LiraExportFolderModelReader.Read(folder));

            Assert.Contains("элемент 4", error.Message);
        }

        [Fact]
        public void Align_MovesOtherShapesAsTheControlWasMoved()
        {
            var folder = LiraTestFolder.CreateModel();
            var doc = new Document();
            Import(doc, folder, -100, 100, null);
            var uiDocument = new UIDocument(doc);
            var bar = Shape(doc, 1);
            var plateBefore = Points(Shape(doc, 2));
            var barBefore = Points(Shape(doc, 3));
            // Selecting bar 1 makes it the single control element counted by BeginAlignment.
            uiDocument.Selection.SetElementIds(new[] { bar.Id });

            Assert.Equal(1, new LiraSchemeAligner(uiDocument).BeginAlignment().ControlElementCount);
            // Multiply applies the right-hand transform first: the quarter turn about Z through
            // the origin, then the (5, 1, 0) shift, the same order as the two edits below.
            var userMove = Transform.CreateTranslation(new XYZ(5, 1, 0)).Multiply(Transform.CreateRotation(XYZ.BasisZ, Math.PI / 2));
            using (var t = new Transaction(doc, "user"))
            {
                t.Start();
                ElementTransformUtils.RotateElement(doc, bar.Id, Line.CreateBound(XYZ.Zero, XYZ.BasisZ), Math.PI / 2);
                ElementTransformUtils.MoveElement(doc, bar.Id, new XYZ(5, 1, 0));
                t.Commit();
            }
            // The handler runs through ExternalEvent with RunningApplication set to a
            // UIApplication on this document. This static value is cleared in finally so later
            // tests do not see it.
            ExternalEvent.RunningApplication = new UIApplication(new Autodesk.Revit.ApplicationServices.Application()) { ActiveUIDocument = uiDocument };
            try
            {
                ExternalEvent.Create(new FinishAlignmentExternalEventHandler()).Raise();
            }
            finally
            {
                ExternalEvent.RunningApplication = null;
            }

            // Plate 2 and bar 3 were never edited, yet they must follow the control bar's turn and
            // shift, and no alignment may stay pending.
            Assert.Equal(plateBefore.Select(userMove.OfPoint), Points(Shape(doc, 2)), new XyzComparer());
            Assert.Equal(barBefore.Select(userMove.OfPoint), Points(Shape(doc, 3)), new XyzComparer());
            Assert.False(LiraSchemeAligner.HasPendingAlignment);
        }

        [Fact]
        public void Delete_RemovesImportedShapesThenLiraParametersAndStorage()
        {
            var folder = LiraTestFolder.CreateModel();
            var doc = new Document();
            Import(doc, folder, 0, 3 * Ft, null);
            WriteResult(folder, "3.1_model_Стержни_Сечение_1.csv", "Элемент;Сечение\n1;40х40\n");
            WriteResults(doc, folder);
            // A DirectShape made outside the importer, which the deletion must leave in place.
            var other = DirectShapeFromHost(doc);

            var deleted = InvokeCommand<int>("DeleteCreatedDirectShapes", doc);
            // Only bar 1 and plate 2 were imported, since bar 3 is above 3 m.
            Assert.Equal(2, deleted);
            Assert.Equal(new[] { other.Id }, new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).ToElementIds());

            // Importing and writing again recreates the LIRA parameters and storage that
            // DeleteLiraParameters then removes.
            Import(doc, folder, 0, 3 * Ft, null);
            WriteResults(doc, folder);
            var report = InvokeCommand<LiraSharedParameterDeleteReport>("DeleteLiraParameters", doc);

            Assert.Equal((1, 1, 1, 1), (report.ProjectBindingsRemoved, report.ParameterElementsDeleted, report.SharedParameterDefinitionsRemoved, report.ExtensibleStorageEntitiesDeleted));
            Assert.Null(Shape(doc, 1)?.LookupParameter("Lira.Элемент"));
            Assert.True(report.SharedParameterFileDeleted);
            Assert.False(File.Exists(report.SharedParameterFilePath));
        }

        /// <summary>
        /// The transform carries nodes 1 and 2 to the two given points, or is the identity when no
        /// binding is given. The import runs inside a transaction committed before the report is
        /// returned.
        /// </summary>
        private static LiraImportReport Import(Document doc, string folder, double bottomFeet, double topFeet, (XYZ First, XYZ Second)? binding)
        {
            var model = LiraExportFolderModelReader.Read(folder);
            var transform = binding == null
                ? LiraImportTransform.Identity
                : new LiraNodeBinding(folder, 1, 2, binding.Value.First, binding.Value.Second).CreateTransform(model);
            using (var t = new Transaction(doc, "Import LIRA model"))
            {
                t.Start();
                var report = new LiraDirectShapeImporter(doc).Import(model, bottomFeet, topFeet, transform);
                t.Commit();
                return report;
            }
        }

        private static LiraResultsWriteReport WriteResults(Document doc, string folder)
        {
            // A 3D view is created only when the document has none active, so later calls reuse
            // it.
            var view = doc.ActiveView ??= new View(doc, ViewType.ThreeD, "3D");
            return new LiraResultWriter(doc, view).WriteFromFolder(folder, true, true, true, true, false, false, false, false, false, null);
        }

        /// <summary>
        /// Calls a non-public static method of ImportLiraModelCommand with the document as its only
        /// argument. A wrong name makes GetMethod return null and Invoke throw
        /// NullReferenceException.
        /// </summary>
        private static T InvokeCommand<T>(string method, Document doc) =>
            (T)typeof(ImportLiraModelCommand).GetMethod(method, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, new object[] { doc });

        private static DirectShape DirectShapeFromHost(Document doc) => new DirectShape(doc, BuiltInCategory.OST_GenericModel);

        private static void WriteResult(string folder, string name, string text) => File.WriteAllText(Path.Combine(folder, name), text);

        /// <summary>
        /// Matches an ApplicationDataId ending in a colon and the number, as in ...:bar:1. Gives
        /// null when none matches and throws when two do.
        /// </summary>
        private static DirectShape Shape(Document doc, int number) =>
            new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).Cast<DirectShape>()
                .SingleOrDefault(s => s.ApplicationDataId.EndsWith(":" + number, StringComparison.Ordinal));

        private static Entity Entity(Element element, string schemaGuid) => element.GetEntity(Schema.Lookup(new Guid(schemaGuid)));

        /// <summary>
        /// Bars give the two end points of their curves, plates the vertices of their meshes; other
        /// geometry adds nothing.
        /// </summary>
        private static List<XYZ> Points(Element element)
        {
            var points = new List<XYZ>();
            foreach (var g in element.get_Geometry(new Options()))
            {
                if (g is Curve c) points.AddRange(new[] { c.GetEndPoint(0), c.GetEndPoint(1) });
                if (g is Mesh m) points.AddRange(m.Vertices);
            }
            return points;
        }

        private sealed class XyzComparer : IEqualityComparer<XYZ>
        {
            public bool Equals(XYZ a, XYZ b) => a.IsAlmostEqualTo(b, 1e-6);
            /// <summary>
            /// Every point hashes to 0, so Distinct and similar calls compare each pair with Equals
            /// and keep the 1e-6 tolerance, which hashing coordinates would break for nearly equal
            /// points.
            /// </summary>
            public int GetHashCode(XYZ p) => 0;
        }
    }
}
