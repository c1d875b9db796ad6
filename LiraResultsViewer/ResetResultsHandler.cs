using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace LiraResultsViewer
{
    /// <summary>
    /// Removes the temporary values used by ApplyColorsHandler while preserving
    /// the original values returned by the Lira API.
    /// </summary>
    internal sealed class ResetResultsHandler : IExternalEventHandler
    {
        private readonly TemporaryReinforcementValueStore _temporaryValues;

        /// <summary>
        /// Resolves selected legacy or temporary values for restoring TextNotes.
        /// </summary>
        private readonly ReinforcementValueResolver _valueResolver;

        /// <summary>
        /// Scale taken from the results pane.
        /// If it is empty, the reset is not performed.
        /// </summary>
        public List<ScaleRowSnapshot> Scale { get; set; } = new List<ScaleRowSnapshot>();

        /// <summary>
        /// Color taken from the results pane for values above the scale
        /// maximum. Defaults to black when the plugin is used without its UI.
        /// </summary>
        public Color OverflowDbColor { get; set; } = new Color(0, 0, 0);

        /// <summary>
        /// Creates an external handler for resetting temporary results.
        /// </summary>
        /// <param name="temporaryValues">Temporary value storage shared with other plugin handlers.</param>
        public ResetResultsHandler(TemporaryReinforcementValueStore temporaryValues)
        {
            _temporaryValues = temporaryValues ?? throw new ArgumentNullException(nameof(temporaryValues));
            _valueResolver = new ReinforcementValueResolver(temporaryValues);
        }

        /// <summary>
        /// Primary plugin parameter to restore on elements and annotations.
        /// </summary>
        public string ParamName { get; set; }

        /// <summary>
        /// Secondary plugin parameter to restore on elements and annotations.
        /// </summary>
        public string ExtraParamName { get; set; }

        /// <summary>
        /// Clears temporary values, restores displayed maxima and reapplies current surface color.
        /// </summary>
        /// <param name="uiApp">Current Revit UI application context.</param>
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
                View activeView = uiDoc.ActiveView;
                if (activeView == null || activeView.IsTemplate
                    || string.IsNullOrWhiteSpace(ParamName))
                    return;
                // An empty scale returns before anything is cleared, so temporary values stay in
                // place.
                if (Scale == null || Scale.Count == 0)
                    return;

                // Unlike coloring, a missing solid fill does not stop the reset. Only recoloring
                // is skipped, and the message says so.
                ElementId solidFillId = ResultsGraphics.GetSolidFillPatternId(doc);

                // Collected before the transaction. Only these elements are recolored below.
                IList<Element> modelElements = new FilteredElementCollector(doc, activeView.Id)
                    .OfCategory(BuiltInCategory.OST_Entourage)
                    .WhereElementIsNotElementType()
                    .ToElements();


                // Must be collected before Clear, because afterwards no shape reports a temporary
                // value and no notes would be restored.
                List<DirectShape> shapesWithTemporaryValues = new FilteredElementCollector(doc, activeView.Id)
                    .OfClass(typeof(DirectShape))
                    .Cast<DirectShape>()
                    .Where(shape => _temporaryValues.HasTemporaryValue(
                        doc, shape, ParamName)
                        || _temporaryValues.HasTemporaryValue(
                            doc, shape, ExtraParamName))
                    .ToList();

                // Clearing happens outside the transaction, so a rollback below does not bring the
                // temporary values back. It also runs before the note update, so the resolver
                // returns the original values.
                int cleared = _temporaryValues.Clear(doc, ParamName, ExtraParamName);
                ScaleColorResolver colorResolver = new ScaleColorResolver(
                    Scale, OverflowDbColor);

                int recolored = 0;
                ResultsTextNoteUpdateReport textNoteReport;

                using (Transaction tx = new Transaction(doc, "Просмотр результатов — сброс"))
                {
                    tx.Start();

                    ResultsTextNoteService textNoteService = new ResultsTextNoteService(
                        doc, activeView, _valueResolver);
                    // Only notes of shapes that had temporary values are rewritten, now from the
                    // original values. Duplicate notes removed here are reported separately.
                    textNoteReport = textNoteService
                        .UpdateExistingNotes(
                            shapesWithTemporaryValues, ParamName, ExtraParamName);

                    if (solidFillId != ElementId.InvalidElementId)
                    {
                        foreach (Element element in modelElements)
                        {
                            // Uses the maximum after clearing, so colors return to the original
                            // values.
                            double? value = _valueResolver.GetMaximum(
                                doc, element, ParamName, ExtraParamName);
                            if (!value.HasValue)
                                continue;

                            ResultsGraphics.ApplySurfaceColor(
                                activeView, element.Id, solidFillId,
                                colorResolver.Resolve(value.Value));
                            recolored++;
                        }
                    }

                    tx.Commit();
                }

                string message =
                    "Сброс выполнен.\n" +
                    $"Очищено временных значений: {cleared}\n" +
                    $"Восстановлено подписей: {textNoteReport.Updated}\n" +
                    $"Удалено дубликатов подписей: {textNoteReport.RemovedDuplicates}\n" +
                    $"Раскрашено элементов: {recolored}";

                if (solidFillId == ElementId.InvalidElementId)
                    message += "\nРаскраска не обновлена: не найден шаблон Solid Fill.";

                TaskDialog.Show("Просмотр результатов", message);
            }
            catch (Exception ex)
            {
                TaskDialog.Show(
                    "Просмотр результатов — ошибка",
                    ex.Message);
            }
        }

        /// <summary>
        /// Returns the display name of the handler for the Revit UI.
        /// </summary>
        public string GetName()
        {
            return "Lira Results — Reset Results";
        }
    }
}
