/*
 * Hide and Show buttons both turn the selected scale row into a numeric band, store it with the
 * chosen parameter names on a visibility handler, and then raise that handler's external event.
 * The band comes from the regular rows sorted by AreaSum. A row's range runs from the previous
 * row's AreaSum up to its own, and the overflow row covers everything above the largest AreaSum.
 */
using Autodesk.Revit.UI;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace LiraResultsViewer
{
    public partial class ResultsViewControl
    {
        private readonly HideByRowHandler _hideHandler;
        private readonly ShowByRowHandler _showHandler;

        private readonly ExternalEvent _hideEvent;
        private readonly ExternalEvent _showEvent;

        private void HideSelectedBtn_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is raised when configuration fails, and the handler keeps whatever values it
            // held before.
            if (!TryConfigureVisibilityHandler(_hideHandler))
                return;

            _hideEvent.Raise();
        }

        private void ShowSelectedBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!TryConfigureVisibilityHandler(_showHandler))
                return;

            _showEvent.Raise();
        }

        private bool TryConfigureVisibilityHandler(VisibilityByScaleHandlerBase handler)
        {
            if (!TryGetSelectedParameterNames(out var primaryParameterName, out var secondaryParameterName))
                return false;

            if (!(ScaleList.SelectedItem is ScaleRow selectedRow))
            {
                MessageBox.Show("Выберите строку шкалы.", "Просмотр результатов");
                return false;
            }

            // Example: regular rows with AreaSum 3.9, 5.7 and 7.7. Selecting the 5.7 row gives
            // bounds 3.9 to 5.7, selecting the first row gives negative infinity to 3.9, and the
            // overflow row gives 7.7 to positive infinity.
            var normalRows = Scale
                .Where(row => !row.IsOverflow && row.Terms.Count > 0)
                .OrderBy(row => row.AreaSum)
                .ToList();

            if (normalRows.Count == 0)
            {
                MessageBox.Show("Нет обычных строк шкалы для определения порога.", "Просмотр результатов");
                return false;
            }

            double lowerBound;
            double upperBound;

            if (selectedRow.IsOverflow)
            {
                lowerBound = normalRows[normalRows.Count - 1].AreaSum;
                upperBound = double.PositiveInfinity;
            }
            else
            {
                var selectedIndex = normalRows.IndexOf(selectedRow);
                if (selectedIndex < 0)
                {
                    MessageBox.Show("Строка не найдена в шкале.", "Просмотр результатов");
                    return false;
                }

                lowerBound = selectedIndex == 0
                    ? double.NegativeInfinity
                    : normalRows[selectedIndex - 1].AreaSum;

                upperBound = normalRows[selectedIndex].AreaSum;
            }

            // These properties are set before Raise because the external event only asks Revit to
            // run the handler later.
            handler.ParamName = primaryParameterName;
            handler.ExtraParamName = secondaryParameterName;
            handler.LowerBound = lowerBound;
            handler.UpperBound = upperBound;
            return true;
        }
    }
}
