/*
 * Revit external command that opens a single modeless window and, on its requests, creates section
 * views for walls, structural columns and beams. It can also put those views on new sheets and add
 * schedules duplicated from named source schedules. Execute checks plugin access and the active
 * document, then ShowModelessWindow either reactivates the open window or builds a new window,
 * external-event handler and external event. These three live in static fields shared by every
 * invocation of the command and are cleared together when the window closes. RunCreation does the
 * model work: it gathers elements, resolves the default section type and the schedule sources
 * once, then builds every view, sheet and schedule inside one transaction. View, sheet and
 * schedule names come from templates whose <Parameter> placeholders are filled by
 * BuildStringFromTemplate.
 */
using System;
using System.Windows.Interop;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.Attributes;
using QuaviBex.Abstractions;
using QuaviBex.RevitCommon;
namespace CreateSections
{
    /// <summary>
    /// Manual mode means Revit opens no transaction around Execute; RunCreation starts and commits
    /// its own.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CreateSectionsCommand : IExternalCommand
    {
        private const double mm = 1.0 / 304.8;
        /// <summary>
        /// One window, handler and event per session: they are created together in
        /// ShowModelessWindow and nulled together by the window's Closed handler, so either all
        /// three are set or none are.
        /// </summary>
        private static CreateSectionsWindow _modelessWindow;
        private static CreateSectionsExternalEventHandler _modelessHandler;
        private static Autodesk.Revit.UI.ExternalEvent _modelessEvent;

        /// <summary>
        /// A missing (null) template counts as enabled, so the matching view is still created with
        /// fallback settings; only an explicit Enabled = false skips it.
        /// </summary>
        private static bool TemplateEnabled(TemplateWithOffsets tpl)
        {
            return tpl?.Enabled ?? true;
        }

        // === ВХОД В КОМАНДУ ===
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // The same title is used for both early-exit dialogs below.
            var windowTitle = PluginVersionInfo.FormatWindowTitle("Create Sections", typeof(CreateSectionsCommand).Assembly);
            // Access is checked before anything touches the document; on refusal the text goes
            // both to the ref message and to a dialog, and the command ends as Cancelled.
            if (!QuaviBexRuntime.TryRequirePluginAccess(
                typeof(CreateSectionsCommand).Assembly,
                "create-sections",
                out _,
                out var accessMessage))
            {
                message = accessMessage;
                TaskDialog.Show(windowTitle, accessMessage);
                return Result.Cancelled;
            }

            var uiapp = data.Application;
            // ShowModelessWindow reads ActiveUIDocument.Document, so a missing active document
            // must be caught here rather than there.
            if (uiapp.ActiveUIDocument == null)
            {
                message = "Нет активного документа Revit.";
                TaskDialog.Show(windowTitle, message);
                return Result.Cancelled;
            }

            // Execute returns Succeeded as soon as the window is shown; no model change happens in
            // this call, only later through the external event.
            ShowModelessWindow(data.Application);
            return Result.Succeeded;
        }
        private static void ShowModelessWindow(UIApplication uiapp)
        {
            // A window that is still open is only brought to front. A closed window has already
            // nulled the fields, so it falls through and a fresh set is built.
            if (_modelessWindow != null && _modelessWindow.IsVisible)
            {
                _modelessWindow.Activate();
                return;
            }

            // The handler is bound to the document that is active when the window opens, not to
            // whatever document is active when the event later runs.
            var doc = uiapp.ActiveUIDocument.Document;
            _modelessHandler = new CreateSectionsExternalEventHandler(doc);
            // ExternalEvent.Create needs a valid API context, which Execute provides; the window
            // cannot create the event itself once it is running modelessly.
            _modelessEvent = ExternalEvent.Create(_modelessHandler);

            // The callback returns true only when the request was handed to the handler and the
            // event was raised. It returns false after the window has closed or when Raise throws.
            _modelessWindow = new CreateSectionsWindow(
                doc,
                selection =>
                {
                    // Guards calls that arrive after the Closed handler has cleared the statics.
                    if (_modelessHandler == null || _modelessEvent == null)
                    {
                        return false;
                    }

                    // The selection is passed to the handler before Raise so it is already in
                    // place when Revit runs the event.
                    _modelessHandler.Request(selection);
                    try
                    {
                        _modelessEvent.Raise();
                        return true;
                    }
                    catch (Exception ex)
                    {
                        // Raise failures are reported to the user and turned into a false result
                        // instead of escaping into the window's code.
                        TaskDialog.Show("Create Sections", ex.Message);
                        return false;
                    }
                });

            // The window needs the handler's callback at construction, and the handler needs the
            // window, so the handler gets its reference only after the window exists.
            _modelessHandler.SetWindow(_modelessWindow);

            // Making Revit's main window the WPF owner keeps this window above Revit and minimizes
            // it together with Revit.
            var helper = new WindowInteropHelper(_modelessWindow)
            {
                Owner = uiapp.MainWindowHandle
            };

            // Clearing the handler's window reference and all three statics makes the next Execute
            // build a fresh set. Any callback still pending returns false.
            _modelessWindow.Closed += (s, a) =>
            {
                if (_modelessHandler != null)
                {
                    _modelessHandler.SetWindow(null);
                }
                _modelessWindow = null;
                _modelessHandler = null;
                _modelessEvent = null;
            };

            // Show, not ShowDialog, keeps the window modeless, so Execute returns while it stays
            // open.
            _modelessWindow.Show();
        }

        /// <summary>
        /// Returns Cancelled with a message when there is no document or no options, or nothing is
        /// selected. It returns Failed when the project has no section view type, and Succeeded
        /// otherwise. The message stays empty on success and when the user cancels picking.
        /// </summary>
        internal static Result RunCreation(UIApplication uiapp, UserSelection opts, out string message)
        {
            message = string.Empty;
            if (uiapp == null || uiapp.ActiveUIDocument == null)
            {
                message = "Нет активного документа Revit.";
                return Result.Cancelled;
            }
            if (opts == null)
            {
                message = "Не заданы параметры создания разрезов.";
                return Result.Cancelled;
            }

            UIDocument uidoc = uiapp.ActiveUIDocument;
            Document doc = uidoc.Document;

            // Сбор элементов
            var selectedIds = uidoc.Selection.GetElementIds();
            // With an empty pre-selection the user picks elements through the wall/column/beam
            // filter. Pressing Escape raises OperationCanceledException, which ends the run as
            // Cancelled.
            if (selectedIds == null || selectedIds.Count == 0)
            {
                try
                {
                    selectedIds = new HashSet<ElementId>(
                        uidoc.Selection.PickObjects(
                            ObjectType.Element,
                            new CatFilterWallsColumnsBeams(),
                            "Выберите стены/колонны/балки"
                        ).Select(p => p.ElementId)
                    );
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            }
            // Covers a pick that was confirmed without choosing anything.
            if (selectedIds == null || selectedIds.Count == 0)
            {
                message = "Не выбрано ни одного подходящего элемента.";
                return Result.Cancelled;
            }

            // Проверка семейства
            var sectionTypeId = GetViewFamilyTypeId(doc, ViewFamily.Section);
            if (sectionTypeId == ElementId.InvalidElementId)
            {
                message = "В проекте не найден ViewFamilyType для ViewFamily.Section.";
                return Result.Failed;
            }

            // Counts created views and also duplicated schedules, and the total is shown in the
            // final dialog.
            int createdViews = 0;

            // Used sheet numbers are read only when sheets are requested. The later null-forgiving
            // uses sit inside CreateSheets branches only.
            var sheetsNumbers = opts.CreateSheets ? SheetUtils.GetUsedNumericSheetNumbers(doc) : null;
            // Source schedules are looked up once per run and shared across all elements. When
            // schedules are off, an empty case-insensitive map keeps later calls uniform.
            var scheduleSourceCache = opts.CreateSchedules ? ResolveScheduleTemplates(doc, opts.ScheduleRules) : new Dictionary<string, ViewSchedule>(StringComparer.OrdinalIgnoreCase);

            // All elements share one transaction. If an exception escapes the loop, the
            // transaction is disposed uncommitted and Revit rolls back everything made so far.
            using (Transaction tx = new Transaction(doc, "Create sections by elements"))
            {
                tx.Start();

                // A pre-selection is not passed through the pick filter, so elements of other
                // kinds reach this loop and fall through every branch without producing anything.
                foreach (var id in selectedIds)
                {
                    var e = doc.GetElement(id);
                    if (e is Wall wall)
                    {
                        // Without sheets, the whole wall set comes from one call with the default
                        // section type and the "F" marker, and its return value adds to the count.
                        if (!opts.CreateSheets)
                        {
                            if (opts.Common.DoFormwork)
                            {
                                createdViews += WallViews.CreateWallSet(
                                    doc, sectionTypeId,
                                    wall,
                                    new TripleTemplates { Along = opts.Common.FW.Along, Across = opts.Common.FW.Across, Plan = opts.Common.FW.Plan },
                                    "F");
                            }
                        }
                        else
                        {
                            // The sheet is made only in the formwork branch, so schedules also
                            // need DoFormwork; with it off, the wall yields nothing in sheet mode.
                            ViewSheet? sheet = null;

                            if (opts.Common.DoFormwork)
                            {
                                var createdFormworkViews = new List<View>();
                                var viewportTypes = new Dictionary<ElementId, ElementId>();
                                // Vertices are computed once and shared by all three views of this
                                // wall.
                                var vertsF = GeomVerts.GetWorldVertices(wall);
                                if (TemplateEnabled(opts.Common.FW.Along))
                                {
                                    // Uses the template's section type or the default, and the
                                    // template's name or a fallback built from the element id. For
                                    // example, wall id 12345 gives a name starting "W12345_F_".
                                    var v = WallViews.CreateWallAlong(doc, ResolveSectionTypeId(doc, opts.Common.FW.Along, sectionTypeId), wall, BuildViewName(wall, opts.Common.FW.Along, $"W{wall.Id.ValueToLong()}_F_Вдоль"), opts.Common.FW.Along, vertsF);
                                    // A null view is skipped: it is neither placed on the sheet
                                    // nor counted, and it gets no template or viewport type.
                                    if (v != null)
                                    {
                                        createdFormworkViews.Add(v);
                                        RegisterViewportType(viewportTypes, v, opts.Common.FW.Along);
                                        Utilits.TryApplyTemplate(v, opts.Common.FW.Along.TemplateId);
                                    }
                                }
                                if (TemplateEnabled(opts.Common.FW.Across))
                                {
                                    var v = WallViews.CreateWallAcross(doc, ResolveSectionTypeId(doc, opts.Common.FW.Across, sectionTypeId), wall, BuildViewName(wall, opts.Common.FW.Across, $"W{wall.Id.ValueToLong()}_F_Поперек"), opts.Common.FW.Across, 0, vertsF);
                                    if (v != null)
                                    {
                                        createdFormworkViews.Add(v);
                                        RegisterViewportType(viewportTypes, v, opts.Common.FW.Across);
                                        Utilits.TryApplyTemplate(v, opts.Common.FW.Across.TemplateId);
                                    }
                                }
                                if (TemplateEnabled(opts.Common.FW.Plan))
                                {
                                    var v = WallViews.CreateWallPlan(doc, ResolveSectionTypeId(doc, opts.Common.FW.Plan, sectionTypeId), wall, BuildViewName(wall, opts.Common.FW.Plan, $"W{wall.Id.ValueToLong()}_F_Горизонт"), opts.Common.FW.Plan, 50.0, vertsF);
                                    if (v != null)
                                    {
                                        createdFormworkViews.Add(v);
                                        RegisterViewportType(viewportTypes, v, opts.Common.FW.Plan);
                                        Utilits.TryApplyTemplate(v, opts.Common.FW.Plan.TemplateId);
                                    }
                                }

                                // Takes the smallest free numeric sheet number from the set read
                                // at the start of the run.
                                var sheetNumber = SheetUtils.GetMinimalAvailableSheetNumber(sheetsNumbers!);
                                // Walls use the aligned sheet builder with extra layout arguments;
                                // columns and beams use the plain CreateSheetWithViews. Views
                                // without an entry in viewportTypes get no specific viewport type
                                // from this code.
                                sheet = Utilits.CreateSheetWithViewsAligned(
                                    doc,
                                    opts.TitleblockTypeId,
                                    createdFormworkViews,
                                    sheetNumber,
                                    BuildSheetName(wall, opts.SheetNameTemplate, $"Стена {wall.Id.ValueToLong()} — Разрезы"),
                                    viewportTypes,
                                    420.0,
                                    297.0,
                                    5.0,
                                    5.0);

                                // Sheet parameters are applied after the sheet and its viewports
                                // exist.
                                Utilits.ApplySheetParameters(sheet, opts.SheetParameters);
                                // Only views that were actually created are counted, not the
                                // enabled templates.
                                createdViews += createdFormworkViews.Count;
                            }

                            if (opts.CreateSchedules && sheet != null)
                            {
                                var schedules = MakeSchedulesForElement(doc, wall, opts.ScheduleRules, opts.ScheduleParameters, scheduleSourceCache);
                                // Wall schedules are anchored to the sheet's top-right with a 5.0
                                // argument. Columns and beams use the plain placement.
                                Utilits.PlaceSchedulesOnSheetAnchoredTopRight(doc, sheet, schedules, 5.0);
                                createdViews += schedules.Count;
                            }
                        }
                    }
                    else if (e is FamilyInstance fi && fi.StructuralType == StructuralType.Column)
                    {
                        if (!opts.CreateSheets)
                        {
                            if (opts.Common.DoFormwork)
                            {
                                createdViews += ColumnViews.CreateColumnSet(
                                    doc, sectionTypeId, fi,
                                    new TripleTemplates { Along = opts.Common.FW.Along, Across = opts.Common.FW.Across, Plan = opts.Common.FW.Plan },
                                    "F");
                            }
                        }
                        else
                        {
                            ViewSheet? colSheet = null;

                            if (opts.Common.DoFormwork)
                            {
                                var createdFormworkViews = new List<View>();
                                var viewportTypes = new Dictionary<ElementId, ElementId>();
                                var vertsF = GeomVerts.GetWorldVertices(fi);
                                if (TemplateEnabled(opts.Common.FW.Along))
                                {
                                    // For columns, the Along template drives the side view, Across
                                    // the cross-section and Plan the top plan.
                                    var v = ColumnViews.CreateColumnSide(doc, ResolveSectionTypeId(doc, opts.Common.FW.Along, sectionTypeId), fi, BuildViewName(fi, opts.Common.FW.Along, $"C{fi.Id.ValueToLong()}_F_Боковой"), opts.Common.FW.Along, vertsF);
                                    if (v != null)
                                    {
                                        createdFormworkViews.Add(v);
                                        RegisterViewportType(viewportTypes, v, opts.Common.FW.Along);
                                        Utilits.TryApplyTemplate(v, opts.Common.FW.Along.TemplateId);
                                    }
                                }
                                if (TemplateEnabled(opts.Common.FW.Across))
                                {
                                    var v = ColumnViews.CreateColumnPlan(doc, ResolveSectionTypeId(doc, opts.Common.FW.Across, sectionTypeId), fi, BuildViewName(fi, opts.Common.FW.Across, $"C{fi.Id.ValueToLong()}_F_Сечение"), opts.Common.FW.Across, vertsF);
                                    if (v != null)
                                    {
                                        createdFormworkViews.Add(v);
                                        RegisterViewportType(viewportTypes, v, opts.Common.FW.Across);
                                        Utilits.TryApplyTemplate(v, opts.Common.FW.Across.TemplateId);
                                    }
                                }
                                if (TemplateEnabled(opts.Common.FW.Plan))
                                {
                                    var v = ColumnViews.CreateColumnPlanTop(doc, ResolveSectionTypeId(doc, opts.Common.FW.Plan, sectionTypeId), fi, BuildViewName(fi, opts.Common.FW.Plan, $"C{fi.Id.ValueToLong()}_F_Горизонт"), opts.Common.FW.Plan, vertsF);
                                    if (v != null)
                                    {
                                        createdFormworkViews.Add(v);
                                        RegisterViewportType(viewportTypes, v, opts.Common.FW.Plan);
                                        Utilits.TryApplyTemplate(v, opts.Common.FW.Plan.TemplateId);
                                    }
                                }

                                // Column and beam sheets take their numbers the same way as wall
                                // sheets.
                                var sheetNumber = SheetUtils.GetMinimalAvailableSheetNumber(sheetsNumbers!);
                                colSheet = Utilits.CreateSheetWithViews(
                                    doc,
                                    opts.TitleblockTypeId,
                                    createdFormworkViews,
                                    sheetNumber,
                                    BuildSheetName(fi, opts.SheetNameTemplate, $"Колонна {fi.Id.ValueToLong()} — Разрезы"),
                                    viewportTypes);
                                Utilits.ApplySheetParameters(colSheet, opts.SheetParameters);
                                createdViews += createdFormworkViews.Count;
                            }

                            if (opts.CreateSchedules && colSheet != null)
                            {
                                var schedules = MakeSchedulesForElement(doc, fi, opts.ScheduleRules, opts.ScheduleParameters, scheduleSourceCache);
                                Utilits.PlaceSchedulesOnSheet(doc, colSheet, schedules);
                                createdViews += schedules.Count;
                            }
                        }
                    }
                    else if (e is FamilyInstance beam && (beam.StructuralType == StructuralType.Beam || Utilits.IsBeamLike(beam)))
                    {
                        if (!opts.CreateSheets)
                        {
                            if (opts.Common.DoFormwork)
                            {
                                createdViews += BeamViews.CreateBeamSet(
                                    doc, sectionTypeId, beam,
                                    new TripleTemplates { Along = opts.Common.FW.Along, Across = opts.Common.FW.Across, Plan = opts.Common.FW.Plan },
                                    "F");
                            }
                        }
                        else
                        {
                            ViewSheet? beamSheet = null;

                            if (opts.Common.DoFormwork)
                            {
                                var createdFormworkViews = new List<View>();
                                var viewportTypes = new Dictionary<ElementId, ElementId>();
                                var vertsF = GeomVerts.GetWorldVertices(beam);
                                if (TemplateEnabled(opts.Common.FW.Along))
                                {
                                    // For beams, Along drives the lengthwise section, Across the
                                    // cut and Plan the horizontal view, with the same fallback
                                    // names as walls but a "B" prefix.
                                    var v = BeamViews.CreateBeamAlong(doc, ResolveSectionTypeId(doc, opts.Common.FW.Along, sectionTypeId), beam, BuildViewName(beam, opts.Common.FW.Along, $"B{beam.Id.ValueToLong()}_F_Вдоль"), opts.Common.FW.Along, vertsF);
                                    if (v != null)
                                    {
                                        createdFormworkViews.Add(v);
                                        RegisterViewportType(viewportTypes, v, opts.Common.FW.Along);
                                        Utilits.TryApplyTemplate(v, opts.Common.FW.Along.TemplateId);
                                    }
                                }
                                if (TemplateEnabled(opts.Common.FW.Across))
                                {
                                    var v = BeamViews.CreateBeamCut(doc, ResolveSectionTypeId(doc, opts.Common.FW.Across, sectionTypeId), beam, BuildViewName(beam, opts.Common.FW.Across, $"B{beam.Id.ValueToLong()}_F_Сечение"), opts.Common.FW.Across, 0, vertsF);
                                    if (v != null)
                                    {
                                        createdFormworkViews.Add(v);
                                        RegisterViewportType(viewportTypes, v, opts.Common.FW.Across);
                                        Utilits.TryApplyTemplate(v, opts.Common.FW.Across.TemplateId);
                                    }
                                }
                                if (TemplateEnabled(opts.Common.FW.Plan))
                                {
                                    var v = BeamViews.CreateBeamPlan(doc, ResolveSectionTypeId(doc, opts.Common.FW.Plan, sectionTypeId), beam, BuildViewName(beam, opts.Common.FW.Plan, $"B{beam.Id.ValueToLong()}_F_Горизонт"), opts.Common.FW.Plan, 50.0, vertsF);
                                    if (v != null)
                                    {
                                        createdFormworkViews.Add(v);
                                        RegisterViewportType(viewportTypes, v, opts.Common.FW.Plan);
                                        Utilits.TryApplyTemplate(v, opts.Common.FW.Plan.TemplateId);
                                    }
                                }

                                var sheetNumber = SheetUtils.GetMinimalAvailableSheetNumber(sheetsNumbers!);
                                beamSheet = Utilits.CreateSheetWithViews(
                                    doc,
                                    opts.TitleblockTypeId,
                                    createdFormworkViews,
                                    sheetNumber,
                                    BuildSheetName(beam, opts.SheetNameTemplate, $"Балка {beam.Id.ValueToLong()} — Разрезы"),
                                    viewportTypes);

                                Utilits.ApplySheetParameters(beamSheet, opts.SheetParameters);
                                createdViews += createdFormworkViews.Count;
                            }

                            if (opts.CreateSchedules && beamSheet != null)
                            {
                                var schedules = MakeSchedulesForElement(doc, beam, opts.ScheduleRules, opts.ScheduleParameters, scheduleSourceCache);
                                Utilits.PlaceSchedulesOnSheet(doc, beamSheet, schedules);
                                createdViews += schedules.Count;
                            }
                        }
                    }
                }

                // One commit for all elements, so a partly processed selection is never kept on
                // its own.
                tx.Commit();
            }

            // The dialog is shown even when the total is zero.
            TaskDialog.Show("Готово", $"Создано видов: {createdViews}");
            return Result.Succeeded;
        }

        /// <summary>
        /// The pick filter accepts walls, family instances typed as column or beam, and any family
        /// instance in the Structural Framing category. AllowReference is false, so only whole
        /// elements can be picked.
        /// </summary>
        private class CatFilterWallsColumnsBeams : ISelectionFilter
        {
            public bool AllowElement(Element e)
            {
                if (e is Wall) return true;
                if (e is FamilyInstance fi)
                {
                    // Колонны
                    if (fi.StructuralType == StructuralType.Column) return true;
                    // Балки
                    if (fi.StructuralType == StructuralType.Beam) return true;
                    var cat = fi.Category;
                    // Built-in category ids equal their enum values, so comparing the long id with
                    // the cast enum identifies Structural Framing.
                    if (cat != null && cat.Id.ValueToLong() == (long)BuiltInCategory.OST_StructuralFraming) return true;
                }
                return false;
            }
            public bool AllowReference(Reference r, XYZ p) => false;
        }

        /// <summary>
        /// Returns the first matching type in collector order, or InvalidElementId when the project
        /// has none of that family.
        /// </summary>
        private static ElementId GetViewFamilyTypeId(Document doc, ViewFamily vf)
        {
            var type = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .FirstOrDefault(t => t.ViewFamily == vf);
            return type?.Id ?? ElementId.InvalidElementId;
        }

        /// <summary>
        /// The template's type is used only if it names an existing ViewFamilyType of the Section
        /// family. A missing, invalid or non-section type falls back, so a plan type set on a
        /// template still yields a section.
        /// </summary>
        internal static ElementId ResolveSectionTypeId(Document doc, TemplateWithOffsets? tpl, ElementId fallback)
        {
            var templateTypeId = tpl?.ViewFamilyTypeId ?? ElementId.InvalidElementId;
            if (templateTypeId == ElementId.InvalidElementId)
            {
                return fallback;
            }

            if (doc?.GetElement(templateTypeId) is not ViewFamilyType vft || vft.ViewFamily != ViewFamily.Section)
            {
                return fallback;
            }

            return templateTypeId;
        }

        internal static string BuildViewName(Element element, TemplateWithOffsets? tpl, string fallback)
        {
            return BuildStringFromTemplate(element, tpl?.ViewNameTemplate, fallback);
        }

        /// <summary>
        /// Maps a view id to the viewport type chosen in its template. A null argument or an
        /// invalid viewport type adds nothing, and a second registration for the same view
        /// overwrites the first.
        /// </summary>
        private static void RegisterViewportType(IDictionary<ElementId, ElementId> target, View? view, TemplateWithOffsets? tpl)
        {
            if (target == null || view == null || tpl == null)
            {
                return;
            }

            var viewportTypeId = tpl.ViewportTypeId;
            if (viewportTypeId == ElementId.InvalidElementId)
            {
                return;
            }

            target[view.Id] = viewportTypeId;
        }

        /// <summary>
        /// For each rule, the named source schedule is duplicated with its string filter retargeted
        /// to a value derived from the element. The copy is then renamed and given the schedule
        /// parameters. Rules lacking a source or filter field name are skipped, and an unknown
        /// source name produces nothing.
        /// </summary>
        private static List<ViewSchedule> MakeSchedulesForElement(
            Document doc,
            Element element,
            IEnumerable<ScheduleRule> rules,
            IEnumerable<ScheduleParameterValue> scheduleParameters,
            IDictionary<string, ViewSchedule> sourceSchedules)
        {
            var created = new List<ViewSchedule>();
            if (rules == null)
            {
                return created;
            }

            foreach (var rule in rules)
            {
                if (rule == null || string.IsNullOrWhiteSpace(rule.SourceName) || string.IsNullOrWhiteSpace(rule.FilterFieldName))
                {
                    continue;
                }

                // The raw FilterValue is both template and fallback. "<Mark>" on an element whose
                // Mark is "W-1" gives "W-1"; if Mark is missing the placeholder becomes empty, the
                // result is blank, and the literal "<Mark>" is used.
                string filterValue = BuildStringFromTemplate(element, rule.FilterValue, rule.FilterValue);

                if (sourceSchedules != null && sourceSchedules.TryGetValue(rule.SourceName, out var existingSchedule))
                {
                    var duplicated = Utilits.DuplicateAndRetargetExistingStringFilter(doc, existingSchedule, rule.FilterFieldName, filterValue);
                    if (duplicated != null)
                    {
                        // Falls back to the duplicate's own name, so a blank template leaves the
                        // name the duplication produced.
                        string newName = BuildStringFromTemplate(element, rule.ViewNameTemplate, duplicated.Name);
                        if (!string.IsNullOrWhiteSpace(newName))
                        {
                            duplicated.Name = newName;
                        }

                        Utilits.ApplyScheduleParameters(duplicated, scheduleParameters);
                        created.Add(duplicated);
                    }
                }
            }

            return created;
        }

        /// <summary>
        /// Maps each distinct source name used by the rules to a non-template schedule of that
        /// name. Names are compared case-insensitively, and the map is empty when doc, rules or
        /// names are missing.
        /// </summary>
        private static Dictionary<string, ViewSchedule> ResolveScheduleTemplates(
            Document doc,
            IEnumerable<ScheduleRule> rules)
        {
            var result = new Dictionary<string, ViewSchedule>(StringComparer.OrdinalIgnoreCase);
            if (doc == null || rules == null)
            {
                return result;
            }

            var sourceNames = new HashSet<string>(
                rules
                    .Where(rule => !string.IsNullOrWhiteSpace(rule?.SourceName))
                    .Select(rule => rule!.SourceName!),
                StringComparer.OrdinalIgnoreCase);

            if (sourceNames.Count == 0)
            {
                return result;
            }

            foreach (var schedule in new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>())
            {
                if (schedule.IsTemplate)
                {
                    continue;
                }

                // Names the rules do not use are skipped, and among schedules whose names match
                // ignoring case, the first in collector order is kept.
                if (!sourceNames.Contains(schedule.Name) || result.ContainsKey(schedule.Name))
                {
                    continue;
                }

                result.Add(schedule.Name, schedule);
            }

            return result;
        }
        private static string BuildSheetName(Element element, string? template, string fallback)
            => BuildStringFromTemplate(element, template, fallback);
        /// <summary>
        /// Replaces each &lt;Name&gt; placeholder with that parameter's value on the element: text
        /// parameters through AsString, others through AsValueString, which is the
        /// display-formatted value. An unknown name, an empty name or a read error gives an empty
        /// string.
        /// </summary>
        internal static string BuildStringFromTemplate(Element element, string? template, string fallback = "")
        {
            if (element == null)
            {
                return fallback;
            }

            if (string.IsNullOrWhiteSpace(template))
            {
                return fallback;
            }

            // The pattern excludes angle brackets inside a placeholder, so in "<<A>>" only the
            // inner "<A>" is replaced and the outer brackets stay.
            var result = System.Text.RegularExpressions.Regex.Replace(
                template,
                "<([^<>]+)>",
                match =>
                {
                    // Trimming lets "< Mark >" match Mark, while "< >" trims to empty and is
                    // simply removed.
                    var name = match.Groups[1].Value.Trim();
                    if (string.IsNullOrEmpty(name))
                    {
                        return string.Empty;
                    }

                    try
                    {
                        var p = element.LookupParameter(name);
                        if (p == null)
                        {
                            return string.Empty;
                        }

                        return p.StorageType == StorageType.String
                            ? p.AsString() ?? string.Empty
                            : p.AsValueString() ?? string.Empty;
                    }
                    catch
                    {
                        return string.Empty;
                    }
                });

            // The fallback applies only when the whole result is blank. For example, "Wall <Mark>"
            // with Mark missing returns "Wall " with a trailing space, not the fallback.
            return string.IsNullOrWhiteSpace(result) ? fallback : result;
        }
    }
}
