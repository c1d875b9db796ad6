/*
 * Tests the LIRA results viewer on DirectShape plates in a plan view. It covers handlers that hide
 * or show plates by a scale row, the resolver that picks a plate's value, the text note service,
 * and averaging selected plates. A plate's value comes from its parameter, else from reinforcement
 * stored by CreateDirectShapes, and a temporary value in the shared store overrides both until
 * cleared. Handlers run directly through Execute on a UIApplication whose active document is the
 * test document. A row is the interval (lower; upper], and an open last row takes values above the
 * last threshold.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using LiraResultsViewer;
using Xunit;

namespace QuaviBex.Tests.LiraResultsViewer
{
    public class ResultsViewerTests
    {
        private const string Param = "Lira.AS1.Полная";

        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own document, plan
        /// view and empty store.
        /// </summary>
        private readonly Document _doc = new Document();
        private readonly View _view;
        private readonly UIApplication _app;
        /// <summary>
        /// The resolver and the handlers share this store, so temporary values written by a handler
        /// are what Value later returns.
        /// </summary>
        private readonly TemporaryReinforcementValueStore _store = new TemporaryReinforcementValueStore();

        public ResultsViewerTests()
        {
            _view = new ViewPlan(_doc, "План", null);
            _doc.ActiveView = _view;
            _app = new UIApplication(null) { ActiveUIDocument = new UIDocument(_doc) };
        }

        /// <summary>Пластина 1×1 в плоскости XY (параллельна плану) со значением параметра или без него.</summary>
        private DirectShape Shape(double? value, double x = 0)
        {
            var shape = new DirectShape(_doc, BuiltInCategory.OST_Entourage);
            // Without a value the plate gets no parameter at all, which exercises the no-value
            // paths.
            if (value.HasValue)
                shape.AddParameter(Param, StorageType.Double, value.Value);
            var p = new[] { new XYZ(x, 0, 0), new XYZ(x + 1, 0, 0), new XYZ(x + 1, 1, 0), new XYZ(x, 1, 0) };
            var loop = CurveLoop.Create(Enumerable.Range(0, 4).Select(i => (Curve)Line.CreateBound(p[i], p[(i + 1) % 4])).ToList());
            // The 1×1 square at x..x+1 is extruded 0.1 up Z, so the plate lies parallel to the
            // plan.
            shape.SetGeometry(GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, 0.1));
            return shape;
        }

        private double? Value(Element element) => new ReinforcementValueResolver(_store).GetValue(_doc, element, Param);

        private void InTransaction(System.Action action)
        {
            using var tx = new Transaction(_doc, "test");
            tx.Start();
            action();
            tx.Commit();
        }

        [Fact]
        public void HideByRow_HidesExactlyTheShapesOfTheRowInterval()
        {
            var shapes = new[] { Shape(1), Shape(3), Shape(4), Shape(5), Shape(null) };

            // For the interval (2; 4], the values 3 and 4 fall inside while 1 and 5 do not. The
            // plate without a value is never touched.
            new HideByRowHandler(_store) { ParamName = Param, LowerBound = 2, UpperBound = 4 }.Execute(_app);

            Assert.Equal(new[] { false, true, true, false, false }, shapes.Select(s => s.IsHidden(_view)));
        }

        [Fact]
        public void ShowByRow_UnhidesOnlyHiddenShapesOfTheRowInterval()
        {
            var shapes = new[] { Shape(1), Shape(3), Shape(4), Shape(5), Shape(null) };
            // Every plate starts hidden, and only those valued 3 and 4 must become visible again.
            InTransaction(() => _view.HideElements(shapes.Select(s => s.Id).ToList()));

            new ShowByRowHandler(_store) { ParamName = Param, LowerBound = 2, UpperBound = 4 }.Execute(_app);

            Assert.Equal(new[] { true, false, false, true, true }, shapes.Select(s => s.IsHidden(_view)));
        }

        [Fact]
        public void RowBoundaryBelongsToTheLowerRow_AndValuesAboveTheLastRowToTheOverflowRow()
        {
            var thresholds = new[] { 2.0, 4.0 };
            // With thresholds 2 and 4, bucket 1 is (2; 4], so 4.0 lands there. 4.01 goes to bucket
            // 2, above the last threshold.
            Assert.Equal(1, ScaleIntervalResolver.ResolveBucket(thresholds, 4.0));
            Assert.Equal(2, ScaleIntervalResolver.ResolveBucket(thresholds, 4.01));

            // Строка «Больше последней»: (последний порог; +∞).
            var shapes = new[] { Shape(4), Shape(5) };
            // Giving only a lower bound selects the open row: 5 is hidden and 4 is not.
            new HideByRowHandler(_store) { ParamName = Param, LowerBound = 4 }.Execute(_app);
            Assert.Equal(new[] { false, true }, shapes.Select(s => s.IsHidden(_view)));
        }

        [Fact]
        public void ValueIsTheParameter_ElseThePlateReinforcementStoredByCreateDirectShapes()
        {
            var stored = Shape(null);
            var withParameter = Shape(7);
            var values = new Dictionary<string, double> { { "Total.AS1", 1.5 }, { "Strength.AS1", 0.5 } };
            InTransaction(() =>
            {
                // Storage writes need an open transaction. Both plates get the same stored values.
                global::CreateDirectShapes.LiraExtensibleStorageService.ReplaceReinforcement(stored, 12, "Plate", string.Empty, values);
                global::CreateDirectShapes.LiraExtensibleStorageService.ReplaceReinforcement(withParameter, 13, "Plate", string.Empty, values);
            });

            // The stored plate resolves Полная to Total.AS1 = 1.5 and Прочность to Strength.AS1 =
            // 0.5. The plate with a parameter yields 7, ignoring its stored 1.5.
            Assert.Equal(new double?[] { 1.5, 0.5, 7 }, new[]
            {
                Value(stored), new ReinforcementValueResolver(_store).GetValue(_doc, stored, "Lira.AS1.Прочность"), Value(withParameter)
            });
        }

        [Fact]
        public void Notes_PlateFacingARotatedSection_IsLabelled()
        {
            // Разрез, повёрнутый на 4°, и пластина точно в его плоскости: скалярное произведение единичных векторов округляется выше 1.
            var direction = new XYZ(System.Math.Cos(System.Math.PI / 45), System.Math.Sin(System.Math.PI / 45), 0);
            var along = new XYZ(-direction.Y, direction.X, 0);
            // The section's X axis runs along the cut, Y points up and Z is the view direction.
            var frame = Transform.Identity;
            frame.BasisX = along;
            frame.BasisY = XYZ.BasisZ;
            frame.BasisZ = direction;
            var section = new ViewSection(_doc, "Разрез", new BoundingBoxXYZ { Transform = frame, Min = new XYZ(-10, -10, -10), Max = new XYZ(10, 10, 10) });
            var plate = new DirectShape(_doc, BuiltInCategory.OST_Entourage);
            plate.AddParameter(Param, StorageType.Double, 2);
            // The plate spans the section plane (along × up) and is extruded along the view
            // direction, so its faces look straight at the section.
            var p = new[] { XYZ.Zero, along, along + XYZ.BasisZ, XYZ.BasisZ };
            var loop = CurveLoop.Create(Enumerable.Range(0, 4).Select(i => (Curve)Line.CreateBound(p[i], p[(i + 1) % 4])).ToList());
            plate.SetGeometry(GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, direction, 0.1));
            var textType = new TextNoteType(_doc, "2.5 мм");
            ResultsTextNoteReport report = null;

            InTransaction(() => report = new ResultsTextNoteService(_doc, section, new ReinforcementValueResolver(_store)).Synchronize(Param, null, textType.Id));

            // Exactly one note is created, and the plate is not skipped as non-parallel.
            Assert.Equal((1, 0), (report.Created, report.SkippedNotParallel));
        }

        [Fact]
        public void Average_SetsTheMeanAsTemporaryValueAndUpdatesNotes_ClearingRestoresValues()
        {
            // The plates sit at x=0, 2, 4 and 6. empty has no value and other is left out of the
            // selection.
            var a = Shape(2);
            var b = Shape(4, 2);
            var empty = Shape(null, 4);
            var other = Shape(5, 6);
            var textType = new TextNoteType(_doc, "2.5 мм");
            ResultsTextNoteReport report = null;
            InTransaction(() => report = new ResultsTextNoteService(_doc, _view, new ReinforcementValueResolver(_store)).Synchronize(Param, null, textType.Id));
            // Three notes are made for the plates with values, and empty is skipped.
            Assert.Equal((3, 1), (report.Created, report.SkippedWithoutValue));

            _app.ActiveUIDocument.Selection.SetElementIds(new List<ElementId> { a.Id, b.Id, empty.Id });
            // The mean counts only plates that have a value: (2 + 4) / 2 = 3, not (2 + 4 + 0) / 3
            // = 2. That 3 becomes the temporary value of all three selected plates, empty
            // included, while other keeps 5.
            new AverageSelectedDirectShapesHandler(_store) { ParamName = Param }.Execute(_app);

            Assert.Equal(new double?[] { 3, 3, 3, 5 }, new[] { a, b, empty, other }.Select(Value));
            var notes = new FilteredElementCollector(_doc, _view.Id).OfClass(typeof(TextNote)).Cast<TextNote>().ToList();
            var expected = 3.0.ToString("0.00", CultureInfo.CurrentCulture);
            // The existing notes are updated, not added to: there are still three, with 3 on a and
            // b. empty had no note and does not gain one.
            Assert.Equal(new[] { expected, expected, 5.0.ToString("0.00", CultureInfo.CurrentCulture) }, notes.Select(n => n.Text));

            // Сброс очищает временные значения выбранных параметров (ResetResultsHandler → Clear).
            Assert.Equal(3, _store.Clear(_doc, Param, null));
            // With the temporary values cleared, a and b fall back to their parameters and empty
            // again has no value.
            Assert.Equal(new double?[] { 2, 4, null }, new[] { a, b, empty }.Select(Value));
        }
    }
}
