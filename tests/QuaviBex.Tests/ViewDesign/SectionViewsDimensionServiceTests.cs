/*
 * Builds a small model (wall, floor, beam) with one section view and drives the section-view
 * dimensioning code on it. CollectLines.Collect gathers edge lines, then VisibleLineFilter and
 * CollectLines.FilterDuplicateLines thin them. SectionViewsDimensionService.Run turns the result
 * into group dimensions, chain dimensions, spot elevations, rebar tags and break lines, and
 * reports a count for each. Further tests cover minimum length, detail level, crop, duplicate
 * removal, merging of near lines, and the plugin's startup and access check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using QuaviBex.Dimensions;
using QuaviBex.Geometry;
using QuaviBex.Tests.TestSupport;
using Xunit;

namespace QuaviBex.Tests.ViewDesign
{
    public class SectionViewsDimensionServiceTests
    {
        /// <summary>
        /// Feet per millimetre: model coordinates are in feet, so 30 mm becomes 30 / 304.8 ≈ 0.098
        /// ft.
        /// </summary>
        private const double Mm = 1.0 / 304.8;

        /// <summary>
        /// Разрез вдоль X (зритель со стороны −X, плоскость разреза x = 3): стена y = ±0.4 высотой 10,
        /// перекрытие справа от неё (y 0.4…10, z 9.4…10), балка слева (y −2.4…−0.4, z 8.8…10); все — x 0…6.
        /// </summary>
        private sealed class Scene
        {
            /// <summary>
            /// A GUID in the name keeps each scene's document name distinct.
            /// </summary>
            public Document Doc = new Document("view-design-" + Guid.NewGuid().ToString("N"));
            public Wall Wall;
            public Floor Floor;
            public Element Beam;
            public ViewSection View;

            public Scene()
            {
                Wall = new Wall(Doc, Line.CreateBound(new XYZ(0, 0, 0), new XYZ(6, 0, 0)), 0.8, 10);
                Floor = new Floor(Doc, new List<XYZ> { new XYZ(0, 0.4, 0), new XYZ(6, 0.4, 0), new XYZ(6, 10, 0), new XYZ(0, 10, 0) }, 0.6, null, 10);
                Beam = new Element(Doc, BuiltInCategory.OST_StructuralFraming, "Балка");
                Beam.SetGeometry(HostGeometry.Box(new XYZ(0, -2.4, 8.8), new XYZ(6, -0.4, 10)));
                // Right-handed frame: BasisX = −Y and BasisY = Z give BasisZ = −X, the direction
                // toward the viewer, with the origin on the cut plane x = 3.
                var frame = Transform.Identity;
                frame.Origin = new XYZ(3, 0, 0);
                frame.BasisX = new XYZ(0, -1, 0);
                frame.BasisY = XYZ.BasisZ;
                frame.BasisZ = new XYZ(-1, 0, 0);
                // Crop box in view coordinates: local x −11…3 maps to world y −3…11, local y −1…11
                // to z −1…11, and local z −8…8 to world x −5…11.
                View = new ViewSection(Doc, "Разрез 1", new BoundingBoxXYZ { Transform = frame, Min = new XYZ(-11, -1, -8), Max = new XYZ(3, 11, 8) });
            }

            /// <summary>
            /// When no kinds are passed, all three element kinds are dimensioned; each call builds
            /// a new service and a new DimensionType.
            /// </summary>
            public SectionViewsDimensionService Service(params LineSourceKind[] kinds) =>
                new SectionViewsDimensionService(Doc)
                {
                    Views = new List<View> { View },
                    Categories = new HashSet<LineSourceKind>(kinds.Length > 0 ? kinds : new[] { LineSourceKind.Wall, LineSourceKind.Slab, LineSourceKind.Beam }),
                    MinLengthMm = 30,
                    DimensionType = new DimensionType(Doc, "Линейный 2.5")
                };

            /// <summary>
            /// Same order as a run: collect with the length limit converted to feet, drop hidden
            /// edges, then drop duplicates of the same element.
            /// </summary>
            public IList<LineItem> Lines(double minLengthMm = 30)
            {
                var items = CollectLines.Collect(Doc, View, minLengthMm * Mm);
                items = VisibleLineFilter.FilterByVisibleLines(Doc, View, items, null);
                return CollectLines.FilterDuplicateLines(items, View);
            }

            public List<Dimension> Dimensions() => new FilteredElementCollector(Doc, View.Id).OfClass(typeof(Dimension)).Cast<Dimension>().ToList();
        }

        [Fact]
        public void Pipeline_KeepsEdgesNearestToViewer_FourPerElement()
        {
            var scene = new Scene();

            var lines = scene.Lines();

            // 12 = three elements × the four edges of each cross-section rectangle.
            Assert.Equal(12, lines.Count);
            Assert.All(new[] { scene.Wall.Id, scene.Floor.Id, scene.Beam.Id }, id => Assert.Equal(4, lines.Count(l => l.ElementId == id)));
            // ViewDirection смотрит на зрителя (−X): видимы рёбра у x = 0, а не дальние у x = 6.
            Assert.All(lines, l => Assert.Equal(0.0, (l.Line.GetEndPoint(0) + l.Line.GetEndPoint(1)).X / 2, 6));
        }

        [Fact]
        public void Run_OneDimensionPerDirectionGroupWithChosenType_AndChainOverWholeSection()
        {
            var scene = new Scene();
            var service = scene.Service();
            service.AddSetDimensions = true;
            service.SetDimensionType = new DimensionType(scene.Doc, "Набор");

            service.Run(null);

            var dimensions = scene.Dimensions();
            var groups = dimensions.Where(d => d.GetTypeId() == service.DimensionType.Id).ToList();
            // Поперёк вертикалей: y −2.4, −0.4, 0.4, 10; поперёк горизонталей: z 0, 8.8, 9.4, 10.
            Assert.Equal(new[] { 4, 4 }, groups.Select(d => d.References.Size));
            var chains = dimensions.Where(d => d.GetTypeId() == service.SetDimensionType.Id).ToList();
            Assert.Equal(new[] { 2, 2 }, chains.Select(d => d.References.Size));
            Assert.Equal((2, 2, 1), (service.DimensionCount, service.SetDimensionCount, service.ViewCount));
            // The group dimension running along Z measures the horizontal lines at z 0, 8.8, 9.4
            // and 10, so its curve spans 10 − 0 = 10.
            var vertical = groups.Single(d => Math.Abs(((Line)d.Curve).Direction.Z) > 0.99);
            Assert.Equal(10.0, vertical.Curve.Length, 6);
        }

        [Fact]
        public void Run_HeightMarkersOnFloorTopAndBottomFaces_WithChosenType()
        {
            var scene = new Scene();
            // A spot type created before the chosen one shows that Run takes HeightMarkerType, not
            // the first type in the document.
            new SpotDimensionType(scene.Doc, "Отметка А");
            var chosen = new SpotDimensionType(scene.Doc, "Отметка Б");
            var service = scene.Service();
            service.AddHeightMarkers = true;
            service.HeightMarkerType = chosen;

            service.Run(null);

            var spots = new FilteredElementCollector(scene.Doc, scene.View.Id).OfClass(typeof(SpotDimension)).Cast<SpotDimension>().ToList();
            Assert.Equal(2, service.HeightMarkerCount);
            Assert.All(spots, s => Assert.Equal(chosen.Id, s.GetTypeId()));
            Assert.All(spots, s => Assert.Equal(scene.Floor.Id, s.References[0].ElementId));
            // The floor spans z 9.4…10, so the two markers sit on its bottom and top faces.
            Assert.Equal(new[] { 9.4, 10.0 }, spots.Select(s => Math.Round(s.Origin.Z, 6)).OrderBy(z => z));
        }

        [Fact]
        public void Run_HeightMarkersOnPlan_PlacedAtFloorFaces()
        {
            var scene = new Scene();
            new SpotDimensionType(scene.Doc, "Отметка");
            var service = scene.Service();
            // Replacing the view list with a plan at level 0 still yields the two floor markers,
            // with no HeightMarkerType set.
            service.Views = new List<View> { new ViewPlan(scene.Doc, "План", new Level(scene.Doc, "Уровень 1", 0)) };
            service.AddHeightMarkers = true;

            service.Run(null);

            Assert.Equal(2, service.HeightMarkerCount);
        }

        [Fact]
        public void Run_BeamsCheckBoxTag_DimensionsBeams()
        {
            var xaml = File.ReadAllText(Path.Combine(RepoPaths.Root, "ViewDesign", "SectionViewsWindow.xaml"));
            // Reads the Tag of the checkbox labelled "Балки" from the window's XAML, so this test
            // follows whatever value the window really uses.
            var tag = Regex.Match(xaml, "Content=\"Балки\" Tag=\"(\\w+)\"").Groups[1].Value;
            // Окно разбирает Tag так же: Enum.TryParse<LineSourceKind>(tag, true, ...).
            Assert.True(Enum.TryParse<LineSourceKind>(tag, true, out var kind));
            var scene = new Scene();

            scene.Service(kind).Run(null);

            var dimensions = scene.Dimensions();
            // With beams only, the beam's four edges give one dimension per direction, and every
            // reference points at the beam.
            Assert.Equal(2, dimensions.Count);
            Assert.All(dimensions.SelectMany(d => d.References.Cast<Reference>()), r => Assert.Equal(scene.Beam.Id, r.ElementId));
        }

        [Fact]
        public void Run_RebarTagsSkipShapesNamedInFilter_BreakLinesAlongCropSides()
        {
            var scene = new Scene();
            var tagType = new FamilySymbol(scene.Doc, new Family(scene.Doc, "Марка арматуры", BuiltInCategory.OST_RebarTags), "Тип 1");
            var breakLine = new FamilySymbol(scene.Doc, new Family(scene.Doc, "Линия обрыва", BuiltInCategory.OST_DetailComponents), "Тип 1");
            // Two bars with shapes "01" and "21"; the ignore filter below names "21", so only one
            // bar is tagged.
            new Rebar(scene.Doc, new[] { Line.CreateBound(new XYZ(1, 0, 1), new XYZ(1, 0, 9)) }, 1, 0.04, new RebarShape(scene.Doc, "01"));
            new Rebar(scene.Doc, new[] { Line.CreateBound(new XYZ(1, 0.2, 1), new XYZ(1, 0.2, 9)) }, 1, 0.04, new RebarShape(scene.Doc, "21"));
            var service = scene.Service();
            service.AddRebarTags = true;
            service.RebarTagType = tagType;
            service.RebarShapeIgnoreFilters = new List<string> { "21" };
            service.AddBreakLines = true;
            // The test expects this lower-case name to find the family "Линия обрыва".
            service.BreakLineFamilyName = "линия обрыва";

            service.Run(null);

            var tag = Assert.Single(new FilteredElementCollector(scene.Doc, scene.View.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>());
            // The tag head sits at (1, 0, 5), halfway along the bar from z 1 to z 9.
            Assert.True(tag.TagHeadPosition.IsAlmostEqualTo(new XYZ(1, 0, 5)));
            var lines = new FilteredElementCollector(scene.Doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                .Where(i => i.Symbol.Id == breakLine.Id).Select(i => ((LocationCurve)i.Location).Curve).ToList();
            // Стороны рамки подрезки (y −3…11, z −1…11 в плоскости x = 3): замкнутый контур из четырёх линий.
            Assert.Equal(new[] { 14.0, 12.0, 14.0, 12.0 }, lines.Select(l => Math.Round(l.Length, 6)));
            Assert.All(lines, l => Assert.Equal(3.0, l.GetEndPoint(0).X, 6));
            Assert.Equal((1, 4), (service.RebarTagCount, service.BreakLineCount));
        }

        [Fact]
        public void Collect_MinimumLength_DropsShorterEdges()
        {
            var scene = new Scene();

            // 400 mm ≈ 1.31 ft keeps the wall's two 10 ft edges, the floor's two 9.6 ft edges and
            // the beam's two 2 ft edges.
            var lines = scene.Lines(400);

            // Рёбра балки 1.2 фута (366 мм) и торцы перекрытия (183 мм) и стены (244 мм) отброшены.
            Assert.Equal(new[] { scene.Wall.Id, scene.Wall.Id, scene.Floor.Id, scene.Floor.Id, scene.Beam.Id, scene.Beam.Id },
                lines.Select(l => l.ElementId).OrderBy(id => id.Value));
            Assert.All(lines, l => Assert.True(l.Line.Length >= 400 * Mm));
        }

        [Fact]
        public void Collect_CoarseViewOnlyRebarAllowed_SkipsRebarInSystem()
        {
            var scene = new Scene();
            // A standalone bar and a bar in a rebar system side by side; only the Rebar kind is
            // requested below.
            var rebar = new Rebar(scene.Doc, new[] { Line.CreateBound(new XYZ(1, 0, 1), new XYZ(1, 0, 9)) }, 1, 0.04);
            new RebarInSystem(scene.Doc, new[] { Line.CreateBound(new XYZ(1, 0.2, 1), new XYZ(1, 0.2, 9)) }, 1);
            using (var t = new Transaction(scene.Doc, "detail"))
            {
                t.Start();
                // Coarse detail level is set in a transaction before collecting; under it only the
                // standalone bar yields lines.
                scene.View.DetailLevel = ViewDetailLevel.Coarse;
                t.Commit();
            }

            var lines = CollectLines.Collect(scene.Doc, scene.View, 30 * Mm, new HashSet<LineSourceKind> { LineSourceKind.Rebar }, null);

            Assert.NotEmpty(lines);
            Assert.All(lines, l => Assert.Equal(rebar.Id, l.ElementId));
        }

        [Fact]
        public void FilterDuplicateLines_DropsCoincidentLinesOfSameElementOnly()
        {
            var view = new Scene().View;
            var a = new ElementId(1L);
            var b = new ElementId(2L);
            // Item 1 repeats item 0 reversed and 0.5 mm away, so it is dropped; item 2 has the
            // same geometry but another element and stays; item 3 is 5 mm away and stays.
            var items = new List<LineItem>
            {
                new LineItem(Line.CreateBound(new XYZ(0, 0, 0), new XYZ(0, 0, 10)), a, LineSourceKind.Wall),
                new LineItem(Line.CreateBound(new XYZ(0, 0.5 * Mm, 10), new XYZ(0, 0.5 * Mm, 0)), a, LineSourceKind.Wall),
                new LineItem(Line.CreateBound(new XYZ(0, 0, 0), new XYZ(0, 0, 10)), b, LineSourceKind.Wall),
                new LineItem(Line.CreateBound(new XYZ(0, 5 * Mm, 0), new XYZ(0, 5 * Mm, 10)), a, LineSourceKind.Wall)
            };

            var kept = CollectLines.FilterDuplicateLines(items, view);

            Assert.Equal(new[] { items[0], items[2], items[3] }, kept);
        }

        [Fact]
        public void MergeNearbyLines_MergesParallelWithinDistance_KeepsWallOverBeam()
        {
            var view = new Scene().View;
            // At a 30 mm distance the beam line at 20 mm merges into the wall line at 0, and the
            // wall line is kept though it is half as long. The beam at 60 mm is 60 mm from the
            // wall and 40 mm from the other beam, so it stays.
            var items = new List<LineItem>
            {
                new LineItem(Line.CreateBound(new XYZ(0, 20 * Mm, 0), new XYZ(0, 20 * Mm, 10)), new ElementId(1L), LineSourceKind.Beam),
                new LineItem(Line.CreateBound(new XYZ(0, 0, 0), new XYZ(0, 0, 5)), new ElementId(2L), LineSourceKind.Wall),
                new LineItem(Line.CreateBound(new XYZ(0, 60 * Mm, 0), new XYZ(0, 60 * Mm, 10)), new ElementId(3L), LineSourceKind.Beam)
            };

            var merged = CollectLines.MergeNearbyLines(items, view, 30);

            Assert.Equal(new[] { items[1], items[2] }, merged);
        }

        [Fact]
        public void Collect_ViewWithoutCrop_TakesElementsOutsideCropBox()
        {
            var scene = new Scene();
            // A wall at y = 50 lies beyond the crop box's world y range of −3…11.
            var far = new Wall(scene.Doc, Line.CreateBound(new XYZ(0, 50, 0), new XYZ(6, 50, 0)), 0.8, 10);

            var cropped = CollectLines.Collect(scene.Doc, scene.View, 30 * Mm);
            using (var t = new Transaction(scene.Doc, "crop"))
            {
                t.Start();
                scene.View.CropBoxActive = false;
                t.Commit();
            }
            var uncropped = CollectLines.Collect(scene.Doc, scene.View, 30 * Mm);

            Assert.DoesNotContain(cropped, l => l.ElementId == far.Id);
            Assert.Contains(uncropped, l => l.ElementId == far.Id);
            // Turning the crop off adds only the far wall; the count of the other lines is
            // unchanged.
            Assert.Equal(cropped.Count, uncropped.Count(l => l.ElementId != far.Id));
        }

        [Fact]
        public void App_GrantedPlugin_AddsButton_CommandWithoutAccessIsCancelled()
        {
            UIControlledApplication.ResetRibbon();
            var app = new UIControlledApplication();
            // A context made with only the plugin id makes startup fail; with the id given twice
            // it succeeds and adds the SectionViewsCommand button.
            Assert.Equal(Result.Failed, new ViewDesignApp().OnStartup(app, new TestPluginContext("view-design")));
            Assert.Equal(Result.Succeeded, new ViewDesignApp().OnStartup(app, new TestPluginContext("view-design", "view-design")));
            var button = app.GetRibbonPanels("QuaviBex").SelectMany(p => p.GetItems()).OfType<PushButton>().Single();
            Assert.Equal(typeof(SectionViewsCommand).FullName, button.ClassName);
            // Reset again so this button does not carry into later tests.
            UIControlledApplication.ResetRibbon();

            var doc = new Document("view-design-" + Guid.NewGuid().ToString("N"));
            // Registered with only the plugin id, the command returns Cancelled with a non-empty
            // message.
            TestPluginContext.Register(typeof(SectionViewsCommand), "view-design");
            var message = string.Empty;
            var result = new SectionViewsCommand().Execute(new ExternalCommandData(new UIApplication(null) { ActiveUIDocument = new UIDocument(doc) }), ref message, new ElementSet());
            Assert.Equal(Result.Cancelled, result);
            Assert.NotEmpty(message);
        }
    }
}
