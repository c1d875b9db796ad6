/*
 * External event handler that colors the DirectShapes visible in the active view by their result
 * value and then reports counts in a dialog. The caller sets ParamName, ExtraParamName, Scale and
 * the note options before raising the event, and Revit then calls Execute in API context. For each
 * shape, the resolver's GetMaximum value for the two parameter names chooses a scale color through
 * ScaleColorResolver, and a solid-fill surface override is applied. When notes are requested,
 * value TextNotes are synchronized in the same transaction.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace LiraResultsViewer
{
    /// <summary>
    /// Colors the result DirectShapes of the active view by the scale row of their value
    /// and, when requested, synchronizes their value TextNotes.
    /// </summary>
    internal sealed class ApplyColorsHandler : IExternalEventHandler
    {
        private readonly ReinforcementValueResolver _valueResolver;

        /// <summary>
        /// Creates an external handler for coloring results.
        /// </summary>
        /// <param name="temporaryValues">Temporary value storage shared with other plugin handlers.</param>
        public ApplyColorsHandler(TemporaryReinforcementValueStore temporaryValues)
        {
            // The resolver is built over the store passed in, and this handler only reads through
            // it, never writes.
            _valueResolver = new ReinforcementValueResolver(temporaryValues);
        }

        public string ParamName { get; set; }
        public string ExtraParamName { get; set; }

        /// <summary>
        /// Regular scale rows ordered by their area.
        /// </summary>
        public List<ScaleRowSnapshot> Scale { get; set; }

        /// <summary>
        /// Color for values above the last scale row.
        /// </summary>
        public Color OverflowDbColor { get; set; } = new Color(0, 0, 0);

        public bool CreateValueTextNotes { get; set; }
        public ElementId TextNoteTypeId { get; set; } = ElementId.InvalidElementId;

        public void Execute(UIApplication uiApp)
        {
            try
            {
                UIDocument uiDoc = uiApp.ActiveUIDocument;
                if (uiDoc == null)
                {
                    TaskDialog.Show("Просмотр результатов", "Нет активного документа.");
                    return;
                }

                Document doc = uiDoc.Document;
                View view = uiDoc.ActiveView;
                // A missing view, a view template or a blank parameter name ends silently, with no
                // dialog and no transaction.
                if (view == null || view.IsTemplate || string.IsNullOrWhiteSpace(ParamName))
                    return;
                // A null or empty scale also returns silently, because there are no rows to pick
                // colors from.
                if (Scale == null || Scale.Count == 0)
                    return;

                // The solid fill pattern is looked up before the transaction starts. Without it no
                // override can be drawn, so the method stops with a message.
                ElementId solidFillId = ResultsGraphics.GetSolidFillPatternId(doc);
                if (solidFillId == ElementId.InvalidElementId)
                {
                    TaskDialog.Show("Просмотр результатов", "Раскраска невозможна: не найден шаблон Solid Fill.");
                    return;
                }

                // Every DirectShape instance visible in the active view is processed, whatever its
                // category.
                IList<Element> directShapes = new FilteredElementCollector(doc, view.Id)
                    .OfClass(typeof(DirectShape))
                    .WhereElementIsNotElementType()
                    .ToElements();
                ScaleColorResolver colorResolver = new ScaleColorResolver(Scale, OverflowDbColor);

                int colored = 0;
                int withoutValue = 0;
                ResultsTextNoteReport textNoteReport = null;

                using (Transaction tx = new Transaction(doc, "Просмотр результатов — раскраска"))
                {
                    tx.Start();

                    // Shapes without a value are counted and keep their current overrides, and the
                    // others get a color. Example: 10 visible shapes with 3 lacking a value give 7
                    // colored and 3 without a value.
                    foreach (Element element in directShapes)
                    {
                        double? value = _valueResolver.GetMaximum(doc, element, ParamName, ExtraParamName);
                        if (!value.HasValue)
                        {
                            withoutValue++;
                            continue;
                        }

                        ResultsGraphics.ApplySurfaceColor(view, element.Id, solidFillId, colorResolver.Resolve(value.Value));
                        colored++;
                    }

                    // Note synchronization runs inside the same transaction. An exception there
                    // leaves the transaction uncommitted, so the coloring is rolled back as well.
                    if (CreateValueTextNotes)
                    {
                        textNoteReport = new ResultsTextNoteService(doc, view, _valueResolver)
                            .Synchronize(ParamName, ExtraParamName, TextNoteTypeId);
                    }

                    tx.Commit();
                }

                string message =
                    "Раскраска выполнена.\n" +
                    $"Раскрашено элементов: {colored}\n" +
                    $"Без значения параметра: {withoutValue}";
                // The report stays null when notes were not requested, so the note lines are added
                // only when they were.
                if (textNoteReport != null)
                {
                    message +=
                        $"\nПодписи: создано {textNoteReport.Created}, обновлено {textNoteReport.Updated}, удалено {textNoteReport.Removed}" +
                        $"\nНе параллельны виду: {textNoteReport.SkippedNotParallel}";
                }

                TaskDialog.Show("Просмотр результатов", message);
            }
            catch (Exception ex)
            {
                // Any exception, including one from the transaction, is shown in a dialog instead
                // of propagating to Revit.
                TaskDialog.Show("Просмотр результатов — ошибка", ex.Message);
            }
        }

        public string GetName()
        {
            return "Lira Results — Apply scale colors";
        }
    }
}
