/*
 * External event handler that replaces the values of the selected DirectShapes with their mean,
 * computed separately for ParamName and for ExtraParamName. The mean is written through the shared
 * temporary store, not set on Revit parameters here. After the means are stored, the existing
 * TextNotes of those shapes are updated in one transaction, and a dialog lists each mean with the
 * number of values it came from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace LiraResultsViewer
{
    /// <summary>
    /// Replaces the values of the selected DirectShapes with their mean value.
    /// The mean is kept only as a temporary value until the reset.
    /// </summary>
    internal sealed class AverageSelectedDirectShapesHandler : IExternalEventHandler
    {
        private readonly TemporaryReinforcementValueStore _temporaryValues;
        private readonly ReinforcementValueResolver _valueResolver;

        /// <summary>
        /// Creates an external handler for averaging selected results.
        /// </summary>
        /// <param name="temporaryValues">Temporary value storage shared with other plugin handlers.</param>
        public AverageSelectedDirectShapesHandler(TemporaryReinforcementValueStore temporaryValues)
        {
            // The store is required because the means are written to it, so a null store fails at
            // construction.
            _temporaryValues = temporaryValues ?? throw new ArgumentNullException(nameof(temporaryValues));
            _valueResolver = new ReinforcementValueResolver(temporaryValues);
        }

        public string ParamName { get; set; }
        public string ExtraParamName { get; set; }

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
                if (activeView == null || activeView.IsTemplate || string.IsNullOrWhiteSpace(ParamName))
                    return;

                // Selected elements that are not DirectShapes are dropped. OfType also drops any
                // null result of GetElement.
                List<DirectShape> shapes = uiDoc.Selection.GetElementIds()
                    .Select(id => doc.GetElement(id))
                    .OfType<DirectShape>()
                    .ToList();
                if (shapes.Count == 0)
                {
                    TaskDialog.Show("Просмотр результатов", "Выберите результатные DirectShape.");
                    return;
                }

                string message = $"Усреднено элементов: {shapes.Count}";
                int averaged = 0;
                // The main name and the extra name are handled in that order, and a blank name is
                // skipped.
                foreach (string parameterName in new[] { ParamName, ExtraParamName })
                {
                    if (string.IsNullOrWhiteSpace(parameterName))
                        continue;

                    // Shapes without a value for this name are left out of the mean but still
                    // receive it below. Example: values 2, 4 and none give a mean of 3, which is
                    // written to all three shapes.
                    List<double> values = shapes
                        .Select(shape => _valueResolver.GetValue(doc, shape, parameterName))
                        .Where(value => value.HasValue)
                        .Select(value => value.Value)
                        .ToList();
                    if (values.Count == 0)
                        continue;

                    // values is not empty at this point, so Average cannot throw.
                    double mean = values.Average();
                    foreach (DirectShape shape in shapes)
                        _temporaryValues.SetValue(doc, shape, parameterName, mean);

                    // averaged counts parameter names that received a mean, not shapes; the number
                    // of shapes is already in the message.
                    averaged++;
                    message += $"\n{parameterName}: {mean:0.00} (из {values.Count})";
                }

                // When no name yielded any value, nothing has been written, so the method stops
                // before opening a transaction.
                if (averaged == 0)
                {
                    TaskDialog.Show("Просмотр результатов", "У выбранных элементов нет значений параметра.");
                    return;
                }

                ResultsTextNoteUpdateReport textNoteReport;
                // The SetValue calls above run before this transaction. Inside it, only notes that
                // already exist are updated; none are created or removed.
                using (Transaction tx = new Transaction(doc, "Просмотр результатов — усреднение"))
                {
                    tx.Start();
                    textNoteReport = new ResultsTextNoteService(doc, activeView, _valueResolver)
                        .UpdateExistingNotes(shapes, ParamName, ExtraParamName);
                    tx.Commit();
                }

                message += $"\nОбновлено подписей: {textNoteReport.Updated}";
                TaskDialog.Show("Просмотр результатов", message);
            }
            catch (Exception ex)
            {
                // Any exception is shown in a dialog instead of propagating to Revit.
                TaskDialog.Show("Просмотр результатов — ошибка", ex.Message);
            }
        }

        public string GetName()
        {
            return "Lira Results — Average selected DirectShapes";
        }
    }
}
