/*
 * Tests Create Sections against an in-memory model built in the constructor: a marked wall, column
 * and beam, a section type, a view template, an A3 title block, a source schedule filtered on
 * Марка and two bound project parameters. Each test then calls RunCreation with options from the
 * Options helper and checks the views, sheets and schedules it made. Sizes are given in
 * millimetres through Mm, and Near converts back. xUnit builds a new instance per test, so each
 * gets its own document. The static TaskDialog log and the plugin registration are reset in the
 * constructor.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using CreateSections;
using QuaviBex.Tests.TestSupport;
using Xunit;

namespace QuaviBex.Tests.CreateSections
{
    public class CreateSectionsTests
    {
        /// <summary>
        /// Feet per millimetre.
        /// </summary>
        private const double Mm = 1.0 / 304.8;

        private readonly Document _doc = new Document("Каркас");
        private readonly UIApplication _app;
        private readonly ViewFamilyType _sectionType;
        private readonly View _template;
        private readonly FamilySymbol _titleblock;
        private readonly Wall _wall;
        private readonly FamilyInstance _column;
        private readonly FamilyInstance _beam;
        private readonly Level _level;

        public CreateSectionsTests()
        {
            // Grants the create-sections access that the command needs. Shown is cleared because
            // TaskDialog keeps every text in a static list and a test reads its last entry.
            TestPluginContext.Register(typeof(CreateSectionsApp), "create-sections", "create-sections");
            TaskDialog.Shown.Clear();
            _app = new UIApplication(new Application()) { ActiveUIDocument = new UIDocument(_doc) };

            _level = new Level(_doc, "Уровень 1", 0);
            _sectionType = new ViewFamilyType(_doc, "Разрез", ViewFamily.Section);
            _template = new ViewSection(_doc, "Шаблон КЖ", new BoundingBoxXYZ(), ViewType.Section, isTemplate: true);
            _titleblock = new FamilySymbol(_doc, new Family(_doc, "Форма 3", BuiltInCategory.OST_TitleBlocks), "А3");
            // A 420 by 297 mm sheet, against which the layout margins below are checked.
            _titleblock.AddParameter(BuiltInParameter.SHEET_WIDTH, StorageType.Double, 420 * Mm);
            _titleblock.AddParameter(BuiltInParameter.SHEET_HEIGHT, StorageType.Double, 297 * Mm);

            // 6000 mm along X from the origin, 200 mm thick, 3000 mm high.
            _wall = new Wall(_doc, Line.CreateBound(XYZ.Zero, new XYZ(6000 * Mm, 0, 0)), 200 * Mm, 3000 * Mm, _level);
            _wall.AddParameter(BuiltInParameter.ALL_MODEL_MARK, StorageType.String, "СТ-1");

            _column = new FamilyInstance(_doc, Symbol(BuiltInCategory.OST_StructuralColumns), new XYZ(10000 * Mm, 0, 0), StructuralType.Column, level: _level);
            // A 400 by 400 mm box around x = 10000 mm, 3000 mm high.
            _column.SetGeometry(HostGeometry.Box(new XYZ(9800 * Mm, -200 * Mm, 0), new XYZ(10200 * Mm, 200 * Mm, 3000 * Mm)));
            _column.AddParameter(BuiltInParameter.ALL_MODEL_MARK, StorageType.String, "К-1");

            // The beam runs 6000 mm along Y at x = 12000 mm with its top at 3000 mm, 200 mm wide
            // and 500 mm deep.
            _beam = new FamilyInstance(_doc, Symbol(BuiltInCategory.OST_StructuralFraming),
                Line.CreateBound(new XYZ(12000 * Mm, 0, 3000 * Mm), new XYZ(12000 * Mm, 6000 * Mm, 3000 * Mm)), StructuralType.Beam, _level);
            _beam.SetGeometry(HostGeometry.Box(new XYZ(11900 * Mm, 0, 2500 * Mm), new XYZ(12100 * Mm, 6000 * Mm, 3000 * Mm)));
            _beam.AddParameter(BuiltInParameter.ALL_MODEL_MARK, StorageType.String, "Б-1");

            // Source of the schedule rule in Options; the ? in its filter must survive when
            // per-element copies get the mark.
            var schedule = new ViewSchedule(_doc, "Ведомость элементов", BuiltInCategory.OST_Walls);
            var mark = schedule.Definition.AddField("Марка");
            schedule.Definition.AddFilter(new ScheduleFilter(mark.FieldId, ScheduleFilterType.Equal, "?"));

            // Bindings change the document, so they are made inside a transaction. Разработал goes
            // to sheets and Раздел to schedules, which SheetParameters and ScheduleParameters
            // later fill.
            using (var tx = new Transaction(_doc, "Параметры проекта"))
            {
                tx.Start();
                Bind("Разработал", BuiltInCategory.OST_Sheets);
                Bind("Раздел", BuiltInCategory.OST_Schedules);
                tx.Commit();
            }
        }

        private FamilySymbol Symbol(BuiltInCategory category) => new FamilySymbol(_doc, new Family(_doc, category.ToString(), category), "Тип 1");

        private void Bind(string name, BuiltInCategory category)
        {
            var categories = new CategorySet();
            categories.Insert(Category.GetCategory(_doc, category));
            _doc.ParameterBindings.Insert(new InternalDefinition(name, SpecTypeId.String.Text), new InstanceBinding(categories));
        }

        private UserSelection Options(bool sheets)
        {
            // Names become mark, underscore and direction, e.g. СТ-1_Вдоль, all with the same
            // template.
            TemplateWithOffsets Tpl(string suffix) => new TemplateWithOffsets { ViewNameTemplate = "<Марка>_" + suffix, TemplateId = _template.Id };
            // One flag switches sheets and schedules together.
            var selection = new UserSelection
            {
                CreateSheets = sheets,
                CreateSchedules = sheets,
                TitleblockTypeId = _titleblock.Id,
                SheetNameTemplate = "Разрезы <Марка>",
                SheetParameters = { new SheetParameterValue { Name = "Разработал", Value = "Иванов" } },
                ScheduleParameters = { new ScheduleParameterValue { Name = "Раздел", Value = "КЖ" } },
                ScheduleRules = { new ScheduleRule { SourceName = "Ведомость элементов", ViewNameTemplate = "Ведомость <Марка>", FilterFieldName = "Марка", FilterValue = "<Марка>" } },
            };
            selection.Common.DoFormwork = true;
            selection.Common.FW = new TripleTemplates { Along = Tpl("Вдоль"), Across = Tpl("Поперек"), Plan = Tpl("Горизонт") };
            // Only the along view gets offsets, in mm, which set the crop sizes traced in the
            // first test.
            selection.Common.FW.Along.Offsets = new SectionOffsetSettings { Left = 100, Right = 500, Top = 200, Bottom = 300 };
            return selection;
        }

        /// <summary>
        /// Single also proves the name occurs exactly once.
        /// </summary>
        private T Named<T>(string name) where T : Element =>
            new FilteredElementCollector(_doc).OfClass(typeof(T)).Cast<T>().Single(e => e.Name == name);

        private static void Near(double expectedMm, double actualFt) => Assert.Equal(expectedMm, actualFt / Mm, 6);

        [Fact]
        public void RunCreation_WallColumnBeam_CreatesSectionsSheetsAndRetargetedSchedules()
        {
            _app.ActiveUIDocument.Selection.SetElementIds(new List<ElementId> { _wall.Id, _column.Id, _beam.Id });

            Assert.Equal(Result.Succeeded, CreateSectionsCommand.RunCreation(_app, Options(sheets: true), out _));

            // Продольный разрез стены: рамка от оси стены, «Слева» — на min X, «Справа» — на max X (X вида — его правое направление).
            var along = Named<ViewSection>("СТ-1_Вдоль");
            Assert.True(along.RightDirection.IsAlmostEqualTo(XYZ.BasisX));
            Assert.Equal(_template.Id, along.ViewTemplateId);
            var box = along.CropBox;
            // The wall spans -3000..3000 mm about its middle; 100 mm left and 500 mm right give
            // -3100..3500.
            Near(-3100, box.Min.X); Near(3500, box.Max.X);
            // 3000 mm of height centred at 1500 gives -1500..1500; 300 mm bottom and 200 mm top
            // give -1800..1700.
            Near(-1800, box.Min.Y); Near(1700, box.Max.Y);
            // Поперечный: секущая плоскость в середине стены, глубина — до её конца.
            var across = Named<ViewSection>("СТ-1_Поперек").CropBox;
            // The plane at mid-length leaves half of 6000 mm as depth.
            Near(0, across.Max.Z); Near(-3000, across.Min.Z);
            foreach (var mark in new[] { "К-1", "Б-1" })
                Assert.All(new[] { "Вдоль", "Поперек", "Горизонт" }, s => Named<ViewSection>(mark + "_" + s));

            var sheets = new FilteredElementCollector(_doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().ToList();
            // Numbered from 1 in the selection order: wall, column, beam.
            Assert.Equal(new[] { "1", "2", "3" }, sheets.Select(s => s.SheetNumber));
            Assert.Equal(new[] { "Разрезы СТ-1", "Разрезы К-1", "Разрезы Б-1" }, sheets.Select(s => s.Name));
            Assert.All(sheets, s => Assert.Equal("Иванов", s.LookupParameter("Разработал").AsString()));
            // The three viewports are the sections; the schedule is placed as a
            // ScheduleSheetInstance, not a viewport.
            Assert.All(sheets, s => Assert.Equal(3, s.GetAllViewports().Count));

            // Лист стены: виды в проекционной связи, спецификация — в правом верхнем углу с полем 5 мм.
            var ports = sheets[0].GetAllViewports().Select(id => (Viewport)_doc.GetElement(id)).ToDictionary(v => _doc.GetElement(v.ViewId).Name);
            // Along and across share a centre height, along and plan a centre X.
            Assert.Equal(ports["СТ-1_Вдоль"].GetBoxCenter().Y, ports["СТ-1_Поперек"].GetBoxCenter().Y, 9);
            Assert.Equal(ports["СТ-1_Вдоль"].GetBoxCenter().X, ports["СТ-1_Горизонт"].GetBoxCenter().X, 9);
            Near(5, ports["СТ-1_Вдоль"].GetBoxOutline().MinimumPoint.X);

            var schedule = Named<ViewSchedule>("Ведомость СТ-1");
            var filter = schedule.Definition.GetFilter(0);
            Assert.Equal("СТ-1", filter.GetStringValue());
            Assert.Equal("КЖ", schedule.LookupParameter("Раздел").AsString());
            var placed = new FilteredElementCollector(_doc, sheets[0].Id).OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>().Single();
            Assert.Equal(schedule.Id, placed.ScheduleId);
            var table = placed.get_BoundingBox(sheets[0]);
            // 420 - 5 = 415 and 297 - 5 = 292, so the schedule corner is 5 mm inside the sheet
            // corner.
            Near(415, table.Max.X); Near(292, table.Max.Y);
            // The source schedule keeps ?, so the filtered one is a copy.
            Assert.Equal("?", Named<ViewSchedule>("Ведомость элементов").Definition.GetFilter(0).GetStringValue());
            Assert.Contains("Создано видов: 12", TaskDialog.Shown.Last());
        }

        [Fact]
        public void RunCreation_ColumnWithSymbolGeometryOffOriginAndRotated_SectionFramesColumn()
        {
            // Геометрия обычного семейства — в его символе: экземпляр отдаёт её как GeometryInstance.
            var symbol = Symbol(BuiltInCategory.OST_StructuralColumns);
            symbol.SetGeometry(HostGeometry.Box(new XYZ(-200 * Mm, -200 * Mm, 0), new XYZ(200 * Mm, 200 * Mm, 3000 * Mm)));
            // Placed at (10000, 5000) mm and turned 30 degrees. The symbol's box is centred on the
            // symbol origin, so it reaches the placement only through the instance transform.
            var column = new FamilyInstance(_doc, symbol, new XYZ(10000 * Mm, 5000 * Mm, 0), StructuralType.Column, level: _level, rotation: System.Math.PI / 6);
            column.AddParameter(BuiltInParameter.ALL_MODEL_MARK, StorageType.String, "К-2");
            _app.ActiveUIDocument.Selection.SetElementIds(new List<ElementId> { column.Id });

            Assert.Equal(Result.Succeeded, CreateSectionsCommand.RunCreation(_app, Options(sheets: false), out _));

            var box = Named<ViewSection>("К-2_Вдоль").CropBox;
            // The crop box is in view coordinates, and its Transform maps the centre into the
            // model.
            var center = box.Transform.OfPoint((box.Min + box.Max) / 2);
            // Only the plan position is checked, within 500 mm.
            Assert.True(center.DistanceTo(new XYZ(10000 * Mm, 5000 * Mm, center.Z)) < 500 * Mm, $"{box.Min.X / Mm}..{box.Max.X / Mm} мм, центр {center.X / Mm}; {center.Y / Mm}");
        }

        [Fact]
        public void RunCreation_WallWithPilasterOnOneSide_PlanCoversPilasterAtGivenDepth()
        {
            var wall = new Wall(_doc, Line.CreateBound(new XYZ(0, 10000 * Mm, 0), new XYZ(6000 * Mm, 10000 * Mm, 0)), 200 * Mm, 3000 * Mm, _level);
            // The wall's geometry is a box from y = 10100 to 11500 mm on one side: the pilaster.
            wall.SetGeometry(HostGeometry.Box(new XYZ(5000 * Mm, 10100 * Mm, 0), new XYZ(6000 * Mm, 11500 * Mm, 3000 * Mm)));
            wall.AddParameter(BuiltInParameter.ALL_MODEL_MARK, StorageType.String, "СТ-2");
            _app.ActiveUIDocument.Selection.SetElementIds(new List<ElementId> { wall.Id });
            var options = Options(sheets: false);
            // Without plan offsets the frame fits the geometry alone, so the checks below are
            // exact.
            options.Common.FW.Plan.Offsets = null;

            Assert.Equal(Result.Succeeded, CreateSectionsCommand.RunCreation(_app, options, out _));

            // Горизонтальный разрез: секущая плоскость — на оси стены, пилястра (до 1500 мм от оси) в рамке; глубина — 50 мм.
            var box = Named<ViewSection>("СТ-2_Горизонт").CropBox;
            // 11500 - 10000 = 1500 mm from the wall axis.
            Near(1500, box.Max.Y);
            Near(50, box.Max.Z - box.Min.Z);
        }

        [Fact]
        public void RunCreation_NameTemplateWithMissingParameter_FallsBackToDefaultName()
        {
            _app.ActiveUIDocument.Selection.SetElementIds(new List<ElementId> { _wall.Id });
            var options = Options(sheets: false);
            // The along view falls back to W, the wall id and _F_Вдоль, while the other views keep
            // the mark.
            options.Common.FW.Along.ViewNameTemplate = "<Нет такого параметра>";

            Assert.Equal(Result.Succeeded, CreateSectionsCommand.RunCreation(_app, options, out _));

            Named<ViewSection>($"W{_wall.Id.Value}_F_Вдоль");
            Named<ViewSection>("СТ-1_Поперек");
            // sheets: false also turns off schedules.
            Assert.Empty(new FilteredElementCollector(_doc).OfClass(typeof(ViewSheet)));
        }

        [Fact]
        public void RunCreation_NothingSuitableSelectedOrPicked_Cancels()
        {
            // With nothing selected the command asks for a pick, and the queued answer is a level,
            // which it does not accept.
            _app.ActiveUIDocument.Selection.PickAnswers.Enqueue(new List<Element> { _level });

            Assert.Equal(Result.Cancelled, CreateSectionsCommand.RunCreation(_app, Options(sheets: true), out var message));

            Assert.Equal("Не выбрано ни одного подходящего элемента.", message);
            // The template is also a ViewSection, so only non-template views are counted.
            Assert.DoesNotContain(new FilteredElementCollector(_doc).OfClass(typeof(ViewSection)).Cast<View>(), v => !v.IsTemplate);
        }

        [Fact]
        public void Handler_AnotherActiveDocument_RefusesToCreate()
        {
            var handler = new CreateSectionsExternalEventHandler(new Document("Другой проект"));
            handler.Request(Options(sheets: false));
            _app.ActiveUIDocument.Selection.SetElementIds(new List<ElementId> { _wall.Id });

            // Окно (WPF) здесь не загружается: к снятию «занятости» окна отказ уже показан.
            var error = Record.Exception(() => handler.Execute(_app));
            // Either outcome passes; only the refusal text and the absence of new sections are
            // checked.
            Assert.True(error == null || error is System.IO.FileNotFoundException, error?.ToString());

            Assert.Contains(TaskDialog.Shown, d => d.Contains("Активируйте документ, для которого открыто окно Create Sections."));
            Assert.DoesNotContain(new FilteredElementCollector(_doc).OfClass(typeof(ViewSection)).Cast<View>(), v => !v.IsTemplate);
        }

        [Fact]
        public void Loader_StartsPluginWithButton_CommandRefusesWithoutAccess()
        {
            UIControlledApplication.ResetRibbon();
            var plugin = new CreateSectionsApp();
            Assert.Equal("create-sections", plugin.PluginId);
            // A context with just the plugin id grants no access; adding create-sections lets
            // startup succeed with one button.
            Assert.Equal(Result.Failed, plugin.OnStartup(new UIControlledApplication(), new TestPluginContext("create-sections")));
            Assert.Equal(Result.Succeeded, plugin.OnStartup(new UIControlledApplication(), new TestPluginContext("create-sections", "create-sections")));
            var button = Assert.IsType<PushButton>(new UIControlledApplication().GetRibbonPanels("QuaviBex").SelectMany(p => p.GetItems()).Single());
            Assert.Equal(typeof(CreateSectionsCommand).FullName, button.ClassName);

            // Registered without the access, the command cancels and its message names
            // create-sections.
            TestPluginContext.Register(typeof(CreateSectionsApp), "create-sections");
            string message = null;
            Assert.Equal(Result.Cancelled, new CreateSectionsCommand().Execute(new ExternalCommandData(_app), ref message, new ElementSet()));
            Assert.Contains("create-sections", message);
        }
    }
}
