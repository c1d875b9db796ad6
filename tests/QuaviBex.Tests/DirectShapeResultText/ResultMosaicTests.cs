/*
 * Tests that plate results written by CreateDirectShapes' storage service are read back into a
 * catalog and turned into one text note per plate in a plan view. Each test builds the same
 * two-plate model through Model and reads the stored load cases. It then drives
 * ReinforcementTextNoteService with a LiraMosaicSelection that names a component plus one of three
 * things: a single load case, several cases with an extremum mode, or a combination. Notes are
 * compared by text in X order, so the first plate's note always comes first. The last two tests
 * cover the command refusing a 3D view and the ribbon button added at startup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CreateDirectShapes;
using DirectShapeResultText;
using QuaviBex.Abstractions;
using QuaviBex.Tests.TestSupport;
using Xunit;

namespace QuaviBex.Tests.DirectShapeResultText
{
    public class ResultMosaicTests
    {
        /// <summary>
        /// The expected note texts below are the Mx values written in Model, so this first plate
        /// component must be the one that reads them.
        /// </summary>
        private static readonly LiraResultComponentOption Mx = LiraResultComponentOption.PlateComponents[0];

        [Fact]
        public void LoadCase_OneNotePerShape_AtCentreWithItsValue_CatalogListsStoredCases()
        {
            var doc = Model(out var view, out var textType, out var first, out var second);

            var catalog = LiraResultStorageReader.ReadCatalog(doc, view);
            // Both plates store cases "1, 2", and the catalog lists each case once, in that order.
            Assert.Equal(new[] { "1", "2" }, catalog.LoadCases.Select(c => c.StorageValue));
            // Only the first plate got combination (RSN) values and nothing wrote RSU values,
            // hence true and false.
            Assert.True(catalog.HasRsnValues);
            Assert.False(catalog.HasRsuValues);

            // LoadCases[1] is case 2: the first plate stores Mx=-3.25 for it and the second stores
            // Mx=6.
            var report = new ReinforcementTextNoteService(doc, view).Synchronize(new LiraMosaicSelection(Mx, catalog.LoadCases[1]), textType.Id);

            Assert.Equal(2, report.Created);
            Assert.Equal(new[] { Text(-3.25), Text(6) }, Notes(doc).Select(n => n.Text));
            // The first plate's box spans (0,0,-0.25) to (2,2,0.25), so its centre, and the note's
            // point, is (1,1,0).
            Assert.True(Notes(doc)[0].Coord.IsAlmostEqualTo(new XYZ(1, 1, 0)));
        }

        [Fact]
        public void ExtremumOverTwoLoadCases_FollowsMode()
        {
            var doc = Model(out var view, out var textType, out _, out _);
            var cases = LiraResultStorageReader.ReadCatalog(doc, view).LoadCases;

            // Maximum takes the larger signed value per plate: max(1.5, -3.25) = 1.5 and max(-7,
            // 6) = 6.
            new ReinforcementTextNoteService(doc, view).Synchronize(new LiraMosaicSelection(Mx, cases, LiraLoadCaseExtremumMode.Maximum), textType.Id);
            Assert.Equal(new[] { Text(1.5), Text(6) }, Notes(doc).Select(n => n.Text));

            // AbsoluteMaximum compares magnitudes but keeps the sign: |-3.25| beats 1.5 and |-7|
            // beats 6, giving -3.25 and -7. Only two notes exist afterwards, so this second run
            // reuses the first run's notes rather than adding more.
            new ReinforcementTextNoteService(doc, view).Synchronize(new LiraMosaicSelection(Mx, cases, LiraLoadCaseExtremumMode.AbsoluteMaximum), textType.Id);
            Assert.Equal(new[] { Text(-3.25), Text(-7) }, Notes(doc).Select(n => n.Text));
        }

        [Fact]
        public void RsnEntry_ShowsThatCombination_ScaleGetsVisibleValues()
        {
            var doc = Model(out var view, out var textType, out _, out _);
            // RsnOptions[1] is expected to show combination 2 (Mx=-8). The second plate stores no
            // combinations, so it gets no note.
            var selection = new LiraMosaicSelection(Mx, LiraCombinationOption.RsnOptions[1]);

            new ReinforcementTextNoteService(doc, view).Synchronize(selection, textType.Id);

            Assert.Equal(new[] { Text(-8) }, Notes(doc).Select(n => n.Text));
            // The values collected for the scale match the notes shown: one value per labelled
            // plate.
            Assert.Equal(new[] { -8.0 }, LiraResultStorageReader.CollectVisibleValues(doc, view, selection));
        }

        [Fact]
        public void BarComponent_DoesNotLabelPlates()
        {
            var doc = Model(out var view, out _, out _, out _);
            // Both shapes were stored with the element kind "Plate", so a bar component finds
            // nothing to collect.
            var barMx = new LiraMosaicSelection(LiraResultComponentOption.BarComponents[1], LiraResultStorageReader.ReadCatalog(doc, view).LoadCases[0]);

            Assert.Empty(LiraResultStorageReader.CollectVisibleValues(doc, view, barMx));
        }

        [Fact]
        public void SecondRun_UpdatesNotes_InsteadOfDuplicating()
        {
            var doc = Model(out var view, out var textType, out _, out _);
            var cases = LiraResultStorageReader.ReadCatalog(doc, view).LoadCases;
            var service = new ReinforcementTextNoteService(doc, view);

            // The same service instance runs twice. The second run switches to case 2 and must
            // rewrite the two existing notes in place, keeping their ids.
            service.Synchronize(new LiraMosaicSelection(Mx, cases[0]), textType.Id);
            var ids = Notes(doc).Select(n => n.Id).ToList();
            var report = service.Synchronize(new LiraMosaicSelection(Mx, cases[1]), textType.Id);

            Assert.Equal(0, report.Created);
            Assert.Equal(2, report.Updated);
            Assert.Equal(ids, Notes(doc).Select(n => n.Id));
            Assert.Equal(new[] { Text(-3.25), Text(6) }, Notes(doc).Select(n => n.Text));
        }

        [Fact]
        public void Delete_RemovesOnlyThisPartsNotes()
        {
            var doc = Model(out var view, out var textType, out _, out _);
            var service = new ReinforcementTextNoteService(doc, view);
            service.Synchronize(new LiraMosaicSelection(Mx, LiraResultStorageReader.ReadCatalog(doc, view).LoadCases[0]), textType.Id);
            // This note is made directly through TextNote.Create, not by the service, so the
            // delete must leave it in place.
            TextNote foreign;
            using (var t = new Transaction(doc, "note"))
            {
                t.Start();
                foreign = TextNote.Create(doc, view.Id, XYZ.Zero, "чужой", new TextNoteOptions(textType.Id));
                t.Commit();
            }

            // Only the two notes the service created are counted and removed.
            Assert.Equal(2, service.DeleteManagedTextNotes());
            Assert.Equal(new[] { foreign.Id }, Notes(doc).Select(n => n.Id));
        }

        [Fact]
        public void Command_RefusesUnsupportedView()
        {
            var doc = Model(out _, out _, out _, out _);
            // Making a 3D view active triggers the refusal. The message names plans and sections
            // as the supported views.
            doc.ActiveView = new View3D(doc, "3D");
            // The plugin id is both registered and granted, so the cancel comes from the view
            // check and not from access.
            TestPluginContext.Register(typeof(CreateReinforcementTextNotesCommand), DirectShapeResultTextApp.PluginIdValue, DirectShapeResultTextApp.PluginIdValue);
            try
            {
                string message = null;
                var data = new ExternalCommandData(new UIApplication(new Autodesk.Revit.ApplicationServices.Application()) { ActiveUIDocument = new UIDocument(doc) });
                Assert.Equal(Result.Cancelled, new CreateReinforcementTextNotesCommand().Execute(data, ref message, new ElementSet()));
                Assert.Contains("планах и разрезах", message);
            }
            finally
            {
                // Clearing in finally keeps this registration from carrying over into other tests
                // against the same assembly.
                QuaviBexRuntime.ClearContext(typeof(CreateReinforcementTextNotesCommand).Assembly);
            }
        }

        [Fact]
        public void Startup_AddsButtonForTheCommand()
        {
            // Ribbon state outlives a single UIControlledApplication, as the fresh instance read
            // below shows, so it is reset first.
            UIControlledApplication.ResetRibbon();
            var app = new DirectShapeResultTextApp();

            Assert.Equal(Result.Succeeded, app.OnStartup(new UIControlledApplication(), new TestPluginContext(app.PluginId, app.PluginId)));

            // Exactly one push button must exist across the QuaviBex panels, and it must be bound
            // to the note command by full class name.
            var button = new UIControlledApplication().GetRibbonPanels("QuaviBex").SelectMany(p => p.GetItems()).OfType<PushButton>().Single();
            Assert.Equal(typeof(CreateReinforcementTextNotesCommand).FullName, button.ClassName);
        }

        /// <summary>
        /// План с двумя горизонтальными пластинами, чьи результаты записал CreateDirectShapes:
        /// первая — загружения 1 и 2 и РСН, вторая — только загружения.
        /// </summary>
        private static Document Model(out View view, out TextNoteType textType, out DirectShape first, out DirectShape second)
        {
            // A Guid in the title gives each test its own distinct document.
            var doc = new Document("mosaic-" + Guid.NewGuid().ToString("N"));
            view = new ViewPlan(doc, "План", new Level(doc, "Уровень 1", 0));
            doc.ActiveView = view;
            textType = new TextNoteType(doc, "2.5 мм");
            using (var t = new Transaction(doc, "results"))
            {
                t.Start();
                // Both plates are 0.5 thick and centred on z=0, the plan level's elevation. The
                // second plate sits 5 units to the right of the first, so its centre is (6,1,0).
                first = Plate(doc, new XYZ(0, 0, -0.25), new XYZ(2, 2, 0.25));
                second = Plate(doc, new XYZ(5, 0, -0.25), new XYZ(7, 2, 0.25));
                // Forces are one string of per-case records separated by '|', followed by the list
                // of stored cases.
                LiraExtensibleStorageService.ReplaceForces(first, 1, "Plate", "model.lir", "Загружение=1; Mx=1.5 | Загружение=2; Mx=-3.25", "1, 2");
                LiraExtensibleStorageService.ReplaceRsn(first, 1, "Plate", "model.lir", "Сочетание=1; Mx=7 | Сочетание=2; Mx=-8");
                LiraExtensibleStorageService.ReplaceForces(second, 2, "Plate", "model.lir", "Загружение=1; Mx=-7 | Загружение=2; Mx=6", "1, 2");
                t.Commit();
            }

            return doc;
        }

        private static DirectShape Plate(Document doc, XYZ min, XYZ max)
        {
            var shape = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
            shape.SetShape(new List<GeometryObject> { HostGeometry.Box(min, max) });
            return shape;
        }

        /// <summary>
        /// Sorting by X puts the first plate's note (x=1) before the second's (x=6). Every TextNote
        /// in the document is included, whether the service manages it or not.
        /// </summary>
        private static List<TextNote> Notes(Document doc) =>
            new FilteredElementCollector(doc).OfClass(typeof(TextNote)).Cast<TextNote>().OrderBy(n => n.Coord.X).ToList();

        /// <summary>
        /// Formats with two decimals in the current culture, so the expected text uses the same
        /// decimal separator the notes are checked against.
        /// </summary>
        private static string Text(double value) => value.ToString("0.00", CultureInfo.CurrentCulture);
    }
}
