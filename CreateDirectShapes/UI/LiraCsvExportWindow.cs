/*
 * Builds a dialog window in code that collects settings for exporting data from a LIRA model file
 * to CSV or Excel files, and returns them as a LiraCsvExportOptions object. The constructor lays
 * out every control, attaches one shared handler to all checkboxes and the format box that
 * recomputes whether Export is enabled, and then restores saved choices from
 * LiraCsvExportSettingsStore. Choosing a model file clears old elevation values and tries to read
 * the scheme's node elevation extents from LIRA; these are converted to meters and prefill the
 * optional processing range. Pressing Export runs full validation and asks before overwriting
 * planned output files. Only then does it store Options, save the settings and close with a true
 * dialog result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using WinFormsFolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using WinFormsDialogResult = System.Windows.Forms.DialogResult;

namespace CreateDirectShapes
{
    /// <summary>
    /// The window keeps no separate model. Validation, the button state and the options object all
    /// read the controls directly, so a control's current value is the only source of truth for
    /// each setting.
    /// </summary>
    internal sealed class LiraCsvExportWindow : Window
    {
        /// <summary>
        /// Read-only, so it changes only through the file dialog. Several steps key off whether it
        /// is blank: the Export button state, the elevation read and the initial output folder.
        /// </summary>
        private readonly TextBox _modelPathTextBox;
        private readonly TextBox _outputDirectoryTextBox;
        /// <summary>
        /// Free text; TryGetRoundingStep accepts a comma or a dot as the decimal separator, and the
        /// value must be positive to pass ValidateSelection.
        /// </summary>
        private readonly TextBox _roundingStepTextBox;
        /// <summary>
        /// Read-only outputs written by ShowElevationExtents, always in meters after unit
        /// conversion.
        /// </summary>
        private readonly TextBox _schemeBottomTextBox;
        private readonly TextBox _schemeTopTextBox;
        /// <summary>
        /// Editable processing limits in meters. Both blank means the whole model; if either is
        /// filled, both must parse and bottom must not be above top.
        /// </summary>
        private readonly TextBox _rangeBottomTextBox;
        private readonly TextBox _rangeTopTextBox;
        /// <summary>
        /// Collapsed unless ShowElevationStatus has a message to show.
        /// </summary>
        private readonly TextBlock _elevationStatusTextBlock;
        /// <summary>
        /// Disabled until a model path exists, because reading elevations needs that path.
        /// </summary>
        private readonly Button _readElevationsButton;
        /// <summary>
        /// Item order here is tied to the index switches in GetSelectedOutputExtension and
        /// SetSelectedOutputExtension.
        /// </summary>
        private readonly ComboBox _outputFormatComboBox;
        private readonly CheckBox _barsCheckBox;
        private readonly CheckBox _platesCheckBox;
        private readonly CheckBox _horizontalCheckBox;
        private readonly CheckBox _verticalCheckBox;
        private readonly CheckBox _elementsCheckBox;
        private readonly CheckBox _nodesCheckBox;
        private readonly CheckBox _sectionsCheckBox;
        private readonly CheckBox _displacementsCheckBox;
        private readonly CheckBox _vibrationPeriodsCheckBox;
        private readonly CheckBox _vibrationModeShapesCheckBox;
        private readonly CheckBox _inertialForcesCheckBox;
        private readonly CheckBox _massWeightDistributionCheckBox;
        private readonly CheckBox _forcesCheckBox;
        private readonly CheckBox _forceExtremaCheckBox;
        private readonly CheckBox _rsuCheckBox;
        private readonly CheckBox _rsuExtremaCheckBox;
        private readonly CheckBox _rsnCheckBox;
        private readonly CheckBox _rsnExtremaCheckBox;
        /// <summary>
        /// One checkbox that is split into separate bar and plate reinforcement flags when the
        /// options are built.
        /// </summary>
        private readonly CheckBox _reinforcementCheckBox;
        private readonly Button _exportButton;
        /// <summary>
        /// Remembered folders used as starting points for the two pickers; restored from settings
        /// and updated each time a file or folder is chosen.
        /// </summary>
        private string _lastModelDirectory;
        private string _lastOutputDirectory;

        /// <summary>
        /// Builds the whole layout first and restores settings last. ApplySettings sets IsChecked,
        /// which raises Checked/Unchecked, and those handlers call UpdateExportButtonState, which
        /// reads the export button and every checkbox. So every control field must be assigned
        /// before any handler can run.
        /// </summary>
        public LiraCsvExportWindow()
        {
            Title = QuaviBex.RevitCommon.PluginVersionInfo.FormatWindowTitle("Выгрузка данных ЛИРА", typeof(LiraCsvExportWindow).Assembly);
            Width = 620;
            Height = 770;
            MinWidth = 560;
            MinHeight = 560;
            // CenterOwner places the window over its Owner when the caller sets one.
            ResizeMode = ResizeMode.CanResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = System.Windows.Media.Brushes.White;

            // The buttons panel is added to the DockPanel before the scroll viewer and docked to
            // the bottom. With LastChildFill the scroll viewer then takes the remaining space, so
            // Export and Cancel stay visible however long the option list grows.
            DockPanel root = new DockPanel
            {
                LastChildFill = true,
                Margin = new Thickness(16)
            };

            StackPanel buttonsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 14, 0, 0)
            };
            DockPanel.SetDock(buttonsPanel, Dock.Bottom);
            root.Children.Add(buttonsPanel);

            // IsDefault lets Enter trigger OnExportClick from anywhere in the window, and that
            // still goes through full validation.
            _exportButton = CreateButton("Выгрузить", 110);
            _exportButton.IsDefault = true;
            _exportButton.Click += OnExportClick;
            buttonsPanel.Children.Add(_exportButton);

            Button cancelButton = CreateButton("Отмена", 90);
            cancelButton.Margin = new Thickness(10, 0, 0, 0);
            // IsCancel lets Escape or this button close the dialog with a false result, leaving
            // Options null and saving no settings.
            cancelButton.IsCancel = true;
            buttonsPanel.Children.Add(cancelButton);

            StackPanel content = new StackPanel
            {
                Orientation = Orientation.Vertical
            };
            // Horizontal scrolling is disabled so content is measured to the window width, which
            // lets the status text wrap instead of widening the panel.
            ScrollViewer scrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = content
            };
            root.Children.Add(scrollViewer);

            // A fixed 140-pixel label column keeps the two rows, element types and orientation,
            // aligned.
            Grid typeGrid = new Grid
            {
                Margin = new Thickness(0, 0, 0, 14)
            };
            typeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
            typeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            typeGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            typeGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            content.Children.Add(typeGrid);

            TextBlock typeLabel = new TextBlock
            {
                Text = "Типы элементов",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            Grid.SetColumn(typeLabel, 0);
            Grid.SetRow(typeLabel, 0);
            typeGrid.Children.Add(typeLabel);

            StackPanel typePanel = new StackPanel
            {
                Orientation = Orientation.Horizontal
            };
            // Handlers are attached after CreateCheckBox sets the initial state, so building the
            // control raises no Checked event; only later changes, including those made by
            // ApplySettings, do.
            _barsCheckBox = CreateCheckBox("Стержни", true);
            _barsCheckBox.Checked += OnSelectionChanged;
            _barsCheckBox.Unchecked += OnSelectionChanged;
            typePanel.Children.Add(_barsCheckBox);
            _platesCheckBox = CreateCheckBox("Пластины", false);
            _platesCheckBox.Margin = new Thickness(18, 0, 0, 0);
            _platesCheckBox.Checked += OnSelectionChanged;
            _platesCheckBox.Unchecked += OnSelectionChanged;
            typePanel.Children.Add(_platesCheckBox);
            Grid.SetColumn(typePanel, 1);
            Grid.SetRow(typePanel, 0);
            typeGrid.Children.Add(typePanel);

            TextBlock axisLabel = new TextBlock
            {
                Text = "Ориентация",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 8, 10, 0)
            };
            Grid.SetColumn(axisLabel, 0);
            Grid.SetRow(axisLabel, 1);
            typeGrid.Children.Add(axisLabel);

            StackPanel axisPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 8, 0, 0)
            };
            // Orientation matters only when a selected data block depends on element type; see
            // HasElementTypeDependentExport.
            _horizontalCheckBox = CreateCheckBox("Горизонтальные", true);
            _horizontalCheckBox.Checked += OnSelectionChanged;
            _horizontalCheckBox.Unchecked += OnSelectionChanged;
            axisPanel.Children.Add(_horizontalCheckBox);
            _verticalCheckBox = CreateCheckBox("Вертикальные", true);
            _verticalCheckBox.Margin = new Thickness(18, 0, 0, 0);
            _verticalCheckBox.Checked += OnSelectionChanged;
            _verticalCheckBox.Unchecked += OnSelectionChanged;
            axisPanel.Children.Add(_verticalCheckBox);
            Grid.SetColumn(axisPanel, 1);
            Grid.SetRow(axisPanel, 1);
            typeGrid.Children.Add(axisPanel);

            // Button in an auto-sized column, path box stretching over the rest.
            Grid pathGrid = new Grid
            {
                Margin = new Thickness(0, 0, 0, 14)
            };
            pathGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            pathGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            content.Children.Add(pathGrid);

            Button selectFileButton = CreateButton("Выбрать файл", 120);
            selectFileButton.Click += OnSelectFileClick;
            Grid.SetColumn(selectFileButton, 0);
            pathGrid.Children.Add(selectFileButton);

            _modelPathTextBox = CreateReadOnlyTextBox();
            _modelPathTextBox.Margin = new Thickness(10, 0, 0, 0);
            Grid.SetColumn(_modelPathTextBox, 1);
            pathGrid.Children.Add(_modelPathTextBox);

            // Four columns: picker button, stretching path box, the Format label, and a fixed
            // 90-pixel combo box.
            Grid outputPathGrid = new Grid
            {
                Margin = new Thickness(0, 0, 0, 14)
            };
            outputPathGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            outputPathGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            outputPathGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            outputPathGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
            content.Children.Add(outputPathGrid);

            Button selectOutputPathButton = CreateButton("Сохранить в", 120);
            selectOutputPathButton.Click += OnSelectOutputPathClick;
            Grid.SetColumn(selectOutputPathButton, 0);
            outputPathGrid.Children.Add(selectOutputPathButton);

            _outputDirectoryTextBox = CreateReadOnlyTextBox();
            _outputDirectoryTextBox.Margin = new Thickness(10, 0, 12, 0);
            Grid.SetColumn(_outputDirectoryTextBox, 1);
            outputPathGrid.Children.Add(_outputDirectoryTextBox);

            TextBlock formatLabel = new TextBlock
            {
                Text = "Формат",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(formatLabel, 2);
            outputPathGrid.Children.Add(formatLabel);

            // Format choices; the text shown differs from the extension that
            // GetSelectedOutputExtension returns.
            _outputFormatComboBox = new ComboBox
            {
                Height = 28,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            _outputFormatComboBox.Items.Add("CSV");
            _outputFormatComboBox.Items.Add("XLSX");
            _outputFormatComboBox.Items.Add("XLSM");
            _outputFormatComboBox.Items.Add("XLS");
            // SelectedIndex is set before SelectionChanged is attached, so this default raises no
            // update.
            _outputFormatComboBox.SelectedIndex = 0;
            // SelectionChangedEventArgs derives from RoutedEventArgs, so the shared checkbox
            // handler fits this event too.
            _outputFormatComboBox.SelectionChanged += OnSelectionChanged;
            Grid.SetColumn(_outputFormatComboBox, 3);
            outputPathGrid.Children.Add(_outputFormatComboBox);

            Grid roundingGrid = new Grid
            {
                Margin = new Thickness(0, 0, 0, 14)
            };
            roundingGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            roundingGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            content.Children.Add(roundingGrid);

            TextBlock roundingLabel = new TextBlock
            {
                Text = "Округление до",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            Grid.SetColumn(roundingLabel, 0);
            roundingGrid.Children.Add(roundingLabel);

            // The default "0,01" uses a comma; TryGetRoundingStep turns it into "0.01" and reads
            // 0.01. ApplySettings replaces it when saved settings exist.
            _roundingStepTextBox = new TextBox
            {
                Height = 28,
                VerticalContentAlignment = VerticalAlignment.Center,
                Text = "0,01"
            };
            Grid.SetColumn(_roundingStepTextBox, 1);
            roundingGrid.Children.Add(_roundingStepTextBox);

            Grid schemeHeaderGrid = new Grid
            {
                Margin = new Thickness(0, 0, 0, 6)
            };
            schemeHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            schemeHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            content.Children.Add(schemeHeaderGrid);

            TextBlock schemeLabel = new TextBlock
            {
                Text = "Отметки схемы, м",
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            schemeHeaderGrid.Children.Add(schemeLabel);

            // Stays disabled until OnSelectFileClick has a path to pass to
            // ReadNodeElevationExtents.
            _readElevationsButton = CreateButton("Определить отметки", 150);
            _readElevationsButton.Height = 26;
            _readElevationsButton.IsEnabled = false;
            _readElevationsButton.Click += OnReadElevationsClick;
            Grid.SetColumn(_readElevationsButton, 1);
            schemeHeaderGrid.Children.Add(_readElevationsButton);

            // Shared five-column layout from CreateElevationGrid: labels go in columns 0 and 3,
            // text boxes in columns 1 and 4.
            Grid schemeGrid = CreateElevationGrid();
            schemeGrid.Margin = new Thickness(0, 0, 0, 4);
            content.Children.Add(schemeGrid);

            AddElevationLabel(schemeGrid, "Низ", 0);
            _schemeBottomTextBox = CreateReadOnlyTextBox();
            Grid.SetColumn(_schemeBottomTextBox, 1);
            schemeGrid.Children.Add(_schemeBottomTextBox);

            AddElevationLabel(schemeGrid, "Верх", 3);
            _schemeTopTextBox = CreateReadOnlyTextBox();
            Grid.SetColumn(_schemeTopTextBox, 4);
            schemeGrid.Children.Add(_schemeTopTextBox);

            // Shown only by ShowElevationStatus and hidden again by ShowElevationExtents and
            // ClearElevationFields.
            _elevationStatusTextBlock = new TextBlock
            {
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(95, 95, 95)),
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 14),
                TextWrapping = TextWrapping.Wrap,
                Visibility = Visibility.Collapsed
            };
            content.Children.Add(_elevationStatusTextBlock);

            TextBlock rangeLabel = new TextBlock
            {
                Text = "Диапазон обработки, м (необязательно)",
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 6)
            };
            content.Children.Add(rangeLabel);

            // Same layout as the scheme row, but with editable boxes, so the user can narrow the
            // range that ShowElevationExtents prefills.
            Grid rangeGrid = CreateElevationGrid();
            rangeGrid.Margin = new Thickness(0, 0, 0, 14);
            content.Children.Add(rangeGrid);

            AddElevationLabel(rangeGrid, "Низ", 0);
            _rangeBottomTextBox = CreateEditableTextBox();
            // Each edit re-evaluates the Export button state.
            _rangeBottomTextBox.TextChanged += OnRangeTextChanged;
            Grid.SetColumn(_rangeBottomTextBox, 1);
            rangeGrid.Children.Add(_rangeBottomTextBox);

            AddElevationLabel(rangeGrid, "Верх", 3);
            _rangeTopTextBox = CreateEditableTextBox();
            _rangeTopTextBox.TextChanged += OnRangeTextChanged;
            Grid.SetColumn(_rangeTopTextBox, 4);
            rangeGrid.Children.Add(_rangeTopTextBox);

            TextBlock exportDataLabel = new TextBlock
            {
                Text = "Данные для выгрузки",
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 6)
            };
            content.Children.Add(exportDataLabel);

            // Data blocks. Before settings are applied, only Nodes starts checked.
            _elementsCheckBox = CreateCheckBox("Элементы", false);
            _elementsCheckBox.Checked += OnSelectionChanged;
            _elementsCheckBox.Unchecked += OnSelectionChanged;
            content.Children.Add(_elementsCheckBox);

            _nodesCheckBox = CreateCheckBox("Узлы", true);
            _nodesCheckBox.Margin = new Thickness(0, 6, 0, 0);
            _nodesCheckBox.Checked += OnSelectionChanged;
            _nodesCheckBox.Unchecked += OnSelectionChanged;
            content.Children.Add(_nodesCheckBox);

            _sectionsCheckBox = CreateCheckBox("Сечения", false);
            _sectionsCheckBox.Margin = new Thickness(0, 6, 0, 0);
            _sectionsCheckBox.Checked += OnSelectionChanged;
            _sectionsCheckBox.Unchecked += OnSelectionChanged;
            content.Children.Add(_sectionsCheckBox);

            _displacementsCheckBox = CreateCheckBox("Перемещения", false);
            _displacementsCheckBox.Margin = new Thickness(0, 6, 0, 0);
            _displacementsCheckBox.Checked += OnSelectionChanged;
            _displacementsCheckBox.Unchecked += OnSelectionChanged;
            content.Children.Add(_displacementsCheckBox);

            _vibrationPeriodsCheckBox = CreateCheckBox("Периоды колебаний", false);
            _vibrationPeriodsCheckBox.Margin = new Thickness(0, 6, 0, 0);
            _vibrationPeriodsCheckBox.Checked += OnSelectionChanged;
            _vibrationPeriodsCheckBox.Unchecked += OnSelectionChanged;
            content.Children.Add(_vibrationPeriodsCheckBox);

            _vibrationModeShapesCheckBox = CreateCheckBox("Формы колебаний", false);
            _vibrationModeShapesCheckBox.Margin = new Thickness(0, 6, 0, 0);
            _vibrationModeShapesCheckBox.Checked += OnSelectionChanged;
            _vibrationModeShapesCheckBox.Unchecked += OnSelectionChanged;
            content.Children.Add(_vibrationModeShapesCheckBox);

            _inertialForcesCheckBox = CreateCheckBox("Инерционные силы", false);
            _inertialForcesCheckBox.Margin = new Thickness(0, 6, 0, 0);
            _inertialForcesCheckBox.Checked += OnSelectionChanged;
            _inertialForcesCheckBox.Unchecked += OnSelectionChanged;
            content.Children.Add(_inertialForcesCheckBox);

            _massWeightDistributionCheckBox = CreateCheckBox("Распределения весов масс", false);
            _massWeightDistributionCheckBox.Margin = new Thickness(0, 6, 0, 0);
            _massWeightDistributionCheckBox.Checked += OnSelectionChanged;
            _massWeightDistributionCheckBox.Unchecked += OnSelectionChanged;
            content.Children.Add(_massWeightDistributionCheckBox);

            // A single checkbox for both element types; OnExportClick splits it by the bar and
            // plate selections.
            _reinforcementCheckBox = CreateCheckBox("Арматура", false);
            _reinforcementCheckBox.Margin = new Thickness(0, 6, 0, 0);
            _reinforcementCheckBox.Checked += OnSelectionChanged;
            _reinforcementCheckBox.Unchecked += OnSelectionChanged;
            content.Children.Add(_reinforcementCheckBox);

            _forcesCheckBox = CreateCheckBox("Усилия", false);
            _forcesCheckBox.Margin = new Thickness(0, 6, 0, 0);
            _forcesCheckBox.Checked += OnSelectionChanged;
            _forcesCheckBox.Unchecked += OnSelectionChanged;
            content.Children.Add(_forcesCheckBox);

            _forceExtremaCheckBox = CreateCheckBox("Усилия max/min", false);
            _forceExtremaCheckBox.Margin = new Thickness(0, 6, 0, 0);
            _forceExtremaCheckBox.Checked += OnSelectionChanged;
            _forceExtremaCheckBox.Unchecked += OnSelectionChanged;
            content.Children.Add(_forceExtremaCheckBox);

            _rsuCheckBox = CreateCheckBox("РСУ", false);
            _rsuCheckBox.Margin = new Thickness(0, 6, 0, 0);
            _rsuCheckBox.Checked += OnSelectionChanged;
            _rsuCheckBox.Unchecked += OnSelectionChanged;
            content.Children.Add(_rsuCheckBox);

            _rsuExtremaCheckBox = CreateCheckBox("РСУ max/min", false);
            _rsuExtremaCheckBox.Margin = new Thickness(0, 6, 0, 0);
            _rsuExtremaCheckBox.Checked += OnSelectionChanged;
            _rsuExtremaCheckBox.Unchecked += OnSelectionChanged;
            content.Children.Add(_rsuExtremaCheckBox);

            _rsnCheckBox = CreateCheckBox("РСН", false);
            _rsnCheckBox.Margin = new Thickness(0, 6, 0, 0);
            _rsnCheckBox.Checked += OnSelectionChanged;
            _rsnCheckBox.Unchecked += OnSelectionChanged;
            content.Children.Add(_rsnCheckBox);

            _rsnExtremaCheckBox = CreateCheckBox("РСН max/min", false);
            _rsnExtremaCheckBox.Margin = new Thickness(0, 6, 0, 0);
            _rsnExtremaCheckBox.Checked += OnSelectionChanged;
            _rsnExtremaCheckBox.Unchecked += OnSelectionChanged;
            content.Children.Add(_rsnExtremaCheckBox);

            Content = root;
            // ApplySettings may return early on null settings or leave states unchanged, which
            // raises no events, so the button state is computed explicitly afterwards.
            ApplySettings(LiraCsvExportSettingsStore.Load());
            UpdateExportButtonState();
        }

        /// <summary>
        /// Null until an export click passes validation and the overwrite prompt; the caller reads
        /// it after the dialog returns true.
        /// </summary>
        public LiraCsvExportOptions Options { get; private set; }

        /// <summary>
        /// Picks the model file, resets elevation fields, defaults the output folder, and tries a
        /// non-intrusive elevation read from LIRA's active document.
        /// </summary>
        private void OnSelectFileClick(object sender, RoutedEventArgs e)
        {
            // InitialDirectory is the remembered model folder if it still exists, otherwise the
            // desktop.
            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "Выберите файл ЛИРА",
                Filter = "Файл ЛИРА (*.lir)|*.lir|Все файлы (*.*)|*.*",
                CheckFileExists = true,
                Multiselect = false,
                InitialDirectory = GetInitialModelDirectory()
            };

            // ShowDialog returns a nullable bool; cancelling or closing the picker gives false or
            // null, and then nothing in the window changes.
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            // Remembered for this session and also persisted right away through the store, which
            // receives the full file path.
            _lastModelDirectory = Path.GetDirectoryName(dialog.FileName);
            LiraCsvExportSettingsStore.SaveModelDirectory(dialog.FileName);
            _modelPathTextBox.Text = dialog.FileName;
            _readElevationsButton.IsEnabled = true;
            // Clears before any read so values from a previously chosen model never sit next to
            // the new path; this also wipes any range the user typed.
            ClearElevationFields();
            // The model's folder becomes the output folder only when none was picked or restored
            // yet, so an explicit choice is never replaced.
            if (string.IsNullOrWhiteSpace(_outputDirectoryTextBox.Text))
            {
                _outputDirectoryTextBox.Text = Path.GetDirectoryName(dialog.FileName);
            }

            try
            {
                // Wait cursor for the duration of the LIRA call; the finally block resets it even
                // when the read throws.
                Mouse.OverrideCursor = Cursors.Wait;
                // Reads only from the scheme active in LIRA. On false, the status asks the user to
                // press the button, which calls ReadNodeElevationExtents with the path instead.
                if (LiraModelReader.TryReadNodeElevationExtentsFromActiveDocument(dialog.FileName,
                    out LiraNodeElevationExtents extents))
                {
                    ShowElevationExtents(extents);
                }
                else
                {
                    ShowElevationStatus("Схема не открыта или не активна в ЛИРА. Для чтения отметок нажмите «Определить отметки».");
                }
            }
            catch (System.Runtime.InteropServices.COMException exception)
            {
                ShowError("Ошибка COM ЛИРА 0x" + exception.HResult.ToString("X8") + ": " + exception.Message);
            }
            catch (Exception exception)
            {
                ShowError("Не удалось прочитать отметки схемы: " + exception.Message);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            // Recomputed after the try block because the model path, and possibly the output
            // folder, have just been filled in.
            UpdateExportButtonState();
        }

        /// <summary>
        /// Explicit elevation read driven by the model path; errors are reported in a message box
        /// and leave the current field values as they were.
        /// </summary>
        private void OnReadElevationsClick(object sender, RoutedEventArgs e)
        {
            // Guard for a blank path; the button is also disabled in that state.
            if (string.IsNullOrWhiteSpace(_modelPathTextBox.Text))
            {
                return;
            }

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                LiraNodeElevationExtents extents = LiraModelReader.ReadNodeElevationExtents(_modelPathTextBox.Text);
                // On success this overwrites both range boxes with the full extents, discarding
                // any range the user typed.
                ShowElevationExtents(extents);
            }
            catch (System.Runtime.InteropServices.COMException exception)
            {
                ShowError("Ошибка COM ЛИРА 0x" + exception.HResult.ToString("X8") + ": " + exception.Message);
            }
            catch (Exception exception)
            {
                ShowError("Не удалось прочитать отметки схемы: " + exception.Message);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            UpdateExportButtonState();
        }

        /// <summary>
        /// Folder picker built on the WinForms FolderBrowserDialog; the using block disposes it
        /// whether or not a folder is chosen.
        /// </summary>
        private void OnSelectOutputPathClick(object sender, RoutedEventArgs e)
        {
            using (WinFormsFolderBrowserDialog dialog = new WinFormsFolderBrowserDialog())
            {
                dialog.Description = "Выберите папку для сохранения файлов выгрузки";
                dialog.ShowNewFolderButton = true;

                string initialDirectory = GetInitialOutputDirectory();
                // The existence check is needed here because GetInitialOutputDirectory may return
                // a remembered folder without checking that it still exists.
                if (!string.IsNullOrWhiteSpace(initialDirectory) && Directory.Exists(initialDirectory))
                {
                    dialog.SelectedPath = initialDirectory;
                }

                // Anything but OK leaves the current output folder unchanged.
                if (dialog.ShowDialog() != WinFormsDialogResult.OK)
                {
                    return;
                }

                _outputDirectoryTextBox.Text = dialog.SelectedPath;
                _lastOutputDirectory = dialog.SelectedPath;
            }

            UpdateExportButtonState();
        }

        /// <summary>
        /// Shared by all checkboxes and the format combo box; it only refreshes the Export button.
        /// </summary>
        private void OnSelectionChanged(object sender, RoutedEventArgs e)
        {
            UpdateExportButtonState();
        }

        private void OnRangeTextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateExportButtonState();
        }

        /// <summary>
        /// Runs in this order: validate, build the options, confirm overwrites, then commit.
        /// Nothing is stored or saved unless every step succeeds.
        /// </summary>
        private void OnExportClick(object sender, RoutedEventArgs e)
        {
            if (!ValidateSelection())
            {
                return;
            }

            // The return value is ignored because ValidateSelection has already rejected text that
            // fails to parse or is not positive, so roundingStep here is a positive number.
            decimal roundingStep;
            TryGetRoundingStep(out roundingStep);
            bool useElevationRange = HasElevationRange;
            // These zeros are passed through unused, because useElevationRange tells the exporter
            // whether to apply them.
            double elevationBottomMeters = 0;
            double elevationTopMeters = 0;
            if (useElevationRange)
            {
                // Both boxes were already checked to parse, so these calls cannot fail here.
                TryReadMeters(_rangeBottomTextBox.Text, out elevationBottomMeters);
                TryReadMeters(_rangeTopTextBox.Text, out elevationTopMeters);
            }

            // Reinforcement is passed twice, ANDed with each element type. For example, with
            // reinforcement checked and only plates selected, the bar flag is false and the plate
            // flag is true.
            LiraCsvExportOptions options = new LiraCsvExportOptions(
                _modelPathTextBox.Text,
                _outputDirectoryTextBox.Text,
                GetSelectedOutputExtension(),
                IsBarsSelected,
                IsPlatesSelected,
                _horizontalCheckBox.IsChecked == true,
                _verticalCheckBox.IsChecked == true,
                _elementsCheckBox.IsChecked == true,
                _nodesCheckBox.IsChecked == true,
                _sectionsCheckBox.IsChecked == true,
                _displacementsCheckBox.IsChecked == true,
                _vibrationPeriodsCheckBox.IsChecked == true,
                _vibrationModeShapesCheckBox.IsChecked == true,
                _inertialForcesCheckBox.IsChecked == true,
                _massWeightDistributionCheckBox.IsChecked == true,
                _forcesCheckBox.IsChecked == true,
                _forceExtremaCheckBox.IsChecked == true,
                _rsuCheckBox.IsChecked == true,
                _rsuExtremaCheckBox.IsChecked == true,
                _rsnCheckBox.IsChecked == true,
                _rsnExtremaCheckBox.IsChecked == true,
                _reinforcementCheckBox.IsChecked == true && IsBarsSelected,
                _reinforcementCheckBox.IsChecked == true && IsPlatesSelected,
                roundingStep,
                useElevationRange,
                elevationBottomMeters,
                elevationTopMeters);

            // Declining keeps the window open with Options unset, so the user can pick another
            // folder or format and try again.
            if (!ConfirmOverwrite(options))
            {
                return;
            }

            // Options is assigned before saving, so the store and the caller see the same object;
            // settings are saved only on a confirmed export.
            Options = options;
            LiraCsvExportSettingsStore.Save(Options);
            // Setting DialogResult on a window opened with ShowDialog closes it and makes
            // ShowDialog return true.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Checks run in a fixed order; the first failure shows one warning and returns false. This
        /// covers what UpdateExportButtonState does not: file and folder existence, format support,
        /// range parsing and the rounding step.
        /// </summary>
        private bool ValidateSelection()
        {
            if (string.IsNullOrWhiteSpace(_modelPathTextBox.Text))
            {
                ShowWarning("Выберите файл ЛИРА.");
                return false;
            }

            if (!File.Exists(_modelPathTextBox.Text))
            {
                ShowWarning("Выбранный файл ЛИРА не найден.");
                return false;
            }

            if (string.IsNullOrWhiteSpace(_outputDirectoryTextBox.Text))
            {
                ShowWarning("Выберите папку для сохранения файлов выгрузки.");
                return false;
            }

            if (!Directory.Exists(_outputDirectoryTextBox.Text))
            {
                ShowWarning("Выбранная папка для сохранения не найдена.");
                return false;
            }

            // The combo box always maps to one of four extensions, so this check depends on what
            // LiraCsvExporter reports as supported.
            if (!LiraCsvExporter.IsSupportedOutputExtension(GetSelectedOutputExtension()))
            {
                ShowWarning("Выберите формат сохранения: CSV, XLSX, XLSM или XLS.");
                return false;
            }

            // An element type is required only when a selected block depends on it. Displacements,
            // vibration periods, mode shapes, inertial forces and mass weight distribution can be
            // exported with no type or orientation chosen.
            if (!IsBarsSelected && !IsPlatesSelected && HasElementTypeDependentExport)
            {
                ShowWarning("Выберите хотя бы один тип элементов: стержни или пластины.");
                return false;
            }

            if (_horizontalCheckBox.IsChecked != true &&
                _verticalCheckBox.IsChecked != true &&
                HasElementTypeDependentExport)
            {
                ShowWarning("Выберите хотя бы одну ориентацию элементов.");
                return false;
            }

            // All fifteen data blocks; this list must match the one in UpdateExportButtonState.
            if (_elementsCheckBox.IsChecked != true &&
                _nodesCheckBox.IsChecked != true &&
                _sectionsCheckBox.IsChecked != true &&
                _displacementsCheckBox.IsChecked != true &&
                _vibrationPeriodsCheckBox.IsChecked != true &&
                _vibrationModeShapesCheckBox.IsChecked != true &&
                _inertialForcesCheckBox.IsChecked != true &&
                _massWeightDistributionCheckBox.IsChecked != true &&
                _forcesCheckBox.IsChecked != true &&
                _forceExtremaCheckBox.IsChecked != true &&
                _rsuCheckBox.IsChecked != true &&
                _rsuExtremaCheckBox.IsChecked != true &&
                _rsnCheckBox.IsChecked != true &&
                _rsnExtremaCheckBox.IsChecked != true &&
                _reinforcementCheckBox.IsChecked != true)
            {
                ShowWarning("Выберите хотя бы один блок данных для выгрузки.");
                return false;
            }

            // Whitespace-only text counts as empty. Exactly one filled bound is rejected, because
            // one bound alone is not treated as open-ended.
            bool hasBottom = !string.IsNullOrWhiteSpace(_rangeBottomTextBox.Text);
            bool hasTop = !string.IsNullOrWhiteSpace(_rangeTopTextBox.Text);
            if (hasBottom != hasTop)
            {
                ShowWarning("Заполните обе границы диапазона или оставьте оба поля пустыми для выгрузки всей модели.");
                return false;
            }

            if (hasBottom)
            {
                // Both bounds go through TryReadMeters; for example "12,5" reads as 12.5, while
                // "abc" fails and stops validation here.
                if (!TryReadMeters(_rangeBottomTextBox.Text, out double bottomMeters) ||
                    !TryReadMeters(_rangeTopTextBox.Text, out double topMeters))
                {
                    ShowWarning("Введите корректные значения нижней и верхней отметок диапазона.");
                    return false;
                }

                // Equal bottom and top pass; only an inverted range is rejected.
                if (bottomMeters > topMeters)
                {
                    ShowWarning("Нижняя отметка диапазона не может быть выше верхней.");
                    return false;
                }
            }

            // A leading sign is allowed, so "-0,5" parses to -0.5 and is rejected here, as is "0".
            // Focus and selection move to the box so the user can retype at once.
            if (!TryGetRoundingStep(out decimal roundingStep) || roundingStep <= 0)
            {
                ShowWarning("Введите положительное значение округления, например 0,01.");
                _roundingStepTextBox.Focus();
                _roundingStepTextBox.SelectAll();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Collects the planned output paths that already exist and prompts once for all of them.
        /// When none exist it returns true without showing any prompt.
        /// </summary>
        private bool ConfirmOverwrite(LiraCsvExportOptions options)
        {
            List<string> existingFileNames = new List<string>();

            foreach (string outputPath in LiraCsvExporter.GetPlannedOutputPaths(options))
            {
                if (File.Exists(outputPath))
                {
                    // Only the file name is listed, since all planned paths share the chosen
                    // output folder context shown in the window.
                    existingFileNames.Add(Path.GetFileName(outputPath));
                }
            }

            if (existingFileNames.Count == 0)
            {
                return true;
            }

            string message =
                "Следующие файлы уже существуют:" + Environment.NewLine +
                string.Join(Environment.NewLine, existingFileNames) + Environment.NewLine + Environment.NewLine +
                "Заменить их?";

            // Only Yes allows the export; No or closing the message box returns false.
            return MessageBox.Show(this, message, Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// A cheap subset of validation that uses only blank checks and checkbox states. File
        /// existence, format, range and rounding are checked only at click time, so an enabled
        /// button does not guarantee that the export will go ahead.
        /// </summary>
        private void UpdateExportButtonState()
        {
            _exportButton.IsEnabled =
                !string.IsNullOrWhiteSpace(_modelPathTextBox.Text) &&
                !string.IsNullOrWhiteSpace(_outputDirectoryTextBox.Text) &&
                (!HasElementTypeDependentExport || IsBarsSelected || IsPlatesSelected) &&
                (!HasElementTypeDependentExport || _horizontalCheckBox.IsChecked == true || _verticalCheckBox.IsChecked == true) &&
                (_elementsCheckBox.IsChecked == true ||
                 _nodesCheckBox.IsChecked == true ||
                 _sectionsCheckBox.IsChecked == true ||
                 _displacementsCheckBox.IsChecked == true ||
                 _vibrationPeriodsCheckBox.IsChecked == true ||
                 _vibrationModeShapesCheckBox.IsChecked == true ||
                 _inertialForcesCheckBox.IsChecked == true ||
                 _massWeightDistributionCheckBox.IsChecked == true ||
                 _forcesCheckBox.IsChecked == true ||
                 _forceExtremaCheckBox.IsChecked == true ||
                 _rsuCheckBox.IsChecked == true ||
                 _rsuExtremaCheckBox.IsChecked == true ||
                 _rsnCheckBox.IsChecked == true ||
                 _rsnExtremaCheckBox.IsChecked == true ||
                 _reinforcementCheckBox.IsChecked == true);
        }

        /// <summary>
        /// True when any of the ten blocks that depend on element type or orientation is checked;
        /// it drives both the validation warnings and the button state.
        /// </summary>
        private bool HasElementTypeDependentExport
        {
            get
            {
                return _elementsCheckBox.IsChecked == true ||
                    _nodesCheckBox.IsChecked == true ||
                    _sectionsCheckBox.IsChecked == true ||
                    _forcesCheckBox.IsChecked == true ||
                    _forceExtremaCheckBox.IsChecked == true ||
                    _rsuCheckBox.IsChecked == true ||
                    _rsuExtremaCheckBox.IsChecked == true ||
                    _rsnCheckBox.IsChecked == true ||
                    _rsnExtremaCheckBox.IsChecked == true ||
                    _reinforcementCheckBox.IsChecked == true;
            }
        }

        /// <summary>
        /// Priority: the current box if that folder exists, then the remembered folder (not checked
        /// for existence), then the model file's folder, then the desktop.
        /// </summary>
        private string GetInitialOutputDirectory()
        {
            if (!string.IsNullOrWhiteSpace(_outputDirectoryTextBox.Text) && Directory.Exists(_outputDirectoryTextBox.Text))
            {
                return _outputDirectoryTextBox.Text;
            }

            if (!string.IsNullOrWhiteSpace(_lastOutputDirectory))
            {
                return _lastOutputDirectory;
            }

            if (!string.IsNullOrWhiteSpace(_modelPathTextBox.Text))
            {
                return Path.GetDirectoryName(_modelPathTextBox.Text);
            }

            return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        }

        /// <summary>
        /// Unlike the output chain, this one checks that the remembered folder exists before using
        /// it, and otherwise falls back to the desktop.
        /// </summary>
        private string GetInitialModelDirectory()
        {
            if (!string.IsNullOrWhiteSpace(_lastModelDirectory) && Directory.Exists(_lastModelDirectory))
            {
                return _lastModelDirectory;
            }

            return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        }

        /// <summary>
        /// The index matches the item order added in the constructor; the default branch covers
        /// both 0 and -1 (no selection), so the result is never null.
        /// </summary>
        private string GetSelectedOutputExtension()
        {
            switch (_outputFormatComboBox.SelectedIndex)
            {
                case 1:
                    return ".xlsx";
                case 2:
                    return ".xlsm";
                case 3:
                    return ".xls";
                default:
                    return ".csv";
            }
        }

        /// <summary>
        /// Case-insensitive, so ".XLSX" selects index 1. Null or unknown extensions fall back to
        /// CSV.
        /// </summary>
        private void SetSelectedOutputExtension(string extension)
        {
            switch ((extension ?? string.Empty).ToLowerInvariant())
            {
                case ".xlsx":
                    _outputFormatComboBox.SelectedIndex = 1;
                    break;
                case ".xlsm":
                    _outputFormatComboBox.SelectedIndex = 2;
                    break;
                case ".xls":
                    _outputFormatComboBox.SelectedIndex = 3;
                    break;
                default:
                    _outputFormatComboBox.SelectedIndex = 0;
                    break;
            }
        }

        /// <summary>
        /// Null means there are no saved settings, so the constructor's defaults stay. Blank saved
        /// folders are skipped so they do not clear the fields.
        /// </summary>
        private void ApplySettings(LiraCsvExportSettings settings)
        {
            if (settings == null)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(settings.OutputDirectory))
            {
                _lastOutputDirectory = settings.OutputDirectory;
                _outputDirectoryTextBox.Text = settings.OutputDirectory;
            }

            if (!string.IsNullOrWhiteSpace(settings.ModelDirectory))
            {
                _lastModelDirectory = settings.ModelDirectory;
            }

            // Each assignment raises Checked or Unchecked only when the value actually changes.
            _barsCheckBox.IsChecked = settings.IncludeBars;
            _platesCheckBox.IsChecked = settings.IncludePlates;
            _horizontalCheckBox.IsChecked = settings.IncludeHorizontal;
            _verticalCheckBox.IsChecked = settings.IncludeVertical;
            SetSelectedOutputExtension(settings.OutputExtension);
            _elementsCheckBox.IsChecked = settings.ExportElements;
            _nodesCheckBox.IsChecked = settings.ExportNodes;
            _sectionsCheckBox.IsChecked = settings.ExportSections;
            _displacementsCheckBox.IsChecked = settings.ExportDisplacements;
            _vibrationPeriodsCheckBox.IsChecked = settings.ExportVibrationPeriods;
            _vibrationModeShapesCheckBox.IsChecked = settings.ExportVibrationModeShapes;
            _inertialForcesCheckBox.IsChecked = settings.ExportInertialForces;
            _massWeightDistributionCheckBox.IsChecked = settings.ExportMassWeightDistribution;
            _reinforcementCheckBox.IsChecked = settings.ExportReinforcement;
            _forcesCheckBox.IsChecked = settings.ExportForces;
            _forceExtremaCheckBox.IsChecked = settings.ExportForceExtrema;
            _rsuCheckBox.IsChecked = settings.ExportRsu;
            _rsuExtremaCheckBox.IsChecked = settings.ExportRsuExtrema;
            _rsnCheckBox.IsChecked = settings.ExportRsn;
            _rsnExtremaCheckBox.IsChecked = settings.ExportRsnExtrema;
            // Written in the current culture, for example "0,01" under a comma culture.
            // TryGetRoundingStep reads either separator, so the value round-trips to 0.01.
            _roundingStepTextBox.Text = settings.RoundingStep.ToString(CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Swaps a comma for a dot and parses with the invariant culture. Only a decimal point and
        /// a leading sign are allowed, so " 0,05 " gives 0.05 after Trim, while "1e-2" or "1 000"
        /// fail. Null text becomes empty and fails.
        /// </summary>
        private bool TryGetRoundingStep(out decimal value)
        {
            return decimal.TryParse(
                (_roundingStepTextBox.Text ?? string.Empty).Trim().Replace(',', '.'),
                NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture,
                out value);
        }

        /// <summary>
        /// Both ToMeters calls run before any field is written, so an unsupported unit throws and
        /// leaves all boxes unchanged. For example, 2500 in mm becomes 2.5, shown as "2,5" under a
        /// comma culture, and fills both the scheme and range boxes.
        /// </summary>
        private void ShowElevationExtents(LiraNodeElevationExtents extents)
        {
            double bottomMeters = ToMeters(extents.BottomElevation, extents.GeometryUnits);
            double topMeters = ToMeters(extents.TopElevation, extents.GeometryUnits);
            string bottomText = FormatElevation(bottomMeters);
            string topText = FormatElevation(topMeters);

            _schemeBottomTextBox.Text = bottomText;
            _schemeTopTextBox.Text = topText;
            _rangeBottomTextBox.Text = bottomText;
            _rangeTopTextBox.Text = topText;
            // ClearValue drops the local Text value instead of storing an empty string.
            _elevationStatusTextBlock.ClearValue(TextBlock.TextProperty);
            _elevationStatusTextBlock.Visibility = Visibility.Collapsed;
        }

        private void ShowElevationStatus(string message)
        {
            _elevationStatusTextBlock.Text = message;
            _elevationStatusTextBlock.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// True only when both bounds are non-blank; ValidateSelection has already rejected exactly
        /// one filled bound.
        /// </summary>
        private bool HasElevationRange
        {
            get { return !string.IsNullOrWhiteSpace(_rangeBottomTextBox.Text) && !string.IsNullOrWhiteSpace(_rangeTopTextBox.Text); }
        }

        /// <summary>
        /// Clearing the range boxes raises TextChanged, which refreshes the Export button.
        /// </summary>
        private void ClearElevationFields()
        {
            _schemeBottomTextBox.Clear();
            _schemeTopTextBox.Clear();
            _rangeBottomTextBox.Clear();
            _rangeTopTextBox.Clear();
            _elevationStatusTextBlock.ClearValue(TextBlock.TextProperty);
            _elevationStatusTextBlock.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Up to nine decimals with trailing zeros dropped, in the current culture: 3.0 gives "3",
        /// and 0.1 + 0.2 gives "0,3" or "0.3" because rounding at the ninth place hides the binary
        /// error. TryReadMeters reads both forms back.
        /// </summary>
        private static string FormatElevation(double elevation)
        {
            return elevation.ToString("0.#########", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Blank text returns false with value 0. Float style allows a sign, an exponent and
        /// surrounding whitespace, so "1,5e2" becomes "1.5e2", which is 150. NaN and infinite
        /// results are rejected.
        /// </summary>
        private static bool TryReadMeters(string text, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            return double.TryParse(
                text.Trim().Replace(',', '.'),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out value) &&
                !double.IsNaN(value) &&
                !double.IsInfinity(value);
        }

        /// <summary>
        /// Matches the exact, case-sensitive unit strings from the extents. For example, 350 cm
        /// gives 3.5 and 10 ft gives 3.048. Any other value, including null, throws
        /// NotSupportedException, which the callers' general catch reports.
        /// </summary>
        private static double ToMeters(double elevation, string geometryUnits)
        {
            switch (geometryUnits)
            {
                case "kLiraUnitsGeometry_m":
                    return elevation;
                case "kLiraUnitsGeometry_cm":
                    return elevation / 100;
                case "kLiraUnitsGeometry_mm":
                    return elevation / 1000;
                case "kLiraUnitsGeometry_ft":
                    return elevation * 0.3048;
                case "kLiraUnitsGeometry_in":
                    return elevation * 0.0254;
                default:
                    throw new NotSupportedException("Неподдерживаемые единицы геометрии ЛИРА: " + (geometryUnits ?? string.Empty) + ".");
            }
        }

        /// <summary>
        /// IsChecked is a nullable bool; only true counts, so an indeterminate state is treated as
        /// not selected.
        /// </summary>
        private bool IsBarsSelected
        {
            get { return _barsCheckBox.IsChecked == true; }
        }

        private bool IsPlatesSelected
        {
            get { return _platesCheckBox.IsChecked == true; }
        }

        /// <summary>
        /// Modal to this window, with the window title as the caption.
        /// </summary>
        private void ShowWarning(string text)
        {
            MessageBox.Show(this, text, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void ShowError(string text)
        {
            MessageBox.Show(this, text, Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Every button has a fixed height of 30 and an explicit width, so the button rows line up.
        /// </summary>
        private static Button CreateButton(string text, double width)
        {
            return new Button
            {
                Content = text,
                Width = width,
                Height = 30,
                Padding = new Thickness(8, 2, 8, 2)
            };
        }

        private static CheckBox CreateCheckBox(string text, bool isChecked)
        {
            return new CheckBox
            {
                Content = text,
                IsChecked = isChecked,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// Grey background and border mark fields the user cannot edit, such as the paths and the
        /// scheme extents.
        /// </summary>
        private static TextBox CreateReadOnlyTextBox()
        {
            return new TextBox
            {
                Height = 28,
                IsReadOnly = true,
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 245, 245)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(170, 170, 170))
            };
        }

        /// <summary>
        /// Same size and border as the read-only boxes but with the default background, so the
        /// editable range fields stand out.
        /// </summary>
        private static TextBox CreateEditableTextBox()
        {
            return new TextBox
            {
                Height = 28,
                VerticalContentAlignment = VerticalAlignment.Center,
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(170, 170, 170))
            };
        }

        /// <summary>
        /// Label, box, a 24-pixel gap, label, box. The two star columns split the leftover width
        /// equally between the bottom and top boxes.
        /// </summary>
        private static Grid CreateElevationGrid()
        {
            return new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(24) },
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                }
            };
        }

        /// <summary>
        /// Adds a centred label with an 8-pixel right margin; callers pass column 0 for "Низ" and
        /// column 3 for "Верх".
        /// </summary>
        private static void AddElevationLabel(Grid grid, string text, int column)
        {
            TextBlock label = new TextBlock
            {
                Text = text,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(label, column);
            grid.Children.Add(label);
        }
    }
}
