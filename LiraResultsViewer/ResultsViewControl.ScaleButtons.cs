/*
 * Manages the editable scale in the pane. Rows are added, deleted and recoloured, and after each
 * add or delete the overflow row is moved back to the end; edits are then saved through the scale
 * state service as the last state. Apply and Reset copy the regular rows into a sorted snapshot
 * with the overflow colour and pass it, with the parameter names, to their handlers before raising
 * their external events. Average passes only the names. Scales can also be written to and read
 * from JSON files the user chooses, or saved to a shared file.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace LiraResultsViewer
{
    public partial class ResultsViewControl
    {
        // ---- Scale rows -------------------------------------------------

        private void AddDefaultScale()
        {
            // The starting scale is one regular row with spacing 200 and diameter 10, followed by
            // the overflow row that EnsureOverflowRow adds.
            var row = CreateSingleTermRow(200, 10, Colors.LightSkyBlue);
            Scale.Add(row);
            EnsureOverflowRow();
        }

        private static ScaleRow CreateSingleTermRow(int spacing, int diameter, Color color)
        {
            var row = new ScaleRow
            {
                Color = color
            };
            row.Terms.Add(new ScaleTerm
            {
                S = spacing,
                D = diameter
            });
            // RefreshComputed runs after the term is added, so whatever it derives sees the final
            // term list.
            row.RefreshComputed();
            return row;
        }

        private void AddBtn_Click(object sender, RoutedEventArgs e)
        {
            // Both combos must hold an int; if either is empty, the click does nothing.
            if (!(SCombo.SelectedItem is int spacing) ||
                !(DCombo.SelectedItem is int diameter))
            {
                return;
            }

            // The first regular row supplies the base term that a new two-term row starts with.
            var firstRow = System.Linq.Enumerable.FirstOrDefault(
                Scale,
                row => !row.IsOverflow && row.Terms.Count > 0);

            // With no regular row yet, the chosen spacing and diameter become a single-term row
            // instead.
            if (firstRow == null)
            {
                Scale.Add(CreateSingleTermRow(spacing, diameter, Colors.LightSkyBlue));
                EnsureOverflowRow();
                _scaleState.SaveLast(Scale);
                return;
            }

            // Only the first term of the first row is copied, into a new ScaleTerm, so the rows do
            // not share term objects. Example: a first row of 200/10 and combos set to 150/12 give
            // a new row with terms 200/10 and 150/12.
            var baseTerm = firstRow.Terms[0];
            var newRow = new ScaleRow();
            newRow.Terms.Add(new ScaleTerm
            {
                S = baseTerm.S,
                D = baseTerm.D
            });
            newRow.Terms.Add(new ScaleTerm
            {
                S = spacing,
                D = diameter
            });
            newRow.RefreshComputed();

            // The new row goes just before the overflow row so the overflow stays last. ToList is
            // needed because ObservableCollection has no FindIndex.
            var overflowIndex = System.Linq.Enumerable.ToList(Scale)
                .FindIndex(row => row.IsOverflow);

            if (overflowIndex >= 0)
                Scale.Insert(overflowIndex, newRow);
            else
                Scale.Add(newRow);

            EnsureOverflowRow();
            ScaleList.SelectedItem = newRow;
            _scaleState.SaveLast(Scale);
        }

        private void DeleteBtn_Click(object sender, RoutedEventArgs e)
        {
            var index = ScaleList.SelectedIndex;
            if (index < 0)
            {
                MessageBox.Show("Выберите строку для удаления.", "Просмотр результатов");
                return;
            }

            // Any row can be deleted, including the overflow row. EnsureOverflowRow then recreates
            // a black overflow row if regular rows remain, or leaves none.
            Scale.RemoveAt(index);
            EnsureOverflowRow();

            // Selection stays at the same position, clamped to the new end. Example: with three
            // rows, deleting index 2 leaves two rows and selects index 1; an empty scale clears
            // the selection.
            ScaleList.SelectedIndex = Scale.Count == 0
                ? -1
                : Math.Min(index, Scale.Count - 1);

            _scaleState.SaveLast(Scale);
        }

        // ---- Colors (per scale row) --------------------------------------

        private void PickColor(ScaleRow row)
        {
            // Called through PickColorCommand with the row bound to the clicked button; a null row
            // does nothing.
            if (row == null)
                return;

            using (var dialog = new System.Windows.Forms.ColorDialog())
            {
                dialog.AllowFullOpen = true;
                dialog.FullOpen = true;
                // Channels are copied one by one between the WPF and WinForms colour types, alpha
                // included, so the dialog opens on the row's current colour.
                dialog.Color = System.Drawing.Color.FromArgb(
                    row.Color.A,
                    row.Color.R,
                    row.Color.G,
                    row.Color.B);

                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return; // cancelled -> no changes

                row.Color = Color.FromArgb(
                    dialog.Color.A,
                    dialog.Color.R,
                    dialog.Color.G,
                    dialog.Color.B);

                // Only an accepted colour is saved as the last state.
                _scaleState.SaveLast(Scale);
            }
        }

        private void ApplyBtn_Click(object sender, RoutedEventArgs e)
        {
            // Names and snapshot are checked before any handler property changes, so a failed
            // check leaves the handler untouched.
            if (!TryGetSelectedParameterNames(
                    out var primaryParameterName,
                    out var secondaryParameterName))
            {
                return;
            }

            if (!TryBuildScaleSnapshot(
                    out System.Collections.Generic.List<ScaleRowSnapshot> scaleSnapshot,
                    out var overflowDbColor))
            {
                return;
            }

            _applyHandler.ParamName = primaryParameterName;
            _applyHandler.ExtraParamName = secondaryParameterName;
            _applyHandler.Scale = scaleSnapshot;
            _applyHandler.OverflowDbColor = overflowDbColor;
            // Only a checked box turns text notes on; unchecked and indeterminate both count as
            // off.
            _applyHandler.CreateValueTextNotes = UseValueTextCheck.IsChecked == true;

            if (_applyHandler.CreateValueTextNotes)
            {
                // With text notes on, a TextNote type must be selected or nothing is raised. With
                // them off, the type id is reset to InvalidElementId so no earlier type is left
                // behind.
                if (!(TextNoteTypeCombo.SelectedItem is TextNoteTypeOption textNoteType))
                {
                    MessageBox.Show(
                        "В активном документе не найден или не выбран типоразмер TextNote.",
                        "Просмотр результатов");
                    return;
                }

                _applyHandler.TextNoteTypeId = textNoteType.Id;
            }
            else
            {
                _applyHandler.TextNoteTypeId = Autodesk.Revit.DB.ElementId.InvalidElementId;
            }

            // Raise only queues the handler for Revit to run in its API context, which is why
            // every property above is set first.
            _applyEvent.Raise();
        }

        private void ResetBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!TryGetSelectedParameterNames(
                    out var primaryParameterName,
                    out var secondaryParameterName))
            {
                return;
            }

            if (!TryBuildScaleSnapshot(
                    out System.Collections.Generic.List<ScaleRowSnapshot> scaleSnapshot,
                    out var overflowDbColor))
            {
                return;
            }

            // Reset gets the same names, snapshot and overflow colour as Apply, but no text note
            // settings.
            _resetHandler.ParamName = primaryParameterName;
            _resetHandler.ExtraParamName = secondaryParameterName;
            _resetHandler.Scale = scaleSnapshot;
            _resetHandler.OverflowDbColor = overflowDbColor;

            _resetEvent.Raise();
        }

        private void AverageBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!TryGetSelectedParameterNames(
                    out var primaryParameterName,
                    out var secondaryParameterName))
            {
                return;
            }

            // Average needs only the parameter names, so it runs even with an empty scale.
            _averageHandler.ParamName = primaryParameterName;
            _averageHandler.ExtraParamName = secondaryParameterName;

            _averageEvent.Raise();
        }

        private bool TryBuildScaleSnapshot(
            out System.Collections.Generic.List<ScaleRowSnapshot> scaleSnapshot,
            out Autodesk.Revit.DB.Color overflowColor)
        {
            // The snapshot copies each regular row's Color and AreaSum into new objects sorted
            // ascending by AreaSum. Later edits to the list therefore do not change what a raised
            // handler receives.
            scaleSnapshot = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.OrderBy(
                    System.Linq.Enumerable.Select(
                        System.Linq.Enumerable.Where(Scale, row =>
                            !row.IsOverflow &&
                            row.Terms.Count > 0),
                        row => new ScaleRowSnapshot
                        {
                            Color = row.Color,
                            AreaSum = row.AreaSum
                        }),
                    row => row.AreaSum));

            // The last overflow row sets the overflow colour, or black when there is none. Only R,
            // G and B pass to the Revit colour, so alpha is dropped.
            var overflowRow = System.Linq.Enumerable.LastOrDefault(
                Scale,
                row => row.IsOverflow);
            var overflowWpfColor = overflowRow?.Color ?? Colors.Black;
            overflowColor = new Autodesk.Revit.DB.Color(
                overflowWpfColor.R,
                overflowWpfColor.G,
                overflowWpfColor.B);

            // Both outputs are filled even on failure; an empty snapshot shows a message and
            // returns false.
            if (scaleSnapshot.Count > 0)
                return true;

            MessageBox.Show(
                "Шкала пуста. Добавьте хотя бы одну строку.",
                "Просмотр результатов");
            return false;
        }

        /// <summary>
        /// Keeps at most one overflow row, located at the end of the list,
        /// and only while the scale has regular rows.
        /// </summary>
        private void EnsureOverflowRow()
        {
            // The first overflow row is the one kept, so its colour survives, and any further
            // overflow rows are removed.
            var overflow = System.Linq.Enumerable.FirstOrDefault(
                Scale,
                row => row.IsOverflow);

            var extraOverflowRows = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Skip(
                    System.Linq.Enumerable.Where(Scale, row => row.IsOverflow),
                    1));

            foreach (var row in extraOverflowRows)
                Scale.Remove(row);

            // Removing the kept row and adding it back moves it to the end. When overflow is null,
            // Remove finds nothing.
            Scale.Remove(overflow);

            var hasRegularRows = System.Linq.Enumerable.Any(
                Scale,
                row => !row.IsOverflow && row.Terms.Count > 0);
            // Without regular rows the overflow row stays removed, so an empty scale holds no rows
            // at all.
            if (!hasRegularRows)
                return;

            if (overflow == null)
            {
                // A missing overflow row is created black, matching the fallback colour in
                // TryBuildScaleSnapshot.
                overflow = new ScaleRow
                {
                    IsOverflow = true,
                    Color = Colors.Black
                };
                overflow.RefreshComputed();
            }

            Scale.Add(overflow);
        }

        // ---- Save / Load (JSON files on disk) ----------------------------

        private void SaveBtn_Click(object sender, RoutedEventArgs e)
        {
            // Only regular rows with terms count, so a scale holding only an overflow row is not
            // saved.
            if (!System.Linq.Enumerable.Any(
                    Scale,
                    row => !row.IsOverflow && row.Terms.Count > 0))
            {
                MessageBox.Show("Шкала пуста — сохранять нечего.", "Просмотр результатов");
                return;
            }

            using (var dialog = new System.Windows.Forms.SaveFileDialog())
            {
                dialog.Title = "Сохранить шкалу";
                dialog.Filter = "Lira шкала (*.json)|*.json|Все файлы (*.*)|*.*";
                dialog.DefaultExt = "json";
                dialog.AddExtension = true;
                dialog.FileName = "scale.json";

                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return;

                try
                {
                    // The file gets the DTO built from the whole collection, overflow row
                    // included.
                    ScaleStateService.Write(
                        dialog.FileName,
                        ScaleStateService.CreateDto(Scale));

                    MessageBox.Show("Шкала сохранена.", "Просмотр результатов");
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        "Ошибка при сохранении шкалы:\n" + ex.Message,
                        "Просмотр результатов");
                }
            }
        }

        private void LoadBtn_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new System.Windows.Forms.OpenFileDialog())
            {
                dialog.Title = "Загрузить шкалу";
                dialog.Filter = "Lira шкала (*.json)|*.json|Все файлы (*.*)|*.*";
                dialog.Multiselect = false;

                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return;

                try
                {
                    // Read and Apply run inside the try, so a bad file shows the exception message
                    // instead of escaping the click handler.
                    var dto = ScaleStateService.Read(dialog.FileName);
                    ScaleStateService.Apply(Scale, dto);

                    // Select last row (usually the overflow row).
                    ScaleList.SelectedIndex = Scale.Count - 1;

                    // The loaded scale also becomes the last state.
                    _scaleState.SaveLast(Scale);
                    MessageBox.Show("Шкала загружена.", "Просмотр результатов");
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        "Ошибка при загрузке шкалы:\n" + ex.Message,
                        "Просмотр результатов");
                }
            }
        }

        private void SaveScaleBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!System.Linq.Enumerable.Any(
                    Scale,
                    row => !row.IsOverflow && row.Terms.Count > 0))
            {
                MessageBox.Show("Шкала пуста — сохранять нечего.", "Просмотр результатов");
                return;
            }

            try
            {
                // The path shown after saving comes from ScaleStateService.SharedScaleFile.
                _scaleState.SaveShared(Scale);
                MessageBox.Show(
                    "Шкала сохранена:\n" + ScaleStateService.SharedScaleFile,
                    "Просмотр результатов");
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Ошибка при сохранении шкалы:\n" + ex.Message,
                    "Просмотр результатов");
            }
        }
    }
}
