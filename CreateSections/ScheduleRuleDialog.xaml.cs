/*
 * A WPF dialog that collects a schedule rule: a schedule name, a view name template, a filter
 * field name and a filter value. The constructor prefills the four text boxes from its arguments.
 * While the user types a schedule name, the template box follows it. OK trims and checks the
 * input, then fills the read-only properties and closes with DialogResult true. Cancel closes with
 * false, so callers should read the properties only after a true result.
 */
using System;
using System.Windows;

namespace CreateSections
{
    public partial class ScheduleRuleDialog : Window
    {
        public string ScheduleName { get; private set; }
        public string ViewNameTemplate { get; private set; }
        public string FilterFieldName { get; private set; }
        public string FilterValue { get; private set; }

        /// <summary>
        /// Passing all nulls leaves the schedule, template and field boxes empty and puts the
        /// placeholder into the filter value box.
        /// </summary>
        public ScheduleRuleDialog() : this(null, null, null, null)
        {
        }

        public ScheduleRuleDialog(
            string scheduleName,
            string viewNameTemplate,
            string filterFieldName,
            string filterValue)
        {
            InitializeComponent();

            ScheduleNameBox.Text = scheduleName ?? string.Empty;
            // A blank template starts as the schedule name, the same fallback that Ok_Click
            // applies.
            ViewNameTemplateBox.Text = string.IsNullOrWhiteSpace(viewNameTemplate) ? (scheduleName ?? string.Empty) : viewNameTemplate;
            FilterFieldBox.Text = filterFieldName ?? string.Empty;
            // A blank filter value is shown as a fixed placeholder token instead of an empty box.
            FilterValueBox.Text = string.IsNullOrWhiteSpace(filterValue) ? "<Марка>" : filterValue;
        }

        /// <summary>
        /// The schedule name text that was last mirrored into the template box; it starts empty.
        /// </summary>
        private string _syncedScheduleName = string.Empty;

        private void ScheduleNameBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // The template follows the schedule name only while it is blank or still equals the
            // last mirrored value. For example, schedule "A" makes the template "A"; if the user
            // then types "B" as the template, changing the schedule to "C" leaves "B" in place.
            if (string.IsNullOrWhiteSpace(ViewNameTemplateBox.Text) || ViewNameTemplateBox.Text == _syncedScheduleName)
                ViewNameTemplateBox.Text = ScheduleNameBox.Text;
            // This is recorded on every change, even when the template was not overwritten, so
            // later comparisons use the newest schedule text.
            _syncedScheduleName = ScheduleNameBox.Text;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            ScheduleName = (ScheduleNameBox.Text ?? string.Empty).Trim();
            FilterFieldName = (FilterFieldBox.Text ?? string.Empty).Trim();
            // On either failed check the method returns without setting DialogResult, so the
            // window stays open for correction.
            if (string.IsNullOrWhiteSpace(ScheduleName))
            {
                MessageBox.Show("Введите имя спецификации.", "Правило спеки", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (string.IsNullOrWhiteSpace(FilterFieldName))
            {
                MessageBox.Show("Введите имя строки фильтра.", "Правило спеки", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string viewNameTemplate = (ViewNameTemplateBox.Text ?? string.Empty).Trim();
            // A template that is blank after trimming falls back to the trimmed schedule name.
            ViewNameTemplate = string.IsNullOrWhiteSpace(viewNameTemplate) ? ScheduleName : viewNameTemplate;
            // The filter value is not required and may end up as an empty string.
            FilterValue = (FilterValueBox.Text ?? string.Empty).Trim();
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
