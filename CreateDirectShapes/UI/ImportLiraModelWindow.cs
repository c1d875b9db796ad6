/*
 * A modal WPF dialog that collects the inputs for one import operation: a source, the height range
 * in metres, and which result categories to write. The source is either a single model file read
 * through LiraModelReader or an export folder read through LiraExportFolderModelReader. The
 * constructor builds the whole layout in code, then restores either a caller-supplied
 * LiraImportWindowState or the persisted LiraImportSettings. The selection handlers call
 * UpdateDataSourceState after changing a source, and that method recomputes which buttons are
 * enabled and what the elevation boxes show. Each action button closes the window with
 * DialogResult true and sets SelectedAction for the caller to read. CaptureState copies the
 * selection into a state object so a later instance can reopen where this one stopped.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Forms = System.Windows.Forms;

namespace CreateDirectShapes
{
    internal sealed class ImportLiraModelWindow : Window
    {
        private readonly ComboBox _dataSourceComboBox;
        private readonly Button _selectFileButton;
        private readonly Button _selectFolderButton;
        private readonly TextBox _modelPathTextBox;
        private readonly TextBox _folderPathTextBox;
        private readonly TextBox _bottomElevationTextBox;
        private readonly TextBox _topElevationTextBox;
        private readonly TextBox _rangeBottomTextBox;
        private readonly TextBox _rangeTopTextBox;
        private readonly Button _buildButton;
        private readonly Button _writeResultsButton;
        private readonly Button _bindNodesButton;
        private readonly TextBlock _bindingStatusTextBlock;
        private readonly CheckBox _writeBarReinforcementCheckBox;
        private readonly CheckBox _writePlateReinforcementCheckBox;
        private readonly CheckBox _writeSectionsCheckBox;
        private readonly CheckBox _writeForcesCheckBox;
        private readonly CheckBox _writeRsuCheckBox;
        private readonly CheckBox _writeRsnCheckBox;
        /// <summary>
        /// Node binding supplied by the caller; it may be null. The window never changes it and
        /// only shows its status when IsForSource accepts the path of the current source.
        /// </summary>
        private readonly LiraNodeBinding _binding;
        /// <summary>
        /// Extents are kept per source, so switching the combo box shows the matching source's
        /// elevations without rereading anything. Null means not read yet, or the read failed.
        /// </summary>
        private LiraNodeElevationExtents _modelExtents;
        private LiraNodeElevationExtents _folderExtents;

        /// <summary>
        /// Passes nulls, so the window starts from the persisted settings and the status line shows
        /// that no binding is set.
        /// </summary>
        public ImportLiraModelWindow()
            : this(null, null)
        {
        }

        public ImportLiraModelWindow(LiraImportWindowState state, LiraNodeBinding binding)
        {
            _binding = binding;
            Title = QuaviBex.RevitCommon.PluginVersionInfo.FormatWindowTitle("LIRA DirectShape", typeof(ImportLiraModelWindow).Assembly);
            Width = 920;
            Height = 790;
            MinWidth = 860;
            MinHeight = 750;
            ResizeMode = ResizeMode.CanResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Brushes.White;

            DockPanel root = new DockPanel
            {
                LastChildFill = true,
                Margin = new Thickness(16)
            };

            StackPanel buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 14, 0, 0)
            };
            DockPanel.SetDock(buttonPanel, Dock.Bottom);
            root.Children.Add(buttonPanel);

            // Starts disabled; UpdateDataSourceState enables it only once the current source has
            // extents. IsDefault lets Enter trigger it.
            _buildButton = CreateButton("Построить схему", 140);
            _buildButton.IsDefault = true;
            _buildButton.IsEnabled = false;
            _buildButton.Click += OnBuildClick;
            buttonPanel.Children.Add(_buildButton);

            _writeResultsButton = CreateButton("Записать результаты", 150);
            _writeResultsButton.Margin = new Thickness(10, 0, 0, 0);
            _writeResultsButton.IsEnabled = false;
            _writeResultsButton.Click += OnWriteResultsClick;
            buttonPanel.Children.Add(_writeResultsButton);

            Button alignButton = CreateButton("Совместить схему", 140);
            alignButton.Margin = new Thickness(10, 0, 0, 0);
            alignButton.Click += OnAlignClick;
            buttonPanel.Children.Add(alignButton);

            Button deleteButton = CreateButton("Удалить КЭ", 110);
            deleteButton.Margin = new Thickness(10, 0, 0, 0);
            deleteButton.Click += OnDeleteClick;
            buttonPanel.Children.Add(deleteButton);

            Button deleteParametersButton = CreateButton("Удалить параметры", 140);
            deleteParametersButton.Margin = new Thickness(10, 0, 0, 0);
            deleteParametersButton.Click += OnDeleteParametersClick;
            buttonPanel.Children.Add(deleteParametersButton);

            Button cancelButton = CreateButton("Отмена", 86);
            cancelButton.Margin = new Thickness(10, 0, 0, 0);
            // IsCancel closes the window with DialogResult false, and SelectedAction keeps its
            // default value.
            cancelButton.IsCancel = true;
            buttonPanel.Children.Add(cancelButton);

            // Auto content rows alternate with fixed spacer rows of 10, 6 and 12 pixels; content
            // goes into rows 0, 2, 4 and 6.
            Grid grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(6) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(12) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.Children.Add(grid);

            Grid sourceGrid = new Grid();
            sourceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            sourceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(sourceGrid, 0);
            grid.Children.Add(sourceGrid);

            TextBlock sourceLabel = new TextBlock
            {
                Text = "Источник данных",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            sourceGrid.Children.Add(sourceLabel);

            _dataSourceComboBox = new ComboBox
            {
                Height = 28,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            // Item order is significant: index 0 maps to LiraScheme and index 1 to Files in
            // DataSource, RestoreState and the constructor's settings branch.
            _dataSourceComboBox.Items.Add("Из схемы ЛИРЫ");
            _dataSourceComboBox.Items.Add("Из файлов");
            Grid.SetColumn(_dataSourceComboBox, 1);
            sourceGrid.Children.Add(_dataSourceComboBox);

            Grid fileGrid = new Grid();
            fileGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            fileGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(fileGrid, 2);
            grid.Children.Add(fileGrid);

            _selectFileButton = CreateButton("Выбрать файл", 120);
            _selectFileButton.Click += OnSelectFileClick;
            Grid.SetColumn(_selectFileButton, 0);
            fileGrid.Children.Add(_selectFileButton);

            _modelPathTextBox = CreateReadOnlyTextBox();
            _modelPathTextBox.Margin = new Thickness(10, 0, 0, 0);
            Grid.SetColumn(_modelPathTextBox, 1);
            fileGrid.Children.Add(_modelPathTextBox);

            Grid folderGrid = new Grid();
            folderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            folderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(folderGrid, 4);
            grid.Children.Add(folderGrid);

            _selectFolderButton = CreateButton("Выбрать папку", 120);
            _selectFolderButton.Click += OnSelectFolderClick;
            Grid.SetColumn(_selectFolderButton, 0);
            folderGrid.Children.Add(_selectFolderButton);

            _folderPathTextBox = CreateReadOnlyTextBox();
            _folderPathTextBox.Margin = new Thickness(10, 0, 0, 0);
            Grid.SetColumn(_folderPathTextBox, 1);
            folderGrid.Children.Add(_folderPathTextBox);

            Grid labelsGrid = new Grid();
            labelsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            labelsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(labelsGrid, 6);
            grid.Children.Add(labelsGrid);

            // Rows of labelsGrid are created on demand by EnsureRow. Rows 2, 5 and 7 are left
            // empty, and as Auto rows with no content they take no height.
            _bottomElevationTextBox = AddField(labelsGrid, 0, "Нижняя отметка, м");
            _topElevationTextBox = AddField(labelsGrid, 1, "Верхняя отметка, м");
            _rangeBottomTextBox = AddEditableField(labelsGrid, 3, "Диапазон от, м");
            _rangeTopTextBox = AddEditableField(labelsGrid, 4, "Диапазон до, м");
            // AddBindingRow is static and hands the controls back through out parameters, so the
            // click handler is attached here.
            AddBindingRow(labelsGrid, 6, out _bindNodesButton, out _bindingStatusTextBlock);
            _bindNodesButton.Click += OnBindNodesClick;
            AddSectionLabel(labelsGrid, 8, "Данные для записи");
            _writeBarReinforcementCheckBox = AddCheckBox(labelsGrid, 9, "Арматура в стержнях");
            _writePlateReinforcementCheckBox = AddCheckBox(labelsGrid, 10, "Арматура в пластинах");
            _writeSectionsCheckBox = AddCheckBox(labelsGrid, 11, "Сечения");
            _writeForcesCheckBox = AddCheckBox(labelsGrid, 12, "Усилия");
            _writeRsuCheckBox = AddCheckBox(labelsGrid, 13, "РСУ");
            _writeRsnCheckBox = AddCheckBox(labelsGrid, 14, "РСН");

            // The state is restored before SelectionChanged is subscribed. Otherwise, setting
            // SelectedIndex during restore would run OnDataSourceChanged and SaveImportSettings
            // would overwrite the persisted settings.
            Content = root;
            if (state != null && state.IsInitialized)
            {
                // A restored state reuses the model path, folder model and extents it holds
                // without reading files; the settings branch remembers only the folder and the
                // source kind, and rereads the folder.
                RestoreState(state);
            }
            else
            {
                LiraImportSettings settings = LiraImportSettingsStore.Load();
                RestoreFolderSelection(settings.LastFolderPath);
                _dataSourceComboBox.SelectedIndex = settings.DataSource == LiraImportDataSource.Files ? 1 : 0;
            }
            // Runs after the source is restored because it picks the model path or the folder path
            // according to DataSource.
            UpdateBindingStatus(binding);
            _dataSourceComboBox.SelectionChanged += OnDataSourceChanged;
            UpdateDataSourceState();
            // UpdateDataSourceState has just reset the range boxes to the full extents through
            // ShowExtents, so the range typed in an earlier session is put back only now.
            if (state != null && state.IsInitialized)
            {
                RestoreRangeText(state);
            }
        }

        public string ModelPath { get; private set; }

        public string FolderPath { get; private set; }

        public LiraModelData FolderModel { get; private set; }

        /// <summary>
        /// Any index other than 1, including -1 when nothing is selected, counts as LiraScheme.
        /// </summary>
        public LiraImportDataSource DataSource
        {
            get
            {
                return _dataSourceComboBox.SelectedIndex == 1
                    ? LiraImportDataSource.Files
                    : LiraImportDataSource.LiraScheme;
            }
        }

        /// <summary>
        /// Set only by OnBuildClick after validation; for any other action these stay at 0.
        /// </summary>
        public double RangeBottomMeters { get; private set; }

        public double RangeTopMeters { get; private set; }

        public bool WriteBarReinforcement
        {
            // IsChecked is nullable, so an unset or indeterminate box counts as unchecked here and
            // in the five properties below.
            get { return _writeBarReinforcementCheckBox.IsChecked == true; }
        }

        public bool WritePlateReinforcement
        {
            get { return _writePlateReinforcementCheckBox.IsChecked == true; }
        }

        public bool WriteSections
        {
            get { return _writeSectionsCheckBox.IsChecked == true; }
        }

        public bool WriteForces
        {
            get { return _writeForcesCheckBox.IsChecked == true; }
        }

        public bool WriteRsu
        {
            get { return _writeRsuCheckBox.IsChecked == true; }
        }

        public bool WriteRsn
        {
            get { return _writeRsnCheckBox.IsChecked == true; }
        }

        /// <summary>
        /// Keeps its default enum value if the window closes by Cancel or the title bar.
        /// </summary>
        public LiraImportWindowAction SelectedAction { get; private set; }

        /// <summary>
        /// Reads the node extents immediately after the file is chosen, so a file that cannot be
        /// read is reported at selection time. On success, ModelPath takes the path returned by the
        /// reader rather than the dialog's file name.
        /// </summary>
        private void OnSelectFileClick(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "Выберите модель ЛИРА",
                Filter = "Модель ЛИРА (*.lir)|*.lir|Все файлы (*.*)|*.*",
                CheckFileExists = true,
                Multiselect = false
            };

            bool? result = dialog.ShowDialog(this);
            if (result != true)
            {
                return;
            }

            try
            {
                // Wait cursor for the duration of the read; the finally block always resets it.
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                LiraNodeElevationExtents extents = LiraModelReader.ReadNodeElevationExtents(dialog.FileName);
                ModelPath = extents.ModelPath;
                _modelExtents = extents;
                _modelPathTextBox.Text = extents.ModelPath;
                // A new model path may or may not match the binding, so the status is
                // re-evaluated.
                UpdateBindingStatus(_binding);
                ShowExtents(extents);
                UpdateDataSourceState();
            }
            catch (COMException ex)
            {
                // Also drops any previously loaded model, so a failed selection leaves no stale
                // path or extents behind.
                ClearModelSelection();
                MessageBox.Show(this, "Ошибка COM ЛИРА 0x" + ex.HResult.ToString("X8") + ": " + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                ClearModelSelection();
                MessageBox.Show(this, "Не удалось прочитать отметки схемы: " + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        private void OnSelectFolderClick(object sender, RoutedEventArgs e)
        {
            using (Forms.FolderBrowserDialog dialog = new Forms.FolderBrowserDialog())
            {
                dialog.Description = "Выберите папку с файлами выгрузки ЛИРЫ";
                dialog.ShowNewFolderButton = false;
                // Reopens the browser at the previously chosen folder, but only if it still exists
                // on disk.
                if (!string.IsNullOrWhiteSpace(FolderPath) && Directory.Exists(FolderPath))
                {
                    dialog.SelectedPath = FolderPath;
                }

                if (dialog.ShowDialog() != Forms.DialogResult.OK)
                {
                    return;
                }

                try
                {
                    Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                    // FolderPath is set before reading, so the chosen path stays displayed even if
                    // the read fails.
                    FolderPath = Path.GetFullPath(dialog.SelectedPath);
                    _folderPathTextBox.Text = FolderPath;
                    // Cleared before the read so that a model from the previously chosen folder
                    // cannot survive a failed read.
                    FolderModel = null;
                    _folderExtents = null;
                    UpdateBindingStatus(_binding);
                    try
                    {
                        FolderModel = LiraExportFolderModelReader.Read(FolderPath);
                        _folderExtents = LiraExportFolderModelReader.GetNodeElevationExtents(FolderModel);
                    }
                    catch when (LiraResultFolderReader.ContainsResultFiles(FolderPath))
                    {
                        FolderModel = null;
                        _folderExtents = null;
                    }

                    // Settings are saved only on this path; in the outer catch, FolderPath has
                    // changed but is not persisted.
                    SaveImportSettings();
                    UpdateDataSourceState();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Не удалось прочитать файлы выгрузки: " + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                    // Refreshes the buttons so they reflect the cleared model after the failure.
                    UpdateDataSourceState();
                }
                finally
                {
                    Mouse.OverrideCursor = null;
                }
            }
        }

        /// <summary>
        /// The binding status is refreshed first because it depends on which path is current. The
        /// selected source kind is then persisted along with the folder.
        /// </summary>
        private void OnDataSourceChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateBindingStatus(_binding);
            UpdateDataSourceState();
            SaveImportSettings();
        }

        private void OnBuildClick(object sender, RoutedEventArgs e)
        {
            // Returns silently when the chosen source has no model; the button is normally
            // disabled in that state.
            if ((DataSource == LiraImportDataSource.LiraScheme && string.IsNullOrWhiteSpace(ModelPath))
                || (DataSource == LiraImportDataSource.Files && (string.IsNullOrWhiteSpace(FolderPath) || FolderModel == null)))
            {
                return;
            }

            double bottom;
            double top;
            // Both bounds must parse as numbers; see TryReadMeters for the accepted formats.
            if (!TryReadMeters(_rangeBottomTextBox.Text, out bottom)
                || !TryReadMeters(_rangeTopTextBox.Text, out top))
            {
                MessageBox.Show(this, "Введите корректный диапазон по высоте в метрах.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Equal bounds pass the check; for example, 3 and 3 give a zero-height range.
            if (bottom > top)
            {
                MessageBox.Show(this, "Нижняя граница диапазона не должна быть выше верхней.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            RangeBottomMeters = bottom;
            RangeTopMeters = top;
            SelectedAction = LiraImportWindowAction.Build;
            DialogResult = true;
            Close();
        }

        private void OnWriteResultsClick(object sender, RoutedEventArgs e)
        {
            // For the folder source, writing needs result files on disk rather than a parsed
            // model, so this condition differs from the Build one.
            bool hasSource = DataSource == LiraImportDataSource.LiraScheme
                ? !string.IsNullOrWhiteSpace(ModelPath)
                : !string.IsNullOrWhiteSpace(FolderPath) && LiraResultFolderReader.ContainsResultFiles(FolderPath);
            if (!hasSource)
            {
                MessageBox.Show(
                    this,
                    DataSource == LiraImportDataSource.LiraScheme
                        ? "Выберите файл ЛИРА."
                        : "Выберите папку с файлами результатов ЛИРЫ.",
                    Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // At least one of the six categories must be ticked before the window closes.
            if (!WriteBarReinforcement && !WritePlateReinforcement && !WriteSections && !WriteForces && !WriteRsu && !WriteRsn)
            {
                MessageBox.Show(this, "Выберите данные для записи.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            SelectedAction = LiraImportWindowAction.WriteResults;
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Align, Delete and Delete Parameters close the window with no checks on the selection.
        /// </summary>
        private void OnAlignClick(object sender, RoutedEventArgs e)
        {
            SelectedAction = LiraImportWindowAction.BeginAlign;
            DialogResult = true;
            Close();
        }

        private void OnBindNodesClick(object sender, RoutedEventArgs e)
        {
            // Uses the same source condition as Build: a model path, or a folder with a parsed
            // model.
            bool hasSchemaData = DataSource == LiraImportDataSource.LiraScheme
                ? !string.IsNullOrWhiteSpace(ModelPath)
                : !string.IsNullOrWhiteSpace(FolderPath) && FolderModel != null;
            if (!hasSchemaData)
            {
                MessageBox.Show(
                    this,
                    "Сначала выберите файл LIRA или папку с данными схемы.",
                    Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            SelectedAction = LiraImportWindowAction.BindNodes;
            DialogResult = true;
            Close();
        }

        private void OnDeleteClick(object sender, RoutedEventArgs e)
        {
            SelectedAction = LiraImportWindowAction.DeleteElements;
            DialogResult = true;
            Close();
        }

        private void OnDeleteParametersClick(object sender, RoutedEventArgs e)
        {
            SelectedAction = LiraImportWindowAction.DeleteParameters;
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Converts both elevations to metres and writes them to the read-only boxes. It also
        /// resets the editable range to the full extent, discarding any typed range. For example,
        /// 12345 in centimetres is shown as 123.45. ToMeters throws for unknown units, and in
        /// OnSelectFileClick that lands in the general catch.
        /// </summary>
        private void ShowExtents(LiraNodeElevationExtents extents)
        {
            double bottom = ToMeters(extents.BottomElevation, extents.GeometryUnits);
            double top = ToMeters(extents.TopElevation, extents.GeometryUnits);

            _bottomElevationTextBox.Text = FormatElevation(bottom);
            _topElevationTextBox.Text = FormatElevation(top);
            _rangeBottomTextBox.Text = FormatElevation(bottom);
            _rangeTopTextBox.Text = FormatElevation(top);
        }

        private void UpdateDataSourceState()
        {
            bool useScheme = DataSource == LiraImportDataSource.LiraScheme;
            _selectFileButton.IsEnabled = useScheme;
            _selectFolderButton.IsEnabled = !useScheme;
            // The six check boxes are enabled for both sources.
            _writeBarReinforcementCheckBox.IsEnabled = true;
            _writePlateReinforcementCheckBox.IsEnabled = true;
            _writeSectionsCheckBox.IsEnabled = true;
            _writeForcesCheckBox.IsEnabled = true;
            _writeRsuCheckBox.IsEnabled = true;
            _writeRsnCheckBox.IsEnabled = true;

            // For the folder source, this tests FolderModel but then displays _folderExtents; the
            // two are always assigned together in the readers' code paths.
            bool hasExtents = useScheme ? !string.IsNullOrWhiteSpace(ModelPath) : !string.IsNullOrWhiteSpace(FolderPath) && FolderModel != null;
            // ContainsResultFiles is queried on every refresh, so the Write Results button follows
            // what is currently in the folder.
            bool hasResultSource = useScheme
                ? !string.IsNullOrWhiteSpace(ModelPath)
                : !string.IsNullOrWhiteSpace(FolderPath) && LiraResultFolderReader.ContainsResultFiles(FolderPath);
            if (hasExtents)
            {
                LiraNodeElevationExtents extents = useScheme ? _modelExtents : _folderExtents;
                ShowExtents(extents);
            }
            else
            {
                ClearExtentsDisplay();
            }

            _buildButton.IsEnabled = hasExtents;
            _bindNodesButton.IsEnabled = hasExtents;
            _writeResultsButton.IsEnabled = hasResultSource;
        }

        /// <summary>
        /// Also disables the three source-dependent buttons; UpdateDataSourceState then sets them
        /// again from its own conditions.
        /// </summary>
        private void ClearExtentsDisplay()
        {
            _bottomElevationTextBox.Clear();
            _topElevationTextBox.Clear();
            _rangeBottomTextBox.Clear();
            _rangeTopTextBox.Clear();
            _buildButton.IsEnabled = false;
            _bindNodesButton.IsEnabled = false;
            _writeResultsButton.IsEnabled = false;
        }

        /// <summary>
        /// Resets only the model-file side; the folder selection and FolderModel are left
        /// untouched.
        /// </summary>
        private void ClearModelSelection()
        {
            ModelPath = null;
            _modelExtents = null;
            _modelPathTextBox.Clear();
            ClearBindingStatus();
            ClearExtentsDisplay();
        }

        /// <summary>
        /// Ignores a null state. The range is stored as raw text, not parsed values, so even text
        /// that fails validation comes back unchanged. IsInitialized tells the constructor to use
        /// this state instead of the settings.
        /// </summary>
        public void CaptureState(LiraImportWindowState state)
        {
            if (state == null)
            {
                return;
            }

            state.IsInitialized = true;
            state.DataSource = DataSource;
            state.ModelPath = ModelPath;
            state.FolderPath = FolderPath;
            state.FolderModel = FolderModel;
            state.ModelExtents = _modelExtents;
            state.FolderExtents = _folderExtents;
            state.RangeBottomText = _rangeBottomTextBox.Text;
            state.RangeTopText = _rangeTopTextBox.Text;
            state.WriteBarReinforcement = WriteBarReinforcement;
            state.WritePlateReinforcement = WritePlateReinforcement;
            state.WriteSections = WriteSections;
            state.WriteForces = WriteForces;
            state.WriteRsu = WriteRsu;
            state.WriteRsn = WriteRsn;
        }

        /// <summary>
        /// Sets SelectedIndex last; the SelectionChanged handler is not yet attached at this point,
        /// so nothing is saved or refreshed here.
        /// </summary>
        private void RestoreState(LiraImportWindowState state)
        {
            ModelPath = state.ModelPath;
            FolderPath = state.FolderPath;
            FolderModel = state.FolderModel;
            _modelExtents = state.ModelExtents;
            _folderExtents = state.FolderExtents;
            _modelPathTextBox.Text = ModelPath ?? string.Empty;
            _folderPathTextBox.Text = FolderPath ?? string.Empty;
            _writeBarReinforcementCheckBox.IsChecked = state.WriteBarReinforcement;
            _writePlateReinforcementCheckBox.IsChecked = state.WritePlateReinforcement;
            _writeSectionsCheckBox.IsChecked = state.WriteSections;
            _writeForcesCheckBox.IsChecked = state.WriteForces;
            _writeRsuCheckBox.IsChecked = state.WriteRsu;
            _writeRsnCheckBox.IsChecked = state.WriteRsn;
            _dataSourceComboBox.SelectedIndex = state.DataSource == LiraImportDataSource.Files ? 1 : 0;
        }

        /// <summary>
        /// A blank stored value leaves the text that ShowExtents put in the box, which is the full
        /// extent.
        /// </summary>
        private void RestoreRangeText(LiraImportWindowState state)
        {
            if (!string.IsNullOrWhiteSpace(state.RangeBottomText))
            {
                _rangeBottomTextBox.Text = state.RangeBottomText;
            }

            if (!string.IsNullOrWhiteSpace(state.RangeTopText))
            {
                _rangeTopTextBox.Text = state.RangeTopText;
            }
        }

        private void UpdateBindingStatus(LiraNodeBinding binding)
        {
            // The current path may be null when no source is chosen; IsForSource then decides
            // whether the binding applies.
            string currentSourcePath = DataSource == LiraImportDataSource.Files ? FolderPath : ModelPath;
            if (binding != null && binding.IsForSource(currentSourcePath))
            {
                // Node numbers use the invariant culture so they never get group separators; the
                // green brush marks a set binding.
                _bindingStatusTextBlock.Text = "Привязка задана: узлы " + binding.FirstNodeNumber.ToString(CultureInfo.InvariantCulture)
                    + " и " + binding.SecondNodeNumber.ToString(CultureInfo.InvariantCulture);
                _bindingStatusTextBlock.Foreground = new SolidColorBrush(Color.FromRgb(37, 120, 65));
                return;
            }

            ClearBindingStatus();
        }

        private void ClearBindingStatus()
        {
            if (_bindingStatusTextBlock == null)
            {
                return;
            }

            _bindingStatusTextBlock.Text = "Привязка к узлам не задана";
            _bindingStatusTextBlock.Foreground = Brushes.DimGray;
        }

        /// <summary>
        /// A path from the settings is shown even if the folder no longer exists. Read failures
        /// here leave no model and show no message, so the window still opens.
        /// </summary>
        private void RestoreFolderSelection(string folderPath)
        {
            if (string.IsNullOrWhiteSpace(folderPath))
            {
                return;
            }

            FolderPath = folderPath;
            _folderPathTextBox.Text = folderPath;
            if (!Directory.Exists(folderPath))
            {
                return;
            }

            try
            {
                FolderModel = LiraExportFolderModelReader.Read(folderPath);
                _folderExtents = LiraExportFolderModelReader.GetNodeElevationExtents(FolderModel);
            }
            catch
            {
                FolderModel = null;
                _folderExtents = null;
            }
        }

        /// <summary>
        /// Persists only the folder and the source kind. A null folder is stored as an empty
        /// string, which RestoreFolderSelection skips on the next start.
        /// </summary>
        private void SaveImportSettings()
        {
            LiraImportSettingsStore.Save(new LiraImportSettings
            {
                LastFolderPath = FolderPath ?? string.Empty,
                DataSource = DataSource
            });
        }

        /// <summary>
        /// Every button in the window shares this fixed height of 30; callers set only the width
        /// and the margin.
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

        private static TextBox CreateReadOnlyTextBox()
        {
            return new TextBox
            {
                Height = 28,
                IsReadOnly = true,
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = new SolidColorBrush(Color.FromRgb(245, 245, 245)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(170, 170, 170))
            };
        }

        private static TextBox CreateEditableTextBox()
        {
            return new TextBox
            {
                Height = 28,
                VerticalContentAlignment = VerticalAlignment.Center,
                BorderBrush = new SolidColorBrush(Color.FromRgb(170, 170, 170))
            };
        }

        /// <summary>
        /// Puts a label in column 0 and a read-only box in column 1 of the given row;
        /// AddEditableField differs only in using an editable box.
        /// </summary>
        private static TextBox AddField(Grid grid, int row, string label)
        {
            EnsureRow(grid, row);
            TextBlock textBlock = new TextBlock
            {
                Text = label,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 4, 8, 4)
            };
            Grid.SetRow(textBlock, row);
            Grid.SetColumn(textBlock, 0);
            grid.Children.Add(textBlock);

            TextBox textBox = CreateReadOnlyTextBox();
            textBox.Margin = new Thickness(0, 4, 0, 4);
            Grid.SetRow(textBox, row);
            Grid.SetColumn(textBox, 1);
            grid.Children.Add(textBox);
            return textBox;
        }

        private static TextBox AddEditableField(Grid grid, int row, string label)
        {
            EnsureRow(grid, row);
            TextBlock textBlock = new TextBlock
            {
                Text = label,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 4, 8, 4)
            };
            Grid.SetRow(textBlock, row);
            Grid.SetColumn(textBlock, 0);
            grid.Children.Add(textBlock);

            TextBox textBox = CreateEditableTextBox();
            textBox.Margin = new Thickness(0, 4, 0, 4);
            Grid.SetRow(textBox, row);
            Grid.SetColumn(textBox, 1);
            grid.Children.Add(textBox);
            return textBox;
        }

        /// <summary>
        /// Spans both columns and uses a larger top margin to separate the check box group.
        /// </summary>
        private static void AddSectionLabel(Grid grid, int row, string label)
        {
            EnsureRow(grid, row);
            TextBlock textBlock = new TextBlock
            {
                Text = label,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 12, 0, 4)
            };
            Grid.SetRow(textBlock, row);
            Grid.SetColumn(textBlock, 0);
            Grid.SetColumnSpan(textBlock, 2);
            grid.Children.Add(textBlock);
        }

        private static void AddBindingRow(Grid grid, int row, out Button bindButton, out TextBlock statusTextBlock)
        {
            EnsureRow(grid, row);
            bindButton = CreateButton("Привязать к узлам", 160);
            bindButton.HorizontalAlignment = HorizontalAlignment.Left;
            bindButton.Margin = new Thickness(0, 8, 12, 8);
            Grid.SetRow(bindButton, row);
            Grid.SetColumn(bindButton, 0);
            grid.Children.Add(bindButton);

            statusTextBlock = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 8)
            };
            Grid.SetRow(statusTextBlock, row);
            Grid.SetColumn(statusTextBlock, 1);
            grid.Children.Add(statusTextBlock);
        }

        /// <summary>
        /// The check box goes in column 1 only, so it lines up with the text boxes above it, and
        /// column 0 of the row stays empty.
        /// </summary>
        private static CheckBox AddCheckBox(Grid grid, int row, string label)
        {
            EnsureRow(grid, row);
            CheckBox checkBox = new CheckBox
            {
                Content = label,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 4)
            };
            Grid.SetRow(checkBox, row);
            Grid.SetColumn(checkBox, 1);
            grid.Children.Add(checkBox);
            return checkBox;
        }

        /// <summary>
        /// Adds Auto rows until the index exists; for example, a grid with 5 rows asked for row 6
        /// gains two rows, indices 5 and 6.
        /// </summary>
        private static void EnsureRow(Grid grid, int row)
        {
            while (grid.RowDefinitions.Count <= row)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
        }

        /// <summary>
        /// Up to three decimals with trailing zeros dropped, using the current culture's separator;
        /// for example, 3.14159 gives "3.142" and 12.5 gives "12.5" or "12,5".
        /// </summary>
        private static string FormatElevation(double elevation)
        {
            return elevation.ToString("0.###", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Tries three parses in order: current culture, then invariant, then invariant with commas
        /// turned into dots. NumberStyles.Float does not allow group separators, so under a
        /// comma-decimal culture "2.5" fails the first parse and passes the second. Under a
        /// dot-decimal culture "2,5" fails the first two and passes the third as 2.5.
        /// </summary>
        private static bool TryReadMeters(string value, out double result)
        {
            // Ensures a failed or blank input leaves result at 0.
            result = 0.0;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            value = value.Trim();
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out result))
            {
                return true;
            }

            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
            {
                return true;
            }

            return double.TryParse(
                value.Replace(',', '.'),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out result);
        }

        /// <summary>
        /// Maps the unit strings reported by the reader to metres; for example, 10 feet becomes
        /// 3.048. Null or any other string throws NotSupportedException.
        /// </summary>
        private static double ToMeters(double elevation, string geometryUnits)
        {
            switch (geometryUnits)
            {
                case "kLiraUnitsGeometry_m":
                    return elevation;
                case "kLiraUnitsGeometry_cm":
                    return elevation / 100.0;
                case "kLiraUnitsGeometry_mm":
                    return elevation / 1000.0;
                case "kLiraUnitsGeometry_ft":
                    return elevation * 0.3048;
                case "kLiraUnitsGeometry_in":
                    return elevation * 0.0254;
                default:
                    throw new NotSupportedException("Неподдерживаемые единицы геометрии ЛИРА: " + (geometryUnits ?? string.Empty) + ".");
            }
        }
    }
}
