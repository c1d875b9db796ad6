/*
 * Tests the command that pairs each DirectShape inside the 3D view's crop with a wall, floor or
 * structural column host. The command writes those pairs to a CSV and selects the shapes that
 * found no host. Each test builds hosts and shapes in a fresh document and calls Run. Run points
 * the application-data folder at a temporary directory, runs the command, and returns the CSV as
 * it stood when the summary was about to open, together with the selection. Cases cover faces
 * touching hosts, choosing among several touching walls, a 5 cm reach for line shapes, lines
 * inside geometry instances, a view with no hosts, and a refused plugin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Intersection;
using QuaviBex.Tests.TestSupport;
using Xunit;

namespace QuaviBex.Tests.Intersection
{
    public class CheckDsOwnershipCommandTests
    {
        [Fact]
        public void Command_WritesDsHostPairs_SelectsShapesWithoutHost()
        {
            var doc = new Document("ds-host-" + Guid.NewGuid().ToString("N"));
            // The wall runs along X from 0 to 20 with faces at y=±0.5, as the 5 cm test below
            // relies on.
            var wall = new Wall(doc, Line.CreateBound(new XYZ(0, 0, 0), new XYZ(20, 0, 0)), 1, 10);
            var floor = new Floor(doc, new List<XYZ> { new XYZ(30, 0, 0), new XYZ(50, 0, 0), new XYZ(50, 20, 0), new XYZ(30, 20, 0) }, 1, null, 10);
            var column = Column(doc, new XYZ(60, 0, 0));
            // onWall lies against the wall face at y=0.5, and onFloor rests on the floor at z=10.
            var onWall = Shape(doc, HostGeometry.Box(new XYZ(5, 0.5, 2), new XYZ(10, 0.6, 6)));
            var onFloor = Shape(doc, HostGeometry.Box(new XYZ(35, 5, 10), new XYZ(40, 10, 10.1)));
            // This line runs along the column's vertical axis, inside its 1×1 box between z=1 and
            // 9.
            var alongColumn = Shape(doc, Line.CreateBound(new XYZ(60, 0, 1), new XYZ(60, 0, 9)));
            // apart touches no host, so it is the only shape selected. outOfView lies at z=50–55,
            // above the crop's top at z=20, so it appears in neither result.
            var apart = Shape(doc, HostGeometry.Box(new XYZ(100, 100, 0), new XYZ(105, 100.1, 5)));
            var outOfView = Shape(doc, HostGeometry.Box(new XYZ(5, 0.5, 50), new XYZ(10, 0.6, 55)));

            var csv = Run(doc, new BoundingBoxXYZ { Min = new XYZ(-10, -10, -10), Max = new XYZ(120, 120, 20) }, out var selected);

            // After the header, rows come in the order the shapes were created.
            Assert.Equal(new[] { "DS_Id;Host_Id", Pair(onWall, wall), Pair(onFloor, floor), Pair(alongColumn, column) }, csv);
            Assert.Equal(new[] { apart.Id }, selected);
        }

        [Fact]
        public void VerticalPlate_GoesToWallFacingIt_OnItsSideOfSlab()
        {
            var doc = new Document("ds-host-" + Guid.NewGuid().ToString("N"));
            var lowerWall = new Wall(doc, Line.CreateBound(new XYZ(0, 0, 0), new XYZ(20, 0, 0)), 1, 10);
            // The upper wall repeats the lower wall's line but starts 10 higher, spanning z=10 to
            // 20. The cross wall runs along Y at x=0.
            var upperWall = new Wall(doc, Line.CreateBound(new XYZ(0, 0, 0), new XYZ(20, 0, 0)), 1, 10, null, 10);
            var crossWall = new Wall(doc, Line.CreateBound(new XYZ(0, 0, 0), new XYZ(0, 20, 0)), 1, 20);
            new Floor(doc, new List<XYZ> { new XYZ(-5, -5, 0), new XYZ(30, -5, 0), new XYZ(30, 30, 0), new XYZ(-5, 30, 0) }, 1, null, 10);
            // Пластина на грани стены над перекрытием касается габаритов обеих стен по линии и поперечной стены.
            var plate = Shape(doc, HostGeometry.Box(new XYZ(0.5, 0.5, 10), new XYZ(5, 0.6, 14)));

            var csv = Run(doc, new BoundingBoxXYZ(), out var selected);

            // The plate lies above the slab, so the upper wall it faces wins. It only meets the
            // lower wall's box along z=10 and the cross wall's box at x=0.5.
            Assert.Equal(new[] { "DS_Id;Host_Id", Pair(plate, upperWall) }, csv);
            Assert.Empty(selected);
        }

        [Fact]
        public void LineShape_GoesToHostWithin5cm_FartherIsLeftWithoutHost()
        {
            var doc = new Document("ds-host-" + Guid.NewGuid().ToString("N"));
            var wall = new Wall(doc, Line.CreateBound(new XYZ(0, 0, 0), new XYZ(20, 0, 0)), 1, 10);
            // Dividing by 0.3048 turns metres into feet. near lies 3 cm (about 0.098 ft) outside
            // the y=0.5 face, and far lies 8 cm outside the y=-0.5 face.
            var near = Shape(doc, Line.CreateBound(new XYZ(2, 0.5 + 0.03 / 0.3048, 5), new XYZ(8, 0.5 + 0.03 / 0.3048, 5)));
            var far = Shape(doc, Line.CreateBound(new XYZ(2, -0.5 - 0.08 / 0.3048, 5), new XYZ(8, -0.5 - 0.08 / 0.3048, 5)));

            var csv = Run(doc, new BoundingBoxXYZ(), out var selected);

            Assert.Equal(new[] { "DS_Id;Host_Id", Pair(near, wall) }, csv);
            // far is beyond the 5 cm reach, so it has no host and ends up selected.
            Assert.Equal(new[] { far.Id }, selected);
        }

        [Fact]
        public void LineShapeFromInstance_PointsStayInModelCoordinates()
        {
            var doc = new Document("ds-host-" + Guid.NewGuid().ToString("N"));
            var wall = new Wall(doc, Line.CreateBound(new XYZ(0, 0, 0), new XYZ(20, 0, 0)), 1, 10);
            new Floor(doc, new List<XYZ> { new XYZ(20, -5, 0), new XYZ(40, -5, 0), new XYZ(40, 5, 0), new XYZ(20, 5, 0) }, 1, null, 10);
            // Линия в толще стены, концом у торца перекрытия: по точкам она целиком в стене.
            var line = Shape(doc, HostGeometry.Instance(new GeometryObject[] { Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0)) },
                Transform.CreateTranslation(new XYZ(10, 0, 9.5))));

            var csv = Run(doc, new BoundingBoxXYZ(), out _);

            Assert.Equal(new[] { "DS_Id;Host_Id", Pair(line, wall) }, csv);
        }

        [Fact]
        public void NoHostsInView_AllShapesLeftWithoutHostAndSelected()
        {
            var doc = new Document("ds-host-" + Guid.NewGuid().ToString("N"));
            var a = Shape(doc, HostGeometry.Box(new XYZ(0, 0, 0), new XYZ(5, 0.1, 5)));
            var b = Shape(doc, Line.CreateBound(new XYZ(10, 0, 0), new XYZ(10, 0, 5)));

            var csv = Run(doc, new BoundingBoxXYZ(), out var selected);

            // With no hosts, the CSV holds only its header and every shape, box or line, is
            // selected in creation order.
            Assert.Equal(new[] { "DS_Id;Host_Id" }, csv);
            Assert.Equal(new[] { a.Id, b.Id }, selected);
        }

        [Fact]
        public void Command_WithoutPluginAccess_IsCancelled()
        {
            var doc = new Document("ds-host-" + Guid.NewGuid().ToString("N"));
            var uidoc = new UIDocument(doc) { ActiveView = new View3D(doc, "3D") };
            // The id is registered but not granted, so access is denied and the command cancels
            // with a message.
            TestPluginContext.Register(typeof(CheckDsOwnershipCommand), "intersection");
            var message = string.Empty;

            var result = new CheckDsOwnershipCommand().Execute(new ExternalCommandData(new UIApplication(null) { ActiveUIDocument = uidoc }), ref message, new ElementSet());

            Assert.Equal(Result.Cancelled, result);
            Assert.NotEmpty(message);
        }

        /// <summary>
        /// Builds a CSV row: the DirectShape id, then the host id, joined by ';'.
        /// </summary>
        private static string Pair(Element ds, Element host) => ds.Id.Value + ";" + host.Id.Value;

        internal static DirectShape Shape(Document doc, params GeometryObject[] geometry)
        {
            var ds = new DirectShape(doc, BuiltInCategory.OST_GenericModel);
            ds.SetGeometry(geometry);
            return ds;
        }

        internal static FamilyInstance Column(Document doc, XYZ point)
        {
            var symbol = new FamilySymbol(doc, new Family(doc, "Колонна", BuiltInCategory.OST_StructuralColumns), "400x400");
            // A 1×1 box, 10 high, centred in plan on the insertion point. A column at (60,0,0)
            // therefore covers x 59.5–60.5 and y -0.5–0.5.
            symbol.SetGeometry(HostGeometry.Box(new XYZ(-0.5, -0.5, 0), new XYZ(0.5, 0.5, 10)));
            return new FamilyInstance(doc, symbol, point, StructuralType.Column);
        }

        /// <summary>
        /// 3D-вид, снимающий копию CSV, когда команда берёт его имя для сводки (CSV и выделение уже готовы):
        /// окно сводки — WPF, здесь оно не открывается, и ветка ошибки команды затем перезаписывает CSV текстом исключения.
        /// </summary>
        private sealed class SummaryView : View3D
        {
            public SummaryView(Document doc, BoundingBoxXYZ crop) : base(doc, "3D", crop) { }

            public string CsvPath;
            public string[] CsvAtSummary;

            public override string Name
            {
                get
                {
                    // The first read after the file exists is kept. Later reads do not replace it,
                    // so the text written by the command's error branch never shows up here.
                    if (CsvAtSummary == null && CsvPath != null && File.Exists(CsvPath))
                        CsvAtSummary = File.ReadAllLines(CsvPath);
                    return base.Name;
                }
            }
        }

        /// <summary>Запускает команду на 3D-виде с подрезкой crop; возвращает строки CSV и выделение.</summary>
        internal static string[] Run(Document doc, BoundingBoxXYZ crop, out ICollection<ElementId> selected)
        {
            var view = new SummaryView(doc, crop);
            using (var t = new Transaction(doc, "crop"))
            {
                t.Start();
                // A crop box limits what the view shows only while active, and changing it needs
                // an open transaction.
                view.CropBoxActive = true;
                t.Commit();
            }
            var uidoc = new UIDocument(doc) { ActiveView = view };
            var appData = RepoPaths.NewTempDir();
            var oldXdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // On Unix, .NET resolves SpecialFolder.ApplicationData through XDG_CONFIG_HOME. The
            // command's CSV therefore lands in the fresh temporary directory, and the previous
            // value is restored in finally.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
            TestPluginContext.Register(typeof(CheckDsOwnershipCommand), "intersection", "intersection");
            TaskDialog.Answers.Clear();
            // Old answers are cleared, then one Yes is queued for the first task dialog the
            // command raises.
            TaskDialog.Answers.Enqueue(TaskDialogResult.Yes);
            try
            {
                // This path is built after XDG_CONFIG_HOME is set, so it resolves inside the
                // temporary directory. The file is named after the document title.
                view.CsvPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuaviBex_Data", "LIRA_PathReinf", doc.Title + ".csv");
                var message = string.Empty;
                var data = new ExternalCommandData(new UIApplication(null) { ActiveUIDocument = uidoc });
                // A FileNotFoundException from the command is swallowed so the CSV and selection
                // already produced can still be checked.
                try { new CheckDsOwnershipCommand().Execute(data, ref message, new ElementSet()); }
                catch (FileNotFoundException) { }
                selected = uidoc.Selection.GetElementIds();
                // This stays null if the command never read the view's name.
                return view.CsvAtSummary;
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldXdg);
                // Removes the temporary tree, CSV included.
                Directory.Delete(appData, true);
            }
        }
    }
}
