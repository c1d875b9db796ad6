/*
 * Shows a WPF dialog in which the user picks Revit views from a tree grouped like the project
 * browser, chooses which line-source categories to process, and sets options for dimensions, rebar
 * tags, break lines, height markers and line merging. The constructor fills the combo boxes,
 * builds the tree through BuildViewsTree and ViewBrowserNode (sorted with
 * ProjectBrowserNameComparer), and then applies saved settings, so loaded names can replace the
 * default first-item selections. View and group checkboxes are kept in step by the
 * _updatingViewSelection flag and a full recount of group states after each change. Ok_Click
 * validates input in a fixed order and fills the public properties only as far as validation gets.
 * OnClosed saves the state of the controls on every close.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using QuaviBex.Geometry;
using QuaviBex.RevitCommon;

namespace QuaviBex.Dimensions
{
    public partial class SectionViewsWindow : Window
    {
        /// <summary>
        /// Inputs from the caller. The constructor replaces a null argument with an empty list, so
        /// these are never null afterwards.
        /// </summary>
        private readonly IList<View> _views;
        private readonly IList<DimensionType> _dimensionTypes;
        private readonly IList<FamilySymbol> _rebarTagTypes;
        private readonly IList<SpotDimensionType> _spotDimensionTypes;
        /// <summary>
        /// Set while code changes many view checkboxes at once. The per-checkbox handlers see it
        /// and skip their recount, so only one recount of group states runs after the batch, not
        /// one per box.
        /// </summary>
        private bool _updatingViewSelection;

        /// <summary>
        /// Results the caller reads after the dialog ends with DialogResult true.
        /// SelectedSetDimensionType, SelectedRebarTagType and SelectedHeightMarkerType are assigned
        /// only in Ok_Click and only when their Add flag is on, so otherwise they stay null.
        /// </summary>
        public IList<View> SelectedViews { get; private set; }
        public ISet<LineSourceKind> SelectedCategories { get; private set; }
        public double MinLengthMm { get; private set; }
        public DimensionType? SelectedDimensionType { get; private set; }
        public bool AddSetDimensions { get; private set; }
        public DimensionType? SelectedSetDimensionType { get; private set; }
        public bool AddRebarTags { get; private set; }
        public FamilySymbol? SelectedRebarTagType { get; private set; }
        public IList<string> RebarShapeIgnoreFilters { get; private set; }
        public bool AddBreakLines { get; private set; }
        public string BreakLineFamilyName { get; private set; }
        public bool AddHeightMarkers { get; private set; }
        public SpotDimensionType? SelectedHeightMarkerType { get; private set; }
        public bool MergeLines { get; private set; }
        public double MergeDistanceMm { get; private set; }

        /// <summary>
        /// Every view checkbox in the order CreateViewItem made it, which is depth-first tree order
        /// with subgroups before views. PopulateViewsTree rebuilds it, and select all, deselect all
        /// and Ok_Click iterate it.
        /// </summary>
        private readonly List<CheckBox> _viewCheckBoxes = new List<CheckBox>();

        public SectionViewsWindow(
            IList<View> sectionViews,
            IList<DimensionType> dimensionTypes,
            IList<FamilySymbol> rebarTagTypes,
            IList<SpotDimensionType> spotDimensionTypes)
        {
            InitializeComponent();

            Title = RevitCommon.PluginVersionInfo.FormatWindowTitle(
                "Оформление видов",
                typeof(SectionViewsWindow).Assembly);

            // A null argument becomes an empty list, so the sorting and lookups below never need
            // null checks.
            _views = sectionViews ?? new List<View>();
            _dimensionTypes = dimensionTypes ?? new List<DimensionType>();
            _rebarTagTypes = rebarTagTypes ?? new List<FamilySymbol>();
            _spotDimensionTypes = spotDimensionTypes ?? new List<SpotDimensionType>();

            SelectedViews = new List<View>();
            SelectedCategories = new HashSet<LineSourceKind>();
            // Defaults are written into the text boxes here, before LoadSettings runs last, so
            // saved values override them and the defaults remain when nothing is saved.
            MinLengthMm = 30.0;
            MinLengthTextBox.Text = MinLengthMm.ToString(CultureInfo.InvariantCulture);
            AddSetDimensions = false;
            AddRebarTags = false;
            AddBreakLines = false;
            AddHeightMarkers = false;
            MergeLines = false;
            MergeDistanceMm = 30.0;
            if (MergeDistanceTextBox != null)
            {
                MergeDistanceTextBox.Text = MergeDistanceMm.ToString(CultureInfo.InvariantCulture);
            }
            RebarShapeIgnoreFilters = new List<string>();
            BreakLineFamilyName = "ADSK_Обрыв_Линия";
            if (BreakLineFamilyTextBox != null)
            {
                BreakLineFamilyTextBox.Text = BreakLineFamilyName;
            }

            PopulateViewsTree();

            // Both dimension combo boxes are filled from the same list, sorted by name. Each list
            // entry appears in both boxes.
            foreach (var dimensionType in _dimensionTypes.OrderBy(dt => dt.Name))
            {
                DimensionStyleComboBox.Items.Add(dimensionType);
                SetDimensionStyleComboBox?.Items.Add(dimensionType);
            }

            foreach (var rebarTagType in _rebarTagTypes.OrderBy(tt => tt.Name))
            {
                RebarTagComboBox?.Items.Add(rebarTagType);
            }

            foreach (var heightMarkerType in _spotDimensionTypes.OrderBy(st => st.Name))
            {
                HeightMarkerTypeComboBox?.Items.Add(heightMarkerType);
            }

            // The first item is preselected in each combo box that has items. LoadSettings may
            // later replace it with a saved match by name.
            if (DimensionStyleComboBox.Items.Count > 0)
            {
                DimensionStyleComboBox.SelectedIndex = 0;
            }

            if (SetDimensionStyleComboBox != null && SetDimensionStyleComboBox.Items.Count > 0)
            {
                SetDimensionStyleComboBox.SelectedIndex = 0;
            }

            if (RebarTagComboBox != null && RebarTagComboBox.Items.Count > 0)
            {
                RebarTagComboBox.SelectedIndex = 0;
            }

            if (HeightMarkerTypeComboBox != null && HeightMarkerTypeComboBox.Items.Count > 0)
            {
                HeightMarkerTypeComboBox.SelectedIndex = 0;
            }

            // Runs last because it needs the combo boxes already filled and the defaults already
            // set. A saved name can only select an item that already exists, and a missing name
            // keeps the first item.
            LoadSettings();
        }

        private IEnumerable<CheckBox> GetViewCheckBoxes()
        {
            return _viewCheckBoxes;
        }

        /// <summary>
        /// Clears both the tree and _viewCheckBoxes before rebuilding, so the list never holds
        /// checkboxes from an earlier tree.
        /// </summary>
        private void PopulateViewsTree()
        {
            ViewsTreeView.Items.Clear();
            _viewCheckBoxes.Clear();

            var root = BuildViewsTree();

            foreach (var child in root.Children)
            {
                ViewsTreeView.Items.Add(CreateGroupItem(child));
            }

            foreach (var view in root.Views)
            {
                ViewsTreeView.Items.Add(CreateViewItem(view));
            }

            // Sets every group checkbox from its leaves. On first build all view boxes are
            // unchecked, so every group starts unchecked.
            UpdateAllGroupCheckStates();
        }

        /// <summary>
        /// Places each view under a chain of nodes, one per folder name. It uses the project
        /// browser's folder path when one is available and otherwise a path made from the view
        /// family and type. Blank segments are skipped, and the whole tree is sorted once after
        /// every view has been placed.
        /// </summary>
        private ViewBrowserNode BuildViewsTree()
        {
            var root = new ViewBrowserNode(string.Empty);
            // The sort direction comes from the document of the first view only. An empty list
            // gives a null document and therefore ascending order.
            var sortDescending = GetBrowserSortDescending(_views.FirstOrDefault()?.Document);

            foreach (var view in _views)
            {
                var path = GetBrowserFolderPath(view);
                if (path == null || path.Count == 0)
                {
                    path = GetFallbackBrowserPath(view);
                }

                var current = root;
                foreach (var segment in path.Where(s => !string.IsNullOrWhiteSpace(s)))
                {
                    // Segments are merged case-insensitively by GetOrAddChild, so two views whose
                    // paths differ only in letter case end up in the same group.
                    current = current.GetOrAddChild(segment);
                }

                current.Views.Add(view);
            }

            root.Sort(sortDescending);
            return root;
        }

        /// <summary>
        /// Returns the names of the browser folders the view sits in, keeping only non-blank names.
        /// It returns null when the view, document, organization or folder items are missing, when
        /// no name is left, or when any call throws. The caller treats null the same as an empty
        /// path and falls back to GetFallbackBrowserPath.
        /// </summary>
        private static IList<string>? GetBrowserFolderPath(View view)
        {
            try
            {
                var document = view?.Document;
                if (document == null)
                {
                    return null;
                }

                var organization = BrowserOrganization.GetCurrentBrowserOrganizationForViews(document);
                if (organization == null)
                {
                    return null;
                }

                var items = organization.GetFolderItems(view.Id);
                if (items == null)
                {
                    return null;
                }

                var path = new List<string>();
                foreach (var item in items)
                {
                    if (!string.IsNullOrWhiteSpace(item?.Name))
                    {
                        path.Add(item.Name);
                    }
                }

                return path.Count > 0 ? path : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads only the sorting order of the current browser organization. A null document, a
        /// missing organization or any exception gives ascending order (false).
        /// </summary>
        private static bool GetBrowserSortDescending(Document? document)
        {
            if (document == null)
            {
                return false;
            }

            try
            {
                var organization = BrowserOrganization.GetCurrentBrowserOrganizationForViews(document);
                return organization != null && organization.SortingOrder == SortingOrder.Descending;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Always returns at least one segment, the display name of the view family, or the default
        /// name when the type can't be read. The type name is appended when it is not blank. For
        /// example, a section whose type is named "T1" gives the path [section group name, "T1"].
        /// </summary>
        private static IList<string> GetFallbackBrowserPath(View view)
        {
            var path = new List<string>();
            var viewType = GetViewFamilyType(view);
            var family = viewType?.ViewFamily ?? ViewFamily.Invalid;

            path.Add(GetViewFamilyDisplayName(family));

            if (!string.IsNullOrWhiteSpace(viewType?.Name))
            {
                path.Add(viewType.Name);
            }

            return path;
        }

        /// <summary>
        /// Any failure in resolving the type yields null. The caller then uses ViewFamily.Invalid,
        /// which maps to the default group name.
        /// </summary>
        private static ViewFamilyType? GetViewFamilyType(View view)
        {
            try
            {
                return view?.Document?.GetElement(view.GetTypeId()) as ViewFamilyType;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Families without a case of their own, including Invalid, fall to the default name.
        /// </summary>
        private static string GetViewFamilyDisplayName(ViewFamily family)
        {
            switch (family)
            {
                case ViewFamily.FloorPlan:
                    return "Планы этажей";
                case ViewFamily.CeilingPlan:
                    return "Планы потолков";
                case ViewFamily.StructuralPlan:
                    return "Несущие планы";
                case ViewFamily.AreaPlan:
                    return "Планы площадей";
                case ViewFamily.ThreeDimensional:
                    return "3D виды";
                case ViewFamily.Elevation:
                    return "Фасады";
                case ViewFamily.Section:
                    return "Разрезы";
                case ViewFamily.Detail:
                    return "Узлы";
                case ViewFamily.Drafting:
                    return "Чертежные виды";
                case ViewFamily.Legend:
                    return "Легенды";
                case ViewFamily.Schedule:
                    return "Спецификации";
                case ViewFamily.Sheet:
                    return "Листы";
                default:
                    return "Виды";
            }
        }

        /// <summary>
        /// Builds a group node recursively, placing subgroups before views, so _viewCheckBoxes
        /// fills in depth-first order. The count in the label is TotalViewCount, so it includes
        /// views in nested subgroups.
        /// </summary>
        private TreeViewItem CreateGroupItem(ViewBrowserNode node)
        {
            var groupItem = new TreeViewItem
            {
                IsExpanded = true
            };

            // Three-state, so the box can show a mixed selection. Its Tag holds its own
            // TreeViewItem, which lets the click handler walk that subtree.
            var groupCheckBox = new CheckBox
            {
                Content = EscapeAccessText($"{node.Name} ({node.TotalViewCount})"),
                IsThreeState = true,
                Margin = new Thickness(0, 2, 0, 2),
                Tag = groupItem
            };
            groupCheckBox.Click += GroupCheckBox_OnClick;
            groupItem.Header = groupCheckBox;

            foreach (var child in node.Children)
            {
                groupItem.Items.Add(CreateGroupItem(child));
            }

            foreach (var view in node.Views)
            {
                groupItem.Items.Add(CreateViewItem(view));
            }

            return groupItem;
        }

        /// <summary>
        /// The Tag holds the View. Ok_Click reads it to collect the selection, and
        /// UpdateGroupCheckState and GetDescendantViewCheckBoxes use it to tell view leaves from
        /// group headers.
        /// </summary>
        private TreeViewItem CreateViewItem(View view)
        {
            var header = new CheckBox
            {
                Content = EscapeAccessText($"{view.Name} (Id {view.Id.ValueToLong()})"),
                Margin = new Thickness(0, 2, 0, 2),
                Tag = view
            };
            // Checked and Unchecked share one handler, so a change in either direction triggers a
            // recount.
            header.Checked += ViewCheckBox_OnChecked;
            header.Unchecked += ViewCheckBox_OnChecked;
            _viewCheckBoxes.Add(header);

            return new TreeViewItem
            {
                Header = header
            };
        }

        /// <summary>
        /// WPF treats an underscore in string content as an access-key marker and hides it.
        /// Doubling the underscore shows it literally, so "A_1" becomes "A__1" and displays as
        /// "A_1".
        /// </summary>
        private static string EscapeAccessText(string text)
        {
            return string.IsNullOrEmpty(text) ? text : text.Replace("_", "__");
        }

        /// <summary>
        /// Copies the group box's new state to every view box beneath it, then recounts all groups.
        /// WPF's three-state cycle can leave the box at null after a click. Null is treated as
        /// unchecked here, so the descendants are cleared and the recount then shows the group as
        /// unchecked.
        /// </summary>
        private void GroupCheckBox_OnClick(object sender, RoutedEventArgs e)
        {
            if (_updatingViewSelection)
            {
                return;
            }

            if (sender is not CheckBox checkBox || checkBox.Tag is not TreeViewItem groupItem)
            {
                return;
            }

            var isChecked = checkBox.IsChecked ?? false;
            // The flag stops each descendant's Checked or Unchecked event from starting its own
            // full recount during the loop.
            _updatingViewSelection = true;
            foreach (var descendant in GetDescendantViewCheckBoxes(groupItem))
            {
                descendant.IsChecked = isChecked;
            }
            _updatingViewSelection = false;

            UpdateAllGroupCheckStates();
        }

        private void ViewCheckBox_OnChecked(object sender, RoutedEventArgs e)
        {
            if (_updatingViewSelection)
            {
                return;
            }

            UpdateAllGroupCheckStates();
        }

        /// <summary>
        /// Walks the subtree lazily and yields only checkboxes tagged with a View. Group header
        /// boxes are skipped, but their children are still visited, so views at any depth are
        /// reached.
        /// </summary>
        private static IEnumerable<CheckBox> GetDescendantViewCheckBoxes(TreeViewItem groupItem)
        {
            foreach (var item in groupItem.Items)
            {
                if (item is not TreeViewItem childItem)
                {
                    continue;
                }

                if (childItem.Header is CheckBox checkBox && checkBox.Tag is View)
                {
                    yield return checkBox;
                }

                foreach (var nested in GetDescendantViewCheckBoxes(childItem))
                {
                    yield return nested;
                }
            }
        }

        /// <summary>
        /// Recomputes every group from the top-level items down. The recursion in
        /// UpdateGroupCheckState visits each node once per call.
        /// </summary>
        private void UpdateAllGroupCheckStates()
        {
            foreach (var item in ViewsTreeView.Items.OfType<TreeViewItem>())
            {
                UpdateGroupCheckState(item);
            }
        }

        /// <summary>
        /// Returns a view leaf's state, or computes a group's state from its children in post-order
        /// and writes it to the group header. For example, children [true, true] give true, [false,
        /// false] give false, and [true, null] or [true, false] give null, the mixed state. A group
        /// with no child items, or without a checkbox header, returns false.
        /// </summary>
        private bool? UpdateGroupCheckState(TreeViewItem item)
        {
            if (item.Header is CheckBox header && header.Tag is View)
            {
                return header.IsChecked ?? false;
            }

            var childStates = new List<bool?>();
            foreach (var child in item.Items.OfType<TreeViewItem>())
            {
                childStates.Add(UpdateGroupCheckState(child));
            }

            if (childStates.Count == 0 || item.Header is not CheckBox groupHeader)
            {
                return false;
            }

            // A null child counts as not-true in the first test and as not-false in the second, so
            // any mixed subgroup makes its parent mixed as well.
            var allTrue = childStates.All(s => s ?? false);
            var allFalse = childStates.All(s => s == false);
            bool? state = allTrue ? true : (allFalse ? false : (bool?)null);

            groupHeader.IsChecked = state;
            return state;
        }

        /// <summary>
        /// Sets every view box under the guard flag, then recounts once. Groups then read as fully
        /// checked.
        /// </summary>
        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            _updatingViewSelection = true;
            foreach (var checkBox in GetViewCheckBoxes())
            {
                checkBox.IsChecked = true;
            }
            _updatingViewSelection = false;

            UpdateAllGroupCheckStates();
        }

        private void DeselectAll_Click(object sender, RoutedEventArgs e)
        {
            _updatingViewSelection = true;
            foreach (var checkBox in GetViewCheckBoxes())
            {
                checkBox.IsChecked = false;
            }
            _updatingViewSelection = false;

            UpdateAllGroupCheckStates();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // The selection follows the order of _viewCheckBoxes, which is the tree's display
            // order.
            SelectedViews = GetViewCheckBoxes()
                .Where(cb => cb.IsChecked ?? false)
                .Select(cb => cb.Tag as View)
                .Where(v => v != null)
                .ToList();

            // Each failed check below shows a message and returns without closing, so the user can
            // correct the input and press OK again. Properties assigned before the failing check
            // keep their new values.
            if (!SelectedViews.Any())
            {
                MessageBox.Show(this, "Не выбрано ни одного вида.", "Оформление видов",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            SelectedCategories = GetSelectedCategories();
            if (!SelectedCategories.Any())
            {
                MessageBox.Show(this, "Не выбрана ни одна категория.", "Оформление видов",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // An empty text box parses as 0, which is accepted.
            if (!TryParseMinLength(out var minLength))
            {
                MessageBox.Show(this, "Некорректное значение минимальной длины.", "Оформление видов",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (minLength < 0)
            {
                MessageBox.Show(this, "Минимальная длина не может быть отрицательной.", "Оформление видов",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            MinLengthMm = minLength;
            // MergeLines is read from the checkbox directly. The merge distance is validated even
            // when merging is off.
            MergeLines = MergeLinesCheckBox?.IsChecked ?? false;

            if (!TryParseMergeDistance(out var mergeDist))
            {
                MessageBox.Show(this, "Некорректное значение расстояния слияния линий.", "Оформление видов",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (mergeDist < 0)
            {
                MessageBox.Show(this, "Расстояние слияния линий не может быть отрицательным.", "Оформление видов",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            MergeDistanceMm = mergeDist;

            var dimensionType = DimensionStyleComboBox.SelectedItem as DimensionType;
            if (dimensionType == null)
            {
                MessageBox.Show(this, "Не выбран стиль линейного размера.", "Оформление видов",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            SelectedDimensionType = dimensionType;

            // The style for dimension sets is required only when that option is on. The same
            // pattern applies to rebar tags, break lines and height markers below.
            if (AddSetDimensions)
            {
                var setDimensionType = SetDimensionStyleComboBox?.SelectedItem as DimensionType;
                if (setDimensionType == null)
                {
                    MessageBox.Show(this, "Не выбран стиль размера для наборов.", "Оформление видов",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                SelectedSetDimensionType = setDimensionType;
            }

            if (AddRebarTags)
            {
                var rebarTagType = RebarTagComboBox?.SelectedItem as FamilySymbol;
                if (rebarTagType == null)
                {
                    MessageBox.Show(this, "Не выбрана марка несущей арматуры.", "Оформление видов",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                SelectedRebarTagType = rebarTagType;
            }

            if (AddBreakLines)
            {
                // The family name is trimmed before it is checked and stored, so surrounding
                // spaces are dropped.
                var breakLineFamily = BreakLineFamilyTextBox?.Text?.Trim();
                if (string.IsNullOrWhiteSpace(breakLineFamily))
                {
                    MessageBox.Show(this, "Укажите имя семейства линии обрыва.", "Оформление видов",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                BreakLineFamilyName = breakLineFamily;
            }

            if (AddHeightMarkers)
            {
                var heightMarkerType = HeightMarkerTypeComboBox?.SelectedItem as SpotDimensionType;
                if (heightMarkerType == null)
                {
                    MessageBox.Show(this, "Не выбран тип высотной отметки.", "Оформление видов",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                SelectedHeightMarkerType = heightMarkerType;
            }

            // Parsed whether or not rebar tags are enabled.
            RebarShapeIgnoreFilters = ParseRebarShapeIgnoreFilters();

            // The dialog result tells the caller the properties are valid to read. Closing leads
            // to OnClosed, which saves the settings.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Settings are saved on every close, including a cancel, so the next dialog reopens with
        /// the controls as they were left. SaveSettings swallows its own failures, so closing never
        /// throws from there.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            SaveSettings();
        }

        /// <summary>
        /// Only checkboxes that are direct children of the panel are found. Nested ones are not
        /// seen by selection, saving or loading.
        /// </summary>
        private IEnumerable<CheckBox> GetCategoryCheckBoxes()
        {
            return CategoryStackPanel.Children.OfType<CheckBox>();
        }

        /// <summary>
        /// Turns each checked category box's string Tag into LineSourceKind values. The tag "Rebar"
        /// (any case) adds both Rebar and RebarInSystem. Other tags are parsed case-insensitively
        /// by enum name, and boxes with no tag, a blank tag or an unknown tag are skipped without
        /// an error.
        /// </summary>
        private ISet<LineSourceKind> GetSelectedCategories()
        {
            var selected = new HashSet<LineSourceKind>();
            foreach (var checkBox in GetCategoryCheckBoxes().Where(c => c.IsChecked ?? false))
            {
                if (checkBox.Tag is not string tag || string.IsNullOrWhiteSpace(tag))
                {
                    continue;
                }

                if (tag.Equals("Rebar", StringComparison.OrdinalIgnoreCase))
                {
                    selected.Add(LineSourceKind.Rebar);
                    selected.Add(LineSourceKind.RebarInSystem);
                    continue;
                }

                if (Enum.TryParse<LineSourceKind>(tag, true, out var kind))
                {
                    selected.Add(kind);
                }
            }

            return selected;
        }

        /// <summary>
        /// Trims the text and treats empty as 0. It tries the current culture first and then the
        /// invariant culture, so input such as "2.5" that the current culture rejects is still read
        /// as 2.5. NumberStyles.Float allows a sign, decimal point and exponent but no thousands
        /// separators. Returns false only when both parses fail.
        /// </summary>
        private bool TryParseMinLength(out double minLengthMm)
        {
            minLengthMm = 0.0;
            var text = MinLengthTextBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                return true;
            }

            if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out minLengthMm))
            {
                return true;
            }

            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out minLengthMm))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same rules as TryParseMinLength. A missing text box counts as empty and therefore gives
        /// 0.
        /// </summary>
        private bool TryParseMergeDistance(out double mergeDistanceMm)
        {
            mergeDistanceMm = 0.0;
            var text = MergeDistanceTextBox?.Text?.Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                return true;
            }

            if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out mergeDistanceMm))
            {
                return true;
            }

            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out mergeDistanceMm))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Keeps the AddSetDimensions flag equal to its checkbox and enables the style combo box
        /// only while the option is on. Ok_Click reads this flag, not the checkbox.
        /// </summary>
        private void AddSetDimensionsCheckBox_OnChecked(object sender, RoutedEventArgs e)
        {
            AddSetDimensions = AddSetDimensionsCheckBox?.IsChecked ?? false;
            if (SetDimensionStyleComboBox != null)
            {
                SetDimensionStyleComboBox.IsEnabled = AddSetDimensions;
            }
        }

        /// <summary>
        /// Mirrors the checkbox into AddRebarTags and enables the tag type combo box to match.
        /// </summary>
        private void AddRebarTagsCheckBox_OnChecked(object sender, RoutedEventArgs e)
        {
            AddRebarTags = AddRebarTagsCheckBox?.IsChecked ?? false;
            if (RebarTagComboBox != null)
            {
                RebarTagComboBox.IsEnabled = AddRebarTags;
            }
        }

        /// <summary>
        /// Mirrors the checkbox into AddBreakLines and enables the family name box to match.
        /// </summary>
        private void AddBreakLinesCheckBox_OnChecked(object sender, RoutedEventArgs e)
        {
            AddBreakLines = AddBreakLinesCheckBox?.IsChecked ?? false;
            if (BreakLineFamilyTextBox != null)
            {
                BreakLineFamilyTextBox.IsEnabled = AddBreakLines;
            }
        }

        /// <summary>
        /// Mirrors the checkbox into AddHeightMarkers and enables the marker type combo box to
        /// match.
        /// </summary>
        private void AddHeightMarkersCheckBox_OnChecked(object sender, RoutedEventArgs e)
        {
            AddHeightMarkers = AddHeightMarkersCheckBox?.IsChecked ?? false;
            if (HeightMarkerTypeComboBox != null)
            {
                HeightMarkerTypeComboBox.IsEnabled = AddHeightMarkers;
            }
        }

        /// <summary>
        /// Mirrors the checkbox into MergeLines and enables the distance box to match.
        /// </summary>
        private void MergeLinesCheckBox_OnChecked(object sender, RoutedEventArgs e)
        {
            MergeLines = MergeLinesCheckBox?.IsChecked ?? false;
            if (MergeDistanceTextBox != null)
            {
                MergeDistanceTextBox.IsEnabled = MergeLines;
            }
        }

        /// <summary>
        /// Splits on commas, trims each entry and drops empty ones. For example, "A, ,B," gives
        /// ["A", "B"]. A missing text box gives an empty list.
        /// </summary>
        private IList<string> ParseRebarShapeIgnoreFilters()
        {
            return (RebarShapeIgnoreTextBox?.Text ?? string.Empty)
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .ToList();
        }

        /// <summary>
        /// Stores raw category tags such as "Rebar" rather than the expanded kinds. Types are
        /// stored by name, so LoadSettings matches them by name later. A length that can't be
        /// parsed is stored as null, while an empty box is stored as 0.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                var selectedTags = GetCategoryCheckBoxes()
                    .Where(c => c.IsChecked ?? false)
                    .Select(c => c.Tag as string)
                    .Where(tag => !string.IsNullOrWhiteSpace(tag))
                    .ToList();

                var settings = new SectionViewsSettings
                {
                    SelectedCategoryTags = selectedTags,
                    MinLengthMm = TryParseMinLength(out var minLength) ? minLength : (double?)null,
                    DimensionTypeName = (DimensionStyleComboBox?.SelectedItem as DimensionType)?.Name,
                    AddSetDimensions = AddSetDimensions,
                    SetDimensionTypeName = (SetDimensionStyleComboBox?.SelectedItem as DimensionType)?.Name,
                    AddRebarTags = AddRebarTags,
                    RebarTagTypeName = (RebarTagComboBox?.SelectedItem as FamilySymbol)?.Name,
                    AddBreakLines = AddBreakLines,
                    BreakLineFamilyName = BreakLineFamilyTextBox?.Text,
                    RebarShapeIgnoreText = RebarShapeIgnoreTextBox?.Text,
                    AddHeightMarkers = AddHeightMarkers,
                    HeightMarkerTypeName = (HeightMarkerTypeComboBox?.SelectedItem as SpotDimensionType)?.Name,
                    MergeLines = MergeLinesCheckBox?.IsChecked ?? false,
                    MergeDistanceMm = TryParseMergeDistance(out var mergeDist) ? mergeDist : (double?)null
                };

                settings.Save();
            }
            catch
            {
            }
        }

        private void LoadSettings()
        {
            // A null result leaves every constructor default in place.
            var settings = SectionViewsSettings.Load();
            if (settings == null)
            {
                return;
            }

            if (settings.MinLengthMm.HasValue)
            {
                MinLengthTextBox.Text = settings.MinLengthMm.Value.ToString(CultureInfo.InvariantCulture);
            }

            if (settings.MergeDistanceMm.HasValue && MergeDistanceTextBox != null)
            {
                MergeDistanceTextBox.Text = settings.MergeDistanceMm.Value.ToString(CultureInfo.InvariantCulture);
            }

            if (!string.IsNullOrWhiteSpace(settings.BreakLineFamilyName) && BreakLineFamilyTextBox != null)
            {
                BreakLineFamilyTextBox.Text = settings.BreakLineFamilyName;
            }

            // The saved text is applied as stored, even when it is empty.
            if (RebarShapeIgnoreTextBox != null)
            {
                RebarShapeIgnoreTextBox.Text = settings.RebarShapeIgnoreText;
            }

            ApplyCategorySettings(settings.SelectedCategoryTags);
            ApplyDimensionSettings(settings);
            ApplyRebarSettings(settings);
            ApplyBreakLineSettings(settings);
            ApplyHeightMarkerSettings(settings);
            ApplyMergeLineSettings(settings);
        }

        /// <summary>
        /// A null or empty saved list leaves the boxes as they are. Otherwise every tagged box is
        /// set to whether its tag is in the list, compared without case.
        /// </summary>
        private void ApplyCategorySettings(IList<string>? selectedTags)
        {
            if (selectedTags == null || !selectedTags.Any())
            {
                return;
            }

            var selectedSet = new HashSet<string>(selectedTags, StringComparer.OrdinalIgnoreCase);
            foreach (var checkBox in GetCategoryCheckBoxes())
            {
                if (checkBox.Tag is string tag)
                {
                    checkBox.IsChecked = selectedSet.Contains(tag);
                }
            }
        }

        /// <summary>
        /// Looks up each saved type name in the full type list, ignoring case. The first match by
        /// name is selected, and a name with no match leaves the current selection unchanged.
        /// </summary>
        private void ApplyDimensionSettings(SectionViewsSettings settings)
        {
            AddSetDimensionsCheckBox.IsChecked = settings.AddSetDimensions;

            if (!string.IsNullOrWhiteSpace(settings.DimensionTypeName))
            {
                var match = _dimensionTypes.FirstOrDefault(d =>
                    d.Name.Equals(settings.DimensionTypeName, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                {
                    DimensionStyleComboBox.SelectedItem = match;
                }
            }

            if (!string.IsNullOrWhiteSpace(settings.SetDimensionTypeName) && SetDimensionStyleComboBox != null)
            {
                var match = _dimensionTypes.FirstOrDefault(d =>
                    d.Name.Equals(settings.SetDimensionTypeName, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                {
                    SetDimensionStyleComboBox.SelectedItem = match;
                }
            }
        }

        /// <summary>
        /// Restores the flag first, then selects the saved tag type by name when it exists.
        /// </summary>
        private void ApplyRebarSettings(SectionViewsSettings settings)
        {
            AddRebarTagsCheckBox.IsChecked = settings.AddRebarTags;

            if (!string.IsNullOrWhiteSpace(settings.RebarTagTypeName) && RebarTagComboBox != null)
            {
                var match = _rebarTagTypes.FirstOrDefault(r =>
                    r.Name.Equals(settings.RebarTagTypeName, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                {
                    RebarTagComboBox.SelectedItem = match;
                }
            }
        }

        private void ApplyBreakLineSettings(SectionViewsSettings settings)
        {
            AddBreakLinesCheckBox.IsChecked = settings.AddBreakLines;
        }

        /// <summary>
        /// Restores the flag and selects the saved spot dimension type by name, ignoring case. A
        /// missing name keeps the first item.
        /// </summary>
        private void ApplyHeightMarkerSettings(SectionViewsSettings settings)
        {
            AddHeightMarkersCheckBox.IsChecked = settings.AddHeightMarkers;

            if (!string.IsNullOrWhiteSpace(settings.HeightMarkerTypeName) && HeightMarkerTypeComboBox != null)
            {
                var match = _spotDimensionTypes.FirstOrDefault(s =>
                    s.Name.Equals(settings.HeightMarkerTypeName, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                {
                    HeightMarkerTypeComboBox.SelectedItem = match;
                }
            }
        }

        private void ApplyMergeLineSettings(SectionViewsSettings settings)
        {
            if (MergeLinesCheckBox != null)
            {
                MergeLinesCheckBox.IsChecked = settings.MergeLines;
            }
        }

        /// <summary>
        /// Mutable tree node used only while building the view tree. Subgroups and views are kept
        /// in separate lists, and each list is sorted on its own.
        /// </summary>
        private sealed class ViewBrowserNode
        {
            private static readonly ProjectBrowserNameComparer NameComparer = new ProjectBrowserNameComparer();

            public ViewBrowserNode(string name)
            {
                Name = name ?? string.Empty;
            }

            public string Name { get; }
            public List<ViewBrowserNode> Children { get; } = new List<ViewBrowserNode>();
            public List<View> Views { get; } = new List<View>();

            /// <summary>
            /// Recursive, so the count includes views in every nested subgroup.
            /// </summary>
            public int TotalViewCount => Views.Count + Children.Sum(c => c.TotalViewCount);

            /// <summary>
            /// Matches names case-insensitively in the current culture. The spelling that arrived
            /// first becomes the group label.
            /// </summary>
            public ViewBrowserNode GetOrAddChild(string name)
            {
                var child = Children.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.CurrentCultureIgnoreCase));
                if (child != null)
                {
                    return child;
                }

                child = new ViewBrowserNode(name);
                Children.Add(child);
                return child;
            }

            /// <summary>
            /// Sorts ascending with the natural-order comparer, then reverses each list for
            /// descending order, and recurses into every subgroup.
            /// </summary>
            public void Sort(bool descending)
            {
                Children.Sort((a, b) => NameComparer.Compare(a.Name, b.Name));
                Views.Sort((a, b) => NameComparer.Compare(a.Name, b.Name));

                if (descending)
                {
                    Children.Reverse();
                    Views.Reverse();
                }

                foreach (var child in Children)
                {
                    child.Sort(descending);
                }
            }
        }

        /// <summary>
        /// Natural-order comparer: runs of digits compare by numeric value, and text runs compare
        /// case-insensitively in the current culture. For example, "Sec 9" sorts before "Sec 10".
        /// </summary>
        private sealed class ProjectBrowserNameComparer : IComparer<string>
        {
            public int Compare(string x, string y)
            {
                if (ReferenceEquals(x, y))
                {
                    return 0;
                }

                x = x ?? string.Empty;
                y = y ?? string.Empty;

                var ix = 0;
                var iy = 0;
                // When only one side is at a digit, that side's text segment is empty, and an
                // empty string compares below any text. For example, "1a" sorts before "a".
                while (ix < x.Length && iy < y.Length)
                {
                    var xDigit = char.IsDigit(x[ix]);
                    var yDigit = char.IsDigit(y[iy]);

                    if (xDigit && yDigit)
                    {
                        var numericCompare = CompareDigitRuns(x, ref ix, y, ref iy);
                        if (numericCompare != 0)
                        {
                            return numericCompare;
                        }
                        // Equal digit runs advance both indexes past the numbers, and the loop
                        // carries on with what follows.
                        continue;
                    }

                    var xStart = ix;
                    var yStart = iy;
                    while (ix < x.Length && !char.IsDigit(x[ix]))
                    {
                        ix++;
                    }

                    while (iy < y.Length && !char.IsDigit(y[iy]))
                    {
                        iy++;
                    }

                    var xSegment = x.Substring(xStart, ix - xStart);
                    var ySegment = y.Substring(yStart, iy - yStart);
                    var textCompare = StringComparer.CurrentCultureIgnoreCase.Compare(xSegment, ySegment);
                    if (textCompare != 0)
                    {
                        return textCompare;
                    }
                }

                // Reached when one string runs out with everything equal so far. The shorter
                // string sorts first, so "A" comes before "A1".
                return x.Length.CompareTo(y.Length);
            }

            /// <summary>
            /// Compares numbers as digit strings without parsing them, so runs of any length work
            /// without overflow. Leading zeros are removed first, and an all-zero run becomes "0".
            /// A longer trimmed run is the larger number, and equal lengths compare digit by digit.
            /// For example, "9" against "10" compares lengths 1 and 2, so 9 sorts first.
            /// </summary>
            private static int CompareDigitRuns(string x, ref int ix, string y, ref int iy)
            {
                var xStart = ix;
                var yStart = iy;
                while (ix < x.Length && char.IsDigit(x[ix]))
                {
                    ix++;
                }

                while (iy < y.Length && char.IsDigit(y[iy]))
                {
                    iy++;
                }

                var xRun = x.Substring(xStart, ix - xStart);
                var yRun = y.Substring(yStart, iy - yStart);
                var xTrimmed = xRun.TrimStart('0');
                var yTrimmed = yRun.TrimStart('0');

                if (xTrimmed.Length == 0)
                {
                    xTrimmed = "0";
                }

                if (yTrimmed.Length == 0)
                {
                    yTrimmed = "0";
                }

                var lengthCompare = xTrimmed.Length.CompareTo(yTrimmed.Length);
                if (lengthCompare != 0)
                {
                    return lengthCompare;
                }

                var valueCompare = string.CompareOrdinal(xTrimmed, yTrimmed);
                if (valueCompare != 0)
                {
                    return valueCompare;
                }

                // Equal values are ordered by their raw length, so "7" sorts before "007" and the
                // order stays stable for such ties.
                return xRun.Length.CompareTo(yRun.Length);
            }
        }
    }
}
