/*
 * Fills the TextNote type combo from a Revit document and turns the mode and parameter combos into
 * the names the handlers receive. Each name is built with BuildParamName. The secondary name
 * exists only when its check box is on and an item is picked.
 */
using Autodesk.Revit.DB;
using System;
using System.Linq;
using System.Windows;

namespace LiraResultsViewer
{
    public partial class ResultsViewControl
    {
        /// <summary>
        /// Re-reads active document's TextNoteTypes and fills the combo, keeping selection when possible.
        /// </summary>
        internal void RefreshTextNoteTypes(Document document)
        {
            // Selection is read before ItemsSource changes, because the new list holds new option
            // objects that the old item cannot match. Matching is therefore done by display name.
            var selected = TextNoteTypeCombo.SelectedItem as TextNoteTypeOption;

            if (document == null)
            {
                TextNoteTypeCombo.ItemsSource = null;
                return;
            }

            var defaultTypeId = document.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);

            var options = new FilteredElementCollector(document)
                .OfClass(typeof(TextNoteType))
                .Cast<TextNoteType>()
                .OrderBy(type => type.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(type => new TextNoteTypeOption(
                    type.Id,
                    type.Name,
                    defaultTypeId != null && type.Id.Equals(defaultTypeId)))
                .ToList();

            TextNoteTypeCombo.ItemsSource = options;

            // Fallback order: a type with the old name, then the document's default type, then the
            // first type, or null when the document has none.
            TextNoteTypeCombo.SelectedItem =
                options.FirstOrDefault(option => selected != null && string.Equals(option.DisplayName, selected.DisplayName, StringComparison.CurrentCultureIgnoreCase))
                ?? options.FirstOrDefault(option => option.IsDefault)
                ?? options.FirstOrDefault();
        }

        private string BuildExtraParamNameIfEnabled(string mode)
        {
            if (UseExtraParamCheck.IsChecked != true)
                return null;

            var extraParameter = ExtraParamCombo.SelectedItem as string;
            // The extra parameter uses the same mode as the primary; for example, AS2 gives
            // "Lira.AS2.Полная" in that mode.
            return extraParameter == null ? null : BuildParamName(mode, extraParameter);
        }

        private bool TryGetSelectedParameterNames(out string primaryParameterName, out string secondaryParameterName)
        {
            primaryParameterName = null;
            secondaryParameterName = null;

            if (!(ModeCombo.SelectedItem is string mode) ||
                !(ParamCombo.SelectedItem is string parameter))
            {
                MessageBox.Show("Выберите «Режим» и «Параметр».", "Просмотр результатов");
                return false;
            }

            primaryParameterName = BuildParamName(mode, parameter);
            // Success may still leave the secondary name null; only a missing mode or parameter
            // fails.
            secondaryParameterName = BuildExtraParamNameIfEnabled(mode);
            return true;
        }
    }
}
