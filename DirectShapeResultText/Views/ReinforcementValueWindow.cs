/*
 * Builds a WPF window entirely in code where the user picks one result component, a value source
 * and a text note type, then hands that choice to a delegate supplied by the caller. The value
 * source is a single load case, an extremum over several ordinary load cases, or an option from
 * the Rsn or Rsu combination families. The constructor creates every control from the catalog and
 * then calls RestoreLastSelection, which pushes stored settings into those controls. After that,
 * the click and check handlers keep the selected-component and per-family option fields in step
 * with the enabled state of each group. The apply handler validates the choice, saves it, disables
 * the action buttons and invokes the delegate; the delete handler follows the same busy pattern.
 * The public methods let outside code re-enable the buttons and show report dialogs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using QuaviBex.RevitCommon;

namespace DirectShapeResultText
{
    internal sealed class ReinforcementValueWindow : Window
    {
        /// <summary>
        /// Returns whether the request was accepted. When it returns false the window re-enables
        /// its buttons at once; when it returns true they stay disabled until
        /// SetExecutionBusy(false) is called.
        /// </summary>
        private readonly Func<LiraMosaicSelection, TextNoteTypeOption, bool> _applyAction;
        /// <summary>
        /// Follows the same accepted/not-accepted contract as the apply delegate, but is used by
        /// the delete button.
        /// </summary>
        private readonly Func<bool> _deleteTextNotesAction;
        private readonly Button _applyButton;
        private readonly Button _deleteTextNotesButton;
        private readonly ComboBox _loadCaseComboBox;
        private readonly ComboBox _textTypeComboBox;
        private readonly CheckBox _suppressUpdateDialogCheckBox;
        private readonly CheckBox _useLoadCaseExtremaCheckBox;
        private readonly ComboBox _loadCaseExtremumModeComboBox;
        private readonly StackPanel _loadCaseExtremaPanel;
        private readonly GroupBox _loadCaseGroup;
        private readonly GroupBox _loadCaseExtremaGroup;
        private readonly GroupBox _rsnGroup;
        private readonly GroupBox _rsuGroup;
        private readonly RadioButton _loadCasesSourceRadioButton;
        private readonly RadioButton _rsnSourceRadioButton;
        private readonly RadioButton _rsuSourceRadioButton;
        /// <summary>
        /// Holds the buttons of both the bar group and the plate group, so SelectComponent enforces
        /// one selected component across both groups.
        /// </summary>
        private readonly List<ToggleButton> _componentButtons = new List<ToggleButton>();
        /// <summary>
        /// Holds one check box per Ordinary load case only, in catalog order; each box's Tag
        /// carries its LiraLoadCaseOption.
        /// </summary>
        private readonly List<CheckBox> _loadCaseCheckBoxes = new List<CheckBox>();
        /// <summary>
        /// Holds the buttons of both families. Selection code filters this list by Family, so
        /// choosing an Rsn option leaves the highlighted Rsu button untouched.
        /// </summary>
        private readonly List<ToggleButton> _combinationButtons = new List<ToggleButton>();
        /// <summary>
        /// Stays null until a component is selected; RestoreLastSelection always selects one,
        /// falling back to the first bar component.
        /// </summary>
        private LiraResultComponentOption _selectedComponent;
        /// <summary>
        /// Kept separately from the Rsu choice, so switching the source radio button back and forth
        /// keeps each family's last option.
        /// </summary>
        private LiraCombinationOption _selectedRsnOption;
        private LiraCombinationOption _selectedRsuOption;

        public ReinforcementValueWindow(
            LiraMosaicCatalog catalog,
            IReadOnlyList<TextNoteTypeOption> textTypes,
            Func<LiraMosaicSelection, TextNoteTypeOption, bool> applyAction,
            Func<bool> deleteTextNotesAction)
        {
            // The catalog is only read during construction and is never stored, so later
            // availability checks depend on the controls built here.
            if (catalog == null) throw new ArgumentNullException(nameof(catalog));
            _applyAction = applyAction ?? throw new ArgumentNullException(nameof(applyAction));
            _deleteTextNotesAction = deleteTextNotesAction ?? throw new ArgumentNullException(nameof(deleteTextNotesAction));

            Title = PluginVersionInfo.FormatWindowTitle("Мозаика результатов", typeof(ReinforcementValueWindow).Assembly);
            Width = 620;
            Height = 820;
            MinWidth = 500;
            MinHeight = 550;
            ResizeMode = ResizeMode.CanResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(238, 238, 238));
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 13;

            DockPanel root = new DockPanel
            {
                LastChildFill = true,
                Margin = new Thickness(18)
            };

            StackPanel buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };

            // IsDefault makes the Enter key trigger the apply handler.
            _applyButton = new Button { Content = "Разместить / обновить", Width = 176, Height = 32, IsDefault = true };
            _applyButton.Click += OnApplyClick;
            buttons.Children.Add(_applyButton);

            _deleteTextNotesButton = new Button { Content = "Удалить TextNote", Width = 132, Height = 32, Margin = new Thickness(10, 0, 0, 0) };
            _deleteTextNotesButton.Click += OnDeleteTextNotesClick;
            buttons.Children.Add(_deleteTextNotesButton);

            Button closeButton = new Button { Content = "Закрыть", Width = 92, Height = 32, Margin = new Thickness(10, 0, 0, 0) };
            closeButton.Click += (sender, args) => Close();
            buttons.Children.Add(closeButton);
            // The button row must be docked and added before the scroll viewer, because with
            // LastChildFill the last child gets the remaining space.
            DockPanel.SetDock(buttons, Dock.Bottom);
            root.Children.Add(buttons);

            // Disabling horizontal scrolling constrains the content to the window width, so
            // wrapping text such as the hint below actually wraps.
            ScrollViewer contentScrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            root.Children.Add(contentScrollViewer);

            StackPanel content = new StackPanel();
            contentScrollViewer.Content = content;

            content.Children.Add(new TextBlock
            {
                Text = "Выберите компоненту результата, загружение и типоразмер текста.",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 0, 2, 12),
                Foreground = new SolidColorBrush(Color.FromRgb(65, 65, 65))
            });

            content.Children.Add(CreateResultGroup(
                "Усилия в стержнях",
                LiraResultComponentOption.BarComponents,
                columns: 6));
            content.Children.Add(CreateResultGroup(
                "Напряжения в пластинах",
                LiraResultComponentOption.PlateComponents,
                columns: 5));

            _loadCasesSourceRadioButton = CreateSourceRadioButton("Загружения");
            _rsnSourceRadioButton = CreateSourceRadioButton("РСН");
            _rsuSourceRadioButton = CreateSourceRadioButton("РСУ");
            // Rsn is offered when the catalog has either plain values or extrema for it; Rsu needs
            // plain values only.
            _rsnSourceRadioButton.IsEnabled = catalog.HasRsnValues || catalog.HasRsnExtrema;
            _rsuSourceRadioButton.IsEnabled = catalog.HasRsuValues;
            // These handlers can fire before every group exists, which is why
            // UpdateResultSourceControls returns early while any group field is still null.
            _loadCasesSourceRadioButton.Checked += OnResultSourceChanged;
            _rsnSourceRadioButton.Checked += OnResultSourceChanged;
            _rsuSourceRadioButton.Checked += OnResultSourceChanged;

            StackPanel sourcePanel = new StackPanel { Orientation = Orientation.Horizontal };
            sourcePanel.Children.Add(_loadCasesSourceRadioButton);
            sourcePanel.Children.Add(_rsnSourceRadioButton);
            sourcePanel.Children.Add(_rsuSourceRadioButton);
            content.Children.Add(CreateControlGroup("Источник значений", sourcePanel));

            // Starts with no load case selected; RestoreLastSelection chooses the stored case, the
            // first case, or leaves -1 when the list is empty.
            _loadCaseComboBox = new ComboBox
            {
                Height = 32,
                ItemsSource = catalog.LoadCases,
                SelectedIndex = -1,
                IsTextSearchEnabled = true,
                MaxDropDownHeight = 300,
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 2)
            };
            _loadCaseGroup = CreateControlGroup("Выбор загружения", _loadCaseComboBox);
            content.Children.Add(_loadCaseGroup);

            _useLoadCaseExtremaCheckBox = new CheckBox
            {
                Content = "Экстремумы из загружений",
                Margin = new Thickness(0, 2, 0, 8),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            // Both events share one handler, so the panel visibility and the enabled states are
            // recomputed whichever way the box changes.
            _useLoadCaseExtremaCheckBox.Checked += OnLoadCaseExtremaModeChanged;
            _useLoadCaseExtremaCheckBox.Unchecked += OnLoadCaseExtremaModeChanged;

            // Index 0 is the first mode CreateExtremumModeOptions returns;
            // RestoreLoadCaseExtremaSelection may move it to the stored mode.
            _loadCaseExtremumModeComboBox = new ComboBox
            {
                Height = 32,
                ItemsSource = CreateExtremumModeOptions(),
                SelectedIndex = 0,
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 2, 0, 8)
            };

            StackPanel checkBoxPanel = new StackPanel();
            // Only Ordinary load cases can take part in an extremum; other kinds appear in the
            // single-case combo box but get no check box.
            foreach (LiraLoadCaseOption loadCase in catalog.LoadCases.Where(lc => lc.Kind == LiraLoadCaseKind.Ordinary))
            {
                CheckBox checkBox = new CheckBox
                {
                    Content = loadCase.DisplayName,
                    Tag = loadCase,
                    Margin = new Thickness(2, 3, 2, 3)
                };
                _loadCaseCheckBoxes.Add(checkBox);
                checkBoxPanel.Children.Add(checkBox);
            }

            StackPanel secondaryButtons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 6)
            };
            Button selectAllButton = new Button { Content = "Выбрать все", Width = 104, Height = 27 };
            selectAllButton.Click += (sender, args) => SetAllLoadCasesSelected(true);
            secondaryButtons.Children.Add(selectAllButton);
            Button clearButton = new Button { Content = "Снять выбор", Width = 104, Height = 27, Margin = new Thickness(8, 0, 0, 0) };
            clearButton.Click += (sender, args) => SetAllLoadCasesSelected(false);
            secondaryButtons.Children.Add(clearButton);

            // Stays hidden until the extremum check box is ticked; OnLoadCaseExtremaModeChanged
            // toggles it.
            _loadCaseExtremaPanel = new StackPanel { Visibility = Visibility.Collapsed };
            _loadCaseExtremaPanel.Children.Add(new TextBlock { Text = "Режим экстремума", Margin = new Thickness(0, 0, 0, 2) });
            _loadCaseExtremaPanel.Children.Add(_loadCaseExtremumModeComboBox);
            _loadCaseExtremaPanel.Children.Add(secondaryButtons);
            _loadCaseExtremaPanel.Children.Add(new ScrollViewer
            {
                Height = 140,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = checkBoxPanel
            });

            StackPanel extremaContent = new StackPanel();
            extremaContent.Children.Add(_useLoadCaseExtremaCheckBox);
            extremaContent.Children.Add(_loadCaseExtremaPanel);
            _loadCaseExtremaGroup = CreateControlGroup("Расчёт экстремума", extremaContent);
            content.Children.Add(_loadCaseExtremaGroup);

            // With no ordinary load cases an extremum cannot be formed, so the check box is
            // disabled here. UpdateResultSourceControls keeps it disabled through the same count
            // test.
            if (_loadCaseCheckBoxes.Count == 0)
            {
                _useLoadCaseExtremaCheckBox.IsEnabled = false;
                _useLoadCaseExtremaCheckBox.ToolTip = "В видимых DirectShape не найдены обычные загружения.";
            }


            // Each button of this group is enabled only when catalog.IsAvailable returns true for
            // its option.
            _rsnGroup = CreateCombinationResultGroup(
                "Значения по РСН",
                LiraCombinationOption.RsnOptions,
                columns: 3,
                catalog: catalog);
            content.Children.Add(_rsnGroup);
            _rsuGroup = CreateCombinationResultGroup(
                "Значения по РСУ",
                LiraCombinationOption.RsuOptions,
                columns: 2,
                catalog: catalog);
            content.Children.Add(_rsuGroup);

            // Starts unselected; RestoreLastSelection picks the stored name, the default type, or
            // the first entry.
            _textTypeComboBox = new ComboBox
            {
                Height = 32,
                ItemsSource = textTypes,
                SelectedIndex = -1,
                IsTextSearchEnabled = true,
                MaxDropDownHeight = 300,
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 2)
            };

            content.Children.Add(CreateControlGroup("Типоразмер текста", _textTypeComboBox));

            _suppressUpdateDialogCheckBox = new CheckBox
            {
                Content = "Не показывать TaskDialog",
                Margin = new Thickness(2, 0, 2, 12),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            content.Children.Add(_suppressUpdateDialogCheckBox);

            // Restoring must wait until every control exists, because it sets selections that
            // raise events which touch all the groups.
            RestoreLastSelection(catalog, textTypes);

            Content = root;
        }

        /// <summary>
        /// Assigned only by the apply handler after validation passes, so it holds the last
        /// submitted choice rather than the live one.
        /// </summary>
        public LiraMosaicSelection SelectedSelection { get; private set; }

        /// <summary>
        /// Set at the start of text-type validation in the apply handler, so it can be null after a
        /// failed apply.
        /// </summary>
        public TextNoteTypeOption SelectedTextType { get; private set; }

        /// <summary>
        /// Builds a selection from the live controls with the same precedence as the apply handler:
        /// Rsn, then Rsu, then the load-case extremum, then the single load case. Unlike apply, it
        /// ignores the text type, shows no messages and saves nothing; any missing piece simply
        /// makes it return false with a null selection.
        /// </summary>
        public bool TryGetCurrentSelection(out LiraMosaicSelection selection)
        {
            selection = null;
            if (_selectedComponent == null)
            {
                return false;
            }

            ResultSourceMode source = GetResultSource();
            if (source == ResultSourceMode.Rsn)
            {
                if (_selectedRsnOption == null)
                {
                    return false;
                }

                selection = new LiraMosaicSelection(_selectedComponent, _selectedRsnOption);
                return true;
            }

            if (source == ResultSourceMode.Rsu)
            {
                if (_selectedRsuOption == null)
                {
                    return false;
                }

                selection = new LiraMosaicSelection(_selectedComponent, _selectedRsuOption);
                return true;
            }

            // The extremum branch needs at least one ticked load case and a mode. For example, two
            // ticked cases with MAX chosen produce a selection carrying both cases and the Maximum
            // mode.
            if (_useLoadCaseExtremaCheckBox.IsChecked == true)
            {
                IReadOnlyList<LiraLoadCaseOption> selectedLoadCases = GetSelectedLoadCases();
                ExtremumModeOption mode = _loadCaseExtremumModeComboBox.SelectedItem as ExtremumModeOption;
                if (selectedLoadCases.Count == 0 || mode == null)
                {
                    return false;
                }

                selection = new LiraMosaicSelection(_selectedComponent, selectedLoadCases, mode.Mode);
                return true;
            }

            // This is the single-load-case branch, which also returns false when the catalog had
            // no load cases and the combo box is empty.
            LiraLoadCaseOption loadCase = _loadCaseComboBox.SelectedItem as LiraLoadCaseOption;
            if (loadCase == null)
            {
                return false;
            }

            selection = new LiraMosaicSelection(_selectedComponent, loadCase);
            return true;
        }


        /// <summary>
        /// Creates one ToggleButton per component inside a uniform grid, registering every button
        /// in _componentButtons so selection can be cleared across groups.
        /// </summary>
        private GroupBox CreateResultGroup(string title, IReadOnlyList<LiraResultComponentOption> components, int columns)
        {
            // Rows = 0 lets UniformGrid derive the row count from the child count; for example, 7
            // buttons in 5 columns give 2 rows.
            UniformGrid grid = new UniformGrid
            {
                Columns = columns,
                Rows = 0,
                Margin = new Thickness(0, 4, 0, 2)
            };

            foreach (LiraResultComponentOption component in components)
            {
                ToggleButton button = new ToggleButton
                {
                    Content = component.DisplayName,
                    Tag = component,
                    Height = 42,
                    Margin = new Thickness(3),
                    Background = ButtonBackground,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(170, 170, 170)),
                    Foreground = AccentBrush,
                    FontFamily = new FontFamily("Cambria"),
                    FontSize = 15,
                    FontWeight = FontWeights.SemiBold,
                    ToolTip = title + ": " + component.DisplayName
                };
                // Every component button shares one click handler, which reads the option back
                // from Tag.
                button.Click += OnComponentClick;
                _componentButtons.Add(button);
                grid.Children.Add(button);
            }

            return CreateControlGroup(title, grid);
        }

        /// <summary>
        /// Works like CreateResultGroup, but disables buttons whose option has no stored data in
        /// the catalog and gives those buttons an explanatory tooltip instead.
        /// </summary>
        private GroupBox CreateCombinationResultGroup(
            string title,
            IReadOnlyList<LiraCombinationOption> options,
            int columns,
            LiraMosaicCatalog catalog)
        {
            UniformGrid grid = new UniformGrid
            {
                Columns = columns,
                Rows = 0,
                Margin = new Thickness(0, 4, 0, 2)
            };

            foreach (LiraCombinationOption option in options)
            {
                // Availability is fixed at construction; the buttons are not re-evaluated later.
                bool available = catalog.IsAvailable(option);
                ToggleButton button = new ToggleButton
                {
                    Content = option.DisplayName,
                    Tag = option,
                    MinHeight = 38,
                    Margin = new Thickness(3),
                    Padding = new Thickness(5, 3, 5, 3),
                    Background = ButtonBackground,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(170, 170, 170)),
                    Foreground = AccentBrush,
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    IsEnabled = available,
                    ToolTip = available
                        ? title + ": " + option.DisplayName
                        : "Для этого режима в видимых DirectShape нет сохранённых данных."
                };
                button.Click += OnCombinationClick;
                _combinationButtons.Add(button);
                grid.Children.Add(button);
            }

            return CreateControlGroup(title, grid);
        }

        /// <summary>
        /// The shared GroupName makes the three source buttons mutually exclusive, so at most one
        /// is checked and GetResultSource can test them in sequence.
        /// </summary>
        private static RadioButton CreateSourceRadioButton(string text)
        {
            return new RadioButton
            {
                Content = text,
                GroupName = "ResultSource",
                Margin = new Thickness(2, 2, 24, 2),
                VerticalContentAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// Wraps content in a GroupBox with a SemiBold header. Because the header weight is
        /// inherited, direct Control content is reset to Normal.
        /// </summary>
        private static GroupBox CreateControlGroup(string title, UIElement content)
        {
            GroupBox group = new GroupBox
            {
                Header = title,
                Margin = new Thickness(0, 0, 0, 12),
                Padding = new Thickness(10, 7, 10, 9),
                Background = new SolidColorBrush(Color.FromRgb(250, 250, 250)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(178, 178, 178)),
                FontWeight = FontWeights.SemiBold
            };
            // Panels such as StackPanel and UniformGrid are not Controls, so their children keep
            // the inherited SemiBold unless they set their own weight.
            if (content is Control contentControl) contentControl.FontWeight = FontWeights.Normal;
            group.Content = content;
            return group;
        }

        private void OnComponentClick(object sender, RoutedEventArgs e)
        {
            // The Tag holds the option set in CreateResultGroup; a sender without such a Tag is
            // ignored.
            LiraResultComponentOption component = (sender as ToggleButton)?.Tag as LiraResultComponentOption;
            if (component != null)
            {
                SelectComponent(component);
            }
        }

        /// <summary>
        /// Records the component and repaints every component button. WPF's own toggle on click
        /// would uncheck an already checked button, but forcing IsChecked here keeps a re-clicked
        /// button selected.
        /// </summary>
        private void SelectComponent(LiraResultComponentOption component)
        {
            _selectedComponent = component;
            foreach (ToggleButton button in _componentButtons)
            {
                // Tag is typed as object, so == compares references; this matches only the exact
                // option instance stored in that button.
                bool isSelected = button.Tag == component;
                button.IsChecked = isSelected;
                button.Background = isSelected ? SelectedButtonBackground : ButtonBackground;
            }
        }

        /// <summary>
        /// Records the clicked option in its family and checks that family's source radio button.
        /// Checking the radio raises Checked, which recomputes the enabled groups.
        /// </summary>
        private void OnCombinationClick(object sender, RoutedEventArgs e)
        {
            LiraCombinationOption option = (sender as ToggleButton)?.Tag as LiraCombinationOption;
            if (option == null)
            {
                return;
            }

            SelectCombinationOption(option);
            if (option.Family == LiraCombinationFamily.Rsn)
            {
                _rsnSourceRadioButton.IsChecked = true;
            }
            else
            {
                _rsuSourceRadioButton.IsChecked = true;
            }
        }

        /// <summary>
        /// Updates only the field and buttons of the option's family, so an Rsu choice survives
        /// while the user works in Rsn and the reverse.
        /// </summary>
        private void SelectCombinationOption(LiraCombinationOption option)
        {
            if (option.Family == LiraCombinationFamily.Rsn)
            {
                _selectedRsnOption = option;
            }
            else
            {
                _selectedRsuOption = option;
            }

            foreach (ToggleButton button in _combinationButtons)
            {
                LiraCombinationOption buttonOption = button.Tag as LiraCombinationOption;
                // Buttons of the other family are skipped, so their highlight and IsChecked state
                // stay as they were.
                if (buttonOption == null || buttonOption.Family != option.Family)
                {
                    continue;
                }

                // Matching is by reference, because the buttons hold the same instances as the
                // static option lists.
                bool isSelected = ReferenceEquals(buttonOption, option);
                button.IsChecked = isSelected;
                button.Background = isSelected ? SelectedButtonBackground : ButtonBackground;
            }
        }

        private void OnResultSourceChanged(object sender, RoutedEventArgs e)
        {
            UpdateResultSourceControls();
        }

        /// <summary>
        /// Shows the extremum panel only while the box is ticked, then re-derives which groups are
        /// enabled. RestoreLoadCaseExtremaSelection also calls this method directly.
        /// </summary>
        private void OnLoadCaseExtremaModeChanged(object sender, RoutedEventArgs e)
        {
            bool useLoadCaseExtrema = _useLoadCaseExtremaCheckBox.IsChecked == true;
            _loadCaseExtremaPanel.Visibility = useLoadCaseExtrema ? Visibility.Visible : Visibility.Collapsed;
            UpdateResultSourceControls();
        }

        /// <summary>
        /// Derives every group's enabled state from the checked source radio button, so only the
        /// active source can be edited.
        /// </summary>
        private void UpdateResultSourceControls()
        {
            // The constructor attaches event handlers before these groups are created; this guard
            // turns early calls into no-ops.
            if (_loadCaseGroup == null || _loadCaseExtremaGroup == null || _rsnGroup == null || _rsuGroup == null)
            {
                return;
            }

            bool useLoadCases = _loadCasesSourceRadioButton.IsChecked == true;
            // The extremum only counts while the load-case source is active; under Rsn or Rsu a
            // ticked box has no effect here.
            bool useLoadCaseExtrema = useLoadCases && _useLoadCaseExtremaCheckBox.IsChecked == true;
            _loadCaseGroup.IsEnabled = useLoadCases;
            _loadCaseExtremaGroup.IsEnabled = useLoadCases;
            // The single-case combo box is locked while an extremum over several cases is in use,
            // because the two choices are exclusive.
            _loadCaseComboBox.IsEnabled = useLoadCases && !useLoadCaseExtrema;
            // This repeats the empty-list rule from the constructor, so re-enabling the load-case
            // source cannot enable an extremum without any ordinary cases.
            _useLoadCaseExtremaCheckBox.IsEnabled = useLoadCases && _loadCaseCheckBoxes.Count > 0;
            _rsnGroup.IsEnabled = _rsnSourceRadioButton.IsChecked == true;
            _rsuGroup.IsEnabled = _rsuSourceRadioButton.IsChecked == true;
        }

        private void SetAllLoadCasesSelected(bool isSelected)
        {
            foreach (CheckBox checkBox in _loadCaseCheckBoxes)
            {
                checkBox.IsChecked = isSelected;
            }
        }

        /// <summary>
        /// Returns the ticked load cases in check-box order; the result is empty, not null, when
        /// nothing is ticked.
        /// </summary>
        private IReadOnlyList<LiraLoadCaseOption> GetSelectedLoadCases()
        {
            List<LiraLoadCaseOption> selectedLoadCases = new List<LiraLoadCaseOption>();
            foreach (CheckBox checkBox in _loadCaseCheckBoxes)
            {
                if (checkBox.IsChecked != true)
                {
                    continue;
                }

                LiraLoadCaseOption loadCase = checkBox.Tag as LiraLoadCaseOption;
                if (loadCase != null)
                {
                    selectedLoadCases.Add(loadCase);
                }
            }

            return selectedLoadCases;
        }

        /// <summary>
        /// Validates the branch for the current source and shows an information message, returning
        /// early, at the first missing piece. It then stores the selection and text type in the
        /// public properties, saves the settings and invokes the apply delegate while the action
        /// buttons are disabled.
        /// </summary>
        private void OnApplyClick(object sender, RoutedEventArgs e)
        {
            if (_selectedComponent == null)
            {
                ShowInformation("Выберите компоненту усилий или напряжений.");
                return;
            }

            ResultSourceMode source = GetResultSource();
            // The extremum is used only when the load-case source is active and the box is ticked;
            // a box left ticked under Rsn or Rsu is ignored.
            bool useLoadCaseExtrema = source == ResultSourceMode.LoadCases
                && _useLoadCaseExtremaCheckBox.IsChecked == true;
            LiraLoadCaseOption loadCase = null;
            IReadOnlyList<LiraLoadCaseOption> selectedLoadCases = null;
            ExtremumModeOption extremumMode = null;
            LiraCombinationOption combination = null;

            if (source == ResultSourceMode.Rsn)
            {
                combination = _selectedRsnOption;
                if (combination == null)
                {
                    ShowInformation("Выберите значение в блоке РСН.");
                    return;
                }
            }
            else if (source == ResultSourceMode.Rsu)
            {
                combination = _selectedRsuOption;
                if (combination == null)
                {
                    ShowInformation("Выберите значение в блоке РСУ.");
                    return;
                }
            }
            else if (useLoadCaseExtrema)
            {
                selectedLoadCases = GetSelectedLoadCases();
                if (selectedLoadCases.Count == 0)
                {
                    ShowInformation("Выберите хотя бы одно загружение для расчёта экстремума.");
                    return;
                }

                extremumMode = _loadCaseExtremumModeComboBox.SelectedItem as ExtremumModeOption;
                if (extremumMode == null)
                {
                    ShowInformation("Выберите режим экстремума MAX, MIN или ABS.");
                    return;
                }
            }
            else if (source == ResultSourceMode.LoadCases)
            {
                loadCase = _loadCaseComboBox.SelectedItem as LiraLoadCaseOption;
                if (loadCase == null)
                {
                    ShowInformation("В видимых DirectShape не найдены загружения. Сначала импортируйте результаты из CreateDirectShapes.");
                    return;
                }
            }

            // The text type is checked after the source, so with both missing only the source
            // message appears.
            SelectedTextType = _textTypeComboBox.SelectedItem as TextNoteTypeOption;
            if (SelectedTextType == null)
            {
                ShowInformation("Выберите типоразмер текста.");
                return;
            }

            // Exactly one branch applies: the extremum when it is active, otherwise the
            // combination set by Rsn/Rsu, otherwise the single load case, which the branches above
            // guarantee is not null.
            SelectedSelection = useLoadCaseExtrema
                ? new LiraMosaicSelection(_selectedComponent, selectedLoadCases, extremumMode.Mode)
                : combination != null
                    ? new LiraMosaicSelection(_selectedComponent, combination)
                    : new LiraMosaicSelection(_selectedComponent, loadCase);
            // Settings are saved before the delegate runs, so the choice is kept even if applying
            // fails. The combo box's load case is passed in every mode, so the single-case choice
            // is remembered alongside a combination or an extremum.
            SaveLastSelection(
                SelectedSelection,
                SelectedTextType,
                _loadCaseComboBox.SelectedItem as LiraLoadCaseOption,
                source,
                _suppressUpdateDialogCheckBox.IsChecked == true);
            try
            {
                SetExecutionBusy(true);
                // A true result leaves the buttons disabled until SetExecutionBusy(false) is
                // called; a false result or an exception re-enables them here.
                bool requestAccepted = _applyAction(SelectedSelection, SelectedTextType);
                if (!requestAccepted)
                {
                    SetExecutionBusy(false);
                }
            }
            catch (Exception ex)
            {
                SetExecutionBusy(false);
                MessageBox.Show(this, "Не удалось сформировать мозаику результатов: " + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Rsn is tested before Rsu, and LoadCases is the result when neither is checked, including
        /// when no radio button is checked at all.
        /// </summary>
        private ResultSourceMode GetResultSource()
        {
            if (_rsnSourceRadioButton.IsChecked == true)
            {
                return ResultSourceMode.Rsn;
            }

            if (_rsuSourceRadioButton.IsChecked == true)
            {
                return ResultSourceMode.Rsu;
            }

            return ResultSourceMode.LoadCases;
        }

        private void ShowInformation(string message)
        {
            MessageBox.Show(this, message, Title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Public so that code outside the window can re-enable the apply and delete buttons once
        /// an accepted request finishes. The close button is never disabled.
        /// </summary>
        public void SetExecutionBusy(bool isBusy)
        {
            _applyButton.IsEnabled = !isBusy;
            _deleteTextNotesButton.IsEnabled = !isBusy;
        }

        /// <summary>
        /// Follows the apply handler's busy pattern but needs no selection; errors go through
        /// ShowExecutionError rather than a direct message box.
        /// </summary>
        private void OnDeleteTextNotesClick(object sender, RoutedEventArgs e)
        {
            try
            {
                SetExecutionBusy(true);
                bool requestAccepted = _deleteTextNotesAction();
                if (!requestAccepted)
                {
                    SetExecutionBusy(false);
                }
            }
            catch (Exception ex)
            {
                SetExecutionBusy(false);
                ShowExecutionError("Не удалось удалить TextNote: " + ex.Message);
            }
        }

        public void ShowExecutionError(string message)
        {
            MessageBox.Show(this, message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Shows nothing when the report is null or the suppress box is ticked. A skipped
        /// synchronization is shown as a warning, and any other report as an information dialog;
        /// both include the same counter breakdown.
        /// </summary>
        public void ShowExecutionReport(ReinforcementTextNoteReport report)
        {
            if (report == null || _suppressUpdateDialogCheckBox.IsChecked == true)
            {
                return;
            }

            string message;
            MessageBoxImage icon;
            if (report.SynchronizationSkipped)
            {
                message = "Для выбранного результата не найдено ни одной подходящей подписи. Существующая мозаика на виде оставлена без изменений.\n\n"
                    + BuildReportDetails(report);
                icon = MessageBoxImage.Warning;
            }
            else
            {
                message = "Мозаика результатов обновлена.\n\n" + BuildReportDetails(report);
                icon = MessageBoxImage.Information;
            }

            MessageBox.Show(this, message, Title, MessageBoxButton.OK, icon);
        }

        /// <summary>
        /// Respects the same suppress check box as the execution report, so ticking it silences
        /// both dialogs.
        /// </summary>
        public void ShowDeletionReport(int deletedCount)
        {
            if (_suppressUpdateDialogCheckBox.IsChecked == true)
            {
                return;
            }

            MessageBox.Show(
                this,
                "Удалено TextNote: " + deletedCount + ".",
                Title,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// Joins the report counters into one line per counter, separated by newlines, for the
        /// message box text.
        /// </summary>
        private static string BuildReportDetails(ReinforcementTextNoteReport report)
        {
            return "Видимых DirectShape: " + report.VisibleDirectShapes + "\n"
                + "Со значением: " + report.DirectShapesWithValue + "\n"
                + "Создано: " + report.Created + "\n"
                + "Обновлено: " + report.Updated + "\n"
                + "Удалено устаревших: " + report.Removed + "\n"
                + "Пропущено без значения: " + report.SkippedWithoutValue + "\n"
                + "Пропущено по ориентации: " + report.SkippedNotParallel + "\n"
                + "Пропущено без геометрии: " + report.SkippedWithoutGeometry;
        }

        /// <summary>
        /// Loads the stored settings once and passes them to each restore step. Every step
        /// tolerates null settings or stale values by falling back to a default: the first bar
        /// component, the first load case, the default text type, and so on.
        /// </summary>
        private void RestoreLastSelection(
            LiraMosaicCatalog catalog,
            IReadOnlyList<TextNoteTypeOption> textTypes)
        {
            ReinforcementTextWindowSettings settings = ReinforcementTextWindowSettingsStore.Load();
            IReadOnlyList<LiraLoadCaseOption> loadCases = catalog.LoadCases;

            LiraResultComponentOption component = FindComponent(settings);
            // If the stored component is missing or unknown, the first bar component is selected,
            // so _selectedComponent is never null after construction.
            SelectComponent(component ?? LiraResultComponentOption.BarComponents[0]);

            // Falls back to index 0 when any load case exists, and to -1 for an empty catalog.
            int selectedLoadCaseIndex = FindLoadCaseIndex(loadCases, settings);
            _loadCaseComboBox.SelectedIndex = selectedLoadCaseIndex >= 0
                ? selectedLoadCaseIndex
                : loadCases.Count > 0 ? 0 : -1;

            // This step runs before the source radio buttons are set, so it reads the extremum
            // box's IsEnabled while that still reflects only whether ordinary load cases exist.
            RestoreLoadCaseExtremaSelection(settings);

            RestoreCombinationSelection(settings, catalog);

            // The null-conditional lets a missing settings object behave like a missing name,
            // which leads to the default text type.
            int selectedTextTypeIndex = FindTextTypeIndex(textTypes, settings?.TextTypeName);
            _textTypeComboBox.SelectedIndex = selectedTextTypeIndex >= 0
                ? selectedTextTypeIndex
                : GetDefaultTextTypeIndex(textTypes);
            _suppressUpdateDialogCheckBox.IsChecked = settings != null && settings.SuppressUpdateDialog;
        }

        /// <summary>
        /// Chooses the stored combination option and the source radio button through a chain of
        /// fallbacks, ending with a call that fixes the groups' enabled states.
        /// </summary>
        private void RestoreCombinationSelection(
            ReinforcementTextWindowSettings settings,
            LiraMosaicCatalog catalog)
        {
            // A failed TryParse overwrites source with default(ResultSourceMode), which is
            // LoadCases because it is the first member.
            ResultSourceMode source = ResultSourceMode.LoadCases;
            if (settings != null)
            {
                Enum.TryParse(settings.ResultSource, true, out source);
            }

            // An option is only usable when the catalog has data for it; a stored id whose data is
            // gone falls through to the first available option of the stored source's family.
            LiraCombinationOption option = FindCombinationOption(settings?.CombinationOptionId);
            if (option == null || !catalog.IsAvailable(option))
            {
                if (source == ResultSourceMode.Rsn)
                {
                    option = FindFirstAvailableOption(LiraCombinationOption.RsnOptions, catalog);
                }
                else if (source == ResultSourceMode.Rsu)
                {
                    option = FindFirstAvailableOption(LiraCombinationOption.RsuOptions, catalog);
                }
            }

            // When the catalog has no load cases, the load-case source cannot be used, so the
            // first available Rsn option, or else Rsu option, is taken. For example, a catalog
            // with only Rsu data lands on the first available Rsu option.
            if (option == null || !catalog.IsAvailable(option))
            {
                if (catalog.LoadCases.Count == 0)
                {
                    option = FindFirstAvailableOption(LiraCombinationOption.RsnOptions, catalog)
                        ?? FindFirstAvailableOption(LiraCombinationOption.RsuOptions, catalog);
                }
            }

            if (option != null && catalog.IsAvailable(option))
            {
                SelectCombinationOption(option);
            }

            // A surviving option checks its family's radio button; otherwise the first usable
            // source wins: load cases, then an enabled Rsn, then an enabled Rsu, with load cases
            // as the last resort.
            if (option != null && catalog.IsAvailable(option) && option.Family == LiraCombinationFamily.Rsn)
            {
                _rsnSourceRadioButton.IsChecked = true;
            }
            else if (option != null && catalog.IsAvailable(option) && option.Family == LiraCombinationFamily.Rsu)
            {
                _rsuSourceRadioButton.IsChecked = true;
            }
            else if (catalog.LoadCases.Count > 0)
            {
                _loadCasesSourceRadioButton.IsChecked = true;
            }
            else if (_rsnSourceRadioButton.IsEnabled)
            {
                _rsnSourceRadioButton.IsChecked = true;
            }
            else if (_rsuSourceRadioButton.IsEnabled)
            {
                _rsuSourceRadioButton.IsChecked = true;
            }
            else
            {
                _loadCasesSourceRadioButton.IsChecked = true;
            }

            // Called explicitly because checking a radio button that is already checked raises no
            // Checked event, so the enabled states would otherwise not be refreshed.
            UpdateResultSourceControls();
        }

        /// <summary>
        /// Returns the first option, in list order, that the catalog reports as available, or null
        /// when none is.
        /// </summary>
        private static LiraCombinationOption FindFirstAvailableOption(
            IReadOnlyList<LiraCombinationOption> options,
            LiraMosaicCatalog catalog)
        {
            foreach (LiraCombinationOption option in options)
            {
                if (catalog.IsAvailable(option))
                {
                    return option;
                }
            }

            return null;
        }

        /// <summary>
        /// Searches the Rsn options before the Rsu options and compares ids ignoring case; a blank
        /// id returns null without searching.
        /// </summary>
        private static LiraCombinationOption FindCombinationOption(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return null;
            }

            foreach (IReadOnlyList<LiraCombinationOption> options in new[]
            {
                LiraCombinationOption.RsnOptions,
                LiraCombinationOption.RsuOptions
            })
            {
                foreach (LiraCombinationOption option in options)
                {
                    if (string.Equals(option.Id, id, StringComparison.OrdinalIgnoreCase))
                    {
                        return option;
                    }
                }
            }

            return null;
        }

        private static LiraResultComponentOption FindComponent(
            ReinforcementTextWindowSettings settings)
        {
            // A missing or unparsable family yields null, which makes the caller fall back to the
            // first bar component.
            if (settings == null || !Enum.TryParse(settings.ResultFamily, true, out LiraResultFamily family))
            {
                return null;
            }

            // Any parsed family other than BarForces is searched among the plate components.
            foreach (LiraResultComponentOption component in family == LiraResultFamily.BarForces
                ? LiraResultComponentOption.BarComponents
                : LiraResultComponentOption.PlateComponents)
            {
                if (string.Equals(component.StorageKey, settings.ComponentKey, StringComparison.OrdinalIgnoreCase))
                {
                    return component;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the catalog index of the stored load case, or -1. For a non-Ordinary kind the
        /// first case of that kind matches regardless of value; an Ordinary case must also match
        /// the stored value ignoring case, so a stored value of "3" finds the ordinary case whose
        /// StorageValue is "3".
        /// </summary>
        private static int FindLoadCaseIndex(
            IReadOnlyList<LiraLoadCaseOption> loadCases,
            ReinforcementTextWindowSettings settings)
        {
            if (settings == null || !Enum.TryParse(settings.LoadCaseKind, true, out LiraLoadCaseKind kind))
            {
                return -1;
            }

            for (int index = 0; index < loadCases.Count; index++)
            {
                LiraLoadCaseOption loadCase = loadCases[index];
                if (loadCase.Kind != kind)
                {
                    continue;
                }

                if (kind != LiraLoadCaseKind.Ordinary
                    || string.Equals(loadCase.StorageValue, settings.LoadCaseValue, StringComparison.OrdinalIgnoreCase))
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// Matches display names with the current culture ignoring case; a blank name or no match
        /// returns -1.
        /// </summary>
        private static int FindTextTypeIndex(IReadOnlyList<TextNoteTypeOption> textTypes, string textTypeName)
        {
            if (string.IsNullOrWhiteSpace(textTypeName))
            {
                return -1;
            }

            for (int index = 0; index < textTypes.Count; index++)
            {
                if (string.Equals(textTypes[index].DisplayName, textTypeName, StringComparison.CurrentCultureIgnoreCase))
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// Prefers the first type flagged IsDefault, otherwise index 0, and returns -1 only for a
        /// null or empty list.
        /// </summary>
        private static int GetDefaultTextTypeIndex(IReadOnlyList<TextNoteTypeOption> textTypes)
        {
            if (textTypes == null || textTypes.Count == 0)
            {
                return -1;
            }

            for (int index = 0; index < textTypes.Count; index++)
            {
                if (textTypes[index].IsDefault)
                {
                    return index;
                }
            }

            return 0;
        }

        /// <summary>
        /// Restores the extremum mode, the ticked load cases and the extremum check box, then
        /// synchronises panel visibility and enabled states.
        /// </summary>
        private void RestoreLoadCaseExtremaSelection(ReinforcementTextWindowSettings settings)
        {
            LiraLoadCaseExtremumMode mode = LiraLoadCaseExtremumMode.Maximum;
            if (settings != null)
            {
                // If the stored text doesn't parse, TryParse overwrites mode with the enum's
                // default value, so the Maximum initialisation only holds when settings are null.
                // If no item matches, the combo box keeps index 0.
                Enum.TryParse(settings.LoadCaseExtremumMode, true, out mode);
            }

            for (int index = 0; index < _loadCaseExtremumModeComboBox.Items.Count; index++)
            {
                ExtremumModeOption item = _loadCaseExtremumModeComboBox.Items[index] as ExtremumModeOption;
                if (item != null && item.Mode == mode)
                {
                    _loadCaseExtremumModeComboBox.SelectedIndex = index;
                    break;
                }
            }

            // Ticks are restored only when some values were stored; otherwise every box keeps its
            // initial unticked state. Boxes whose value is absent from the stored list are set
            // unticked.
            string[] selectedValues = settings?.SelectedLoadCaseValues;
            if (selectedValues != null && selectedValues.Length > 0)
            {
                foreach (CheckBox checkBox in _loadCaseCheckBoxes)
                {
                    LiraLoadCaseOption loadCase = checkBox.Tag as LiraLoadCaseOption;
                    if (loadCase != null)
                    {
                        checkBox.IsChecked = ContainsLoadCaseValue(selectedValues, loadCase.StorageValue);
                    }
                }
            }

            // The IsEnabled test keeps the box unticked when no ordinary load cases exist, even if
            // the settings ask for an extremum.
            _useLoadCaseExtremaCheckBox.IsChecked = settings != null
                && settings.UseLoadCaseExtrema
                && _useLoadCaseExtremaCheckBox.IsEnabled;
            // Called directly because assigning an IsChecked value that hasn't changed raises
            // neither Checked nor Unchecked, and the panel would keep its collapsed state.
            OnLoadCaseExtremaModeChanged(_useLoadCaseExtremaCheckBox, new RoutedEventArgs());
        }

        /// <summary>
        /// Performs a linear, case-insensitive membership test; an empty sequence returns false.
        /// </summary>
        private static bool ContainsLoadCaseValue(IEnumerable<string> values, string expected)
        {
            foreach (string value in values)
            {
                if (string.Equals(value, expected, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The list order sets the combo box order, and index 0, used as the initial selection, is
        /// Maximum.
        /// </summary>
        private static IReadOnlyList<ExtremumModeOption> CreateExtremumModeOptions()
        {
            return new List<ExtremumModeOption>
            {
                new ExtremumModeOption(LiraLoadCaseExtremumMode.Maximum, "MAX — максимальное значение"),
                new ExtremumModeOption(LiraLoadCaseExtremumMode.Minimum, "MIN — минимальное значение"),
                new ExtremumModeOption(LiraLoadCaseExtremumMode.AbsoluteMaximum, "ABS — максимальное по модулю")
            };
        }

        /// <summary>
        /// Converts the applied choice to strings for storage: enums become their names, options
        /// become their storage keys or ids, and the ticked load cases are saved only when an
        /// extremum was applied.
        /// </summary>
        private static void SaveLastSelection(
            LiraMosaicSelection selection,
            TextNoteTypeOption textType,
            LiraLoadCaseOption singleLoadCase,
            ResultSourceMode resultSource,
            bool suppressUpdateDialog)
        {
            List<string> selectedLoadCases = new List<string>();
            // Outside extremum mode an empty array is stored, so a later restore leaves every
            // load-case box unticked.
            if (selection.UsesSelectedLoadCaseExtrema)
            {
                foreach (LiraLoadCaseOption loadCase in selection.SelectedLoadCases)
                {
                    selectedLoadCases.Add(loadCase.StorageValue);
                }
            }

            ReinforcementTextWindowSettingsStore.Save(new ReinforcementTextWindowSettings
            {
                ResultFamily = selection.Component.Family.ToString(),
                ComponentKey = selection.Component.StorageKey,
                LoadCaseKind = singleLoadCase == null ? null : singleLoadCase.Kind.ToString(),
                LoadCaseValue = singleLoadCase?.StorageValue,
                TextTypeName = textType.DisplayName,
                UseLoadCaseExtrema = selection.UsesSelectedLoadCaseExtrema,
                LoadCaseExtremumMode = selection.ExtremumMode.ToString(),
                SelectedLoadCaseValues = selectedLoadCases.ToArray(),
                ResultSource = resultSource.ToString(),
                CombinationOptionId = selection.Combination?.Id,
                SuppressUpdateDialog = suppressUpdateDialog
            });
        }

        /// <summary>
        /// These static brushes are shared by every window instance; the selection code swaps a
        /// button between this brush and SelectedButtonBackground.
        /// </summary>
        private static readonly Brush ButtonBackground = new SolidColorBrush(Color.FromRgb(245, 245, 245));

        private static readonly Brush SelectedButtonBackground = new SolidColorBrush(Color.FromRgb(255, 238, 158));

        private static readonly Brush AccentBrush = new SolidColorBrush(Color.FromRgb(82, 48, 91));

        /// <summary>
        /// LoadCases must stay the first member, because failed parses and GetResultSource's
        /// fallthrough both rely on it being the default.
        /// </summary>
        private enum ResultSourceMode
        {
            LoadCases,
            Rsn,
            Rsu
        }


        /// <summary>
        /// Pairs an extremum mode with its label for the mode combo box.
        /// </summary>
        private sealed class ExtremumModeOption
        {
            public ExtremumModeOption(LiraLoadCaseExtremumMode mode, string displayName)
            {
                Mode = mode;
                DisplayName = displayName ?? string.Empty;
            }

            public LiraLoadCaseExtremumMode Mode { get; }

            public string DisplayName { get; }

            /// <summary>
            /// The combo box shows this text, since it has no item template.
            /// </summary>
            public override string ToString()
            {
                return DisplayName;
            }
        }
    }
}
