/*
 * Builds a settings window that reads choices from the open Revit document and turns them into a
 * UserSelection for creating three section rows (along, across, plan), optional sheets and
 * optional schedules. The constructor fills every combo box from document queries and puts
 * placeholder rows at index 0 where a choice may be left empty. TryBuildSelection reads the
 * controls back and validates them, and the Create, Add config and Update config buttons all go
 * through it. Named configurations are XML files in a per-user folder: SaveConfig flattens a
 * UserSelection into ConfigData, and picking a config deserializes it and pushes it back into the
 * controls through ApplyConfig. The window either works as a modal dialog that returns Result, or,
 * when a callback is given, stays open and hands each selection to that callback while the Create
 * button shows a busy state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;
using Autodesk.Revit.DB;
using QuaviBex.RevitCommon;
using Microsoft.VisualBasic;

#nullable disable

namespace CreateSections
{
    public partial class CreateSectionsWindow : Window
    {
        /// <summary>
        /// Set only after TryBuildSelection succeeds in CreateBtn_Click, so it stays null when the
        /// window is cancelled or validation fails.
        /// </summary>
        public UserSelection Result { get; private set; }

        private readonly Document _doc;
        /// <summary>
        /// Rebuilt from the XML files in _configDir on every LoadConfigs call.
        /// </summary>
        private readonly List<ConfigItem> _configs = new List<ConfigItem>();
        /// <summary>
        /// Template views of section, elevation and detail types. The constructor shows a copy of
        /// this list with a no-template row in front.
        /// </summary>
        private readonly List<TemplateItem> _templates;
        private readonly List<ViewFamilyTypeItem> _viewFamilyTypes;
        private readonly List<ViewportTypeItem> _viewportTypes;
        /// <summary>
        /// Per-user folder under the roaming application data directory. Each configuration is one
        /// .xml file named after it.
        /// </summary>
        private readonly string _configDir;
        /// <summary>
        /// Observable, so the bound list follows adds and removes. Edits made inside an existing
        /// rule need an explicit Items.Refresh.
        /// </summary>
        private readonly ObservableCollection<ScheduleRule> _scheduleRules = new ObservableCollection<ScheduleRule>();
        private readonly List<SheetParameterItem> _sheetParameters;
        private readonly List<ScheduleParameterItem> _scheduleParameters;
        /// <summary>
        /// When set, Create hands the selection to this callback instead of closing the window, and
        /// a false return re-enables the button.
        /// </summary>
        private readonly Func<UserSelection, bool> _createRequested;

        /// <summary>
        /// Looked up once by reflection. Either member may be null when Definition has no such
        /// member, and IsTextParameterDefinition tries the property first, then the method.
        /// </summary>
        private static readonly PropertyInfo DefinitionParameterTypeProperty = typeof(Definition).GetProperty("ParameterType", BindingFlags.Instance | BindingFlags.Public);
        private static readonly MethodInfo DefinitionGetDataTypeMethod = typeof(Definition).GetMethod("GetDataType", Type.EmptyTypes);

        public CreateSectionsWindow(Document doc, Func<UserSelection, bool> createRequested = null)
        {
            // Must run first, because every later statement touches named controls.
            InitializeComponent();
            _createRequested = createRequested;
            this.Title = PluginVersionInfo.FormatWindowTitle("Создание видов", typeof(CreateSectionsWindow).Assembly);
            _doc = doc;
            _configDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuaviBex_Data", "CreateSections");
            _templates = LoadTemplates(doc);
            _viewFamilyTypes = LoadSectionViewFamilyTypes(doc);
            _viewportTypes = LoadViewportTypes(doc);
            _sheetParameters = LoadSheetParameters(doc);
            _scheduleParameters = LoadScheduleParameters(doc);

            // A copy, so inserting the placeholder leaves _templates unchanged. The placeholder's
            // InvalidElementId makes BuildTemplateWithOffsets report that no template was chosen.
            var withEmpty = _templates.ToList();
            withEmpty.Insert(0, new TemplateItem { Id = ElementId.InvalidElementId, Name = "(без шаблона)", VType = ViewType.Undefined });

            // One list feeds all three template combos, and index 0 starts each of them on the
            // placeholder.
            FormworkAlongTemplate.ItemsSource = withEmpty;
            FormworkAlongTemplate.SelectedIndex = 0;

            FormworkAcrossTemplate.ItemsSource = withEmpty;
            FormworkAcrossTemplate.SelectedIndex = 0;

            FormworkPlanTemplate.ItemsSource = withEmpty;
            FormworkPlanTemplate.SelectedIndex = 0;

            FormworkAlongViewType.ItemsSource = _viewFamilyTypes;
            FormworkAcrossViewType.ItemsSource = _viewFamilyTypes;
            FormworkPlanViewType.ItemsSource = _viewFamilyTypes;

            FormworkAlongViewportType.ItemsSource = _viewportTypes;
            FormworkAcrossViewportType.ItemsSource = _viewportTypes;
            FormworkPlanViewportType.ItemsSource = _viewportTypes;

            // Index 0 is set only when the document has section view family types. With none,
            // these combos stay unselected and BuildTemplateWithOffsets falls back to
            // InvalidElementId.
            if (_viewFamilyTypes.Count > 0)
            {
                FormworkAlongViewType.SelectedIndex = 0;
                FormworkAcrossViewType.SelectedIndex = 0;
                FormworkPlanViewType.SelectedIndex = 0;
            }

            // The viewport list always starts with its default-type placeholder, so index 0 picks
            // that placeholder, not a real type.
            if (_viewportTypes.Count > 0)
            {
                FormworkAlongViewportType.SelectedIndex = 0;
                FormworkAcrossViewportType.SelectedIndex = 0;
                FormworkPlanViewportType.SelectedIndex = 0;
            }

            // Title block types sorted by family name, then by type name. With none,
            // TitleblockCombo stays empty and validation later refuses sheet creation.
            List<FamilySymbol> titleBlocks = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>()
                .OrderBy(s => s.FamilyName)
                .ThenBy(s => s.Name) 
                .ToList();

            TitleblockCombo.ItemsSource = titleBlocks;
            if (titleBlocks.Count > 0)
            {
                TitleblockCombo.SelectedIndex = 0;
            }

            SheetParam1Combo.ItemsSource = _sheetParameters;
            SheetParam2Combo.ItemsSource = _sheetParameters;
            SheetParam3Combo.ItemsSource = _sheetParameters;

            // Each parameter list starts with an empty-name row, so index 0 means this slot sets
            // nothing.
            SheetParam1Combo.SelectedIndex = 0;
            SheetParam2Combo.SelectedIndex = 0;
            SheetParam3Combo.SelectedIndex = 0;

            ScheduleParam1Combo.ItemsSource = _scheduleParameters;
            ScheduleParam2Combo.ItemsSource = _scheduleParameters;
            ScheduleParam3Combo.ItemsSource = _scheduleParameters;

            ScheduleParam1Combo.SelectedIndex = 0;
            ScheduleParam2Combo.SelectedIndex = 0;
            ScheduleParam3Combo.SelectedIndex = 0;

            ScheduleRulesList.ItemsSource = _scheduleRules;
            // Defaults are written before configs are listed. No config is selected here, so the
            // default offsets stay in the boxes until the user picks one.
            SetDefaultOffsetValues();
            LoadConfigs();
        }

        // --- Helpers ---

        private static List<TemplateItem> LoadTemplates(Document doc)
        {
            // Keeps only templates whose view type is Section, Elevation or Detail, grouped by
            // view type name and then sorted by template name.
            return new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(v => v.IsTemplate && (v.ViewType == ViewType.Section || v.ViewType == ViewType.Elevation || v.ViewType == ViewType.Detail))
                .OrderBy(v => v.ViewType.ToString())
                .ThenBy(v => v.Name)
                .Select(v => new TemplateItem { Id = v.Id, Name = v.Name, VType = v.ViewType })
                .ToList();
        }

        /// <summary>
        /// Only view family types of the Section family, sorted by name. These are the choices for
        /// every row, including the plan row.
        /// </summary>
        private static List<ViewFamilyTypeItem> LoadSectionViewFamilyTypes(Document doc)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .Where(t => t.ViewFamily == ViewFamily.Section)
                .OrderBy(t => t.Name)
                .Select(t => new ViewFamilyTypeItem { Id = t.Id, Name = t.Name })
                .ToList();
        }

        private static List<ViewportTypeItem> LoadViewportTypes(Document doc)
        {
            // Keyed by the id's numeric value, so a type reported by several viewports, or by both
            // passes below, is listed once. For example, two viewports that both report types 101
            // and 102 give two entries, not four.
            Dictionary<long, ElementId> typeIds = new Dictionary<long, ElementId>();
            foreach (Viewport viewport in new FilteredElementCollector(doc)
                .OfClass(typeof(Viewport))
                .Cast<Viewport>())
            {
                // First pass: the types that existing viewports accept.
                foreach (ElementId validType in viewport.GetValidTypes())
                {
                    typeIds[validType.ValueToLong()] = validType;
                }
            }

            // Second pass: every element type that IsViewportType recognizes, so viewport types
            // are found even when no viewport is placed.
            foreach (ElementType elementType in new FilteredElementCollector(doc)
                .OfClass(typeof(ElementType))
                .Cast<ElementType>())
            {
                if (IsViewportType(elementType))
                    typeIds[elementType.Id.ValueToLong()] = elementType.Id;
            }

            // Ids that do not resolve to an ElementType are dropped before sorting by name.
            var list = typeIds.Values
                .Select(id => doc.GetElement(id) as ElementType)
                .Where(t => t != null)
                .OrderBy(t => t.Name)
                .Select(t => new ViewportTypeItem { Id = t.Id, Name = t.Name })
                .ToList();

            // Index 0 stands for the default viewport type and carries InvalidElementId.
            list.Insert(0, new ViewportTypeItem { Id = ElementId.InvalidElementId, Name = "(тип по умолчанию)" });
            return list;
        }

        /// <summary>
        /// Three checks in order, any one of them enough: the type's category is Viewports, the
        /// type carries the SYMBOL_DISPLAY_NUMBER_DEFAULT built-in parameter, or its family name
        /// matches the English or the localized viewport family name, ignoring case.
        /// </summary>
        private static bool IsViewportType(ElementType type)
        {
            if (type == null)
                return false;

            if (type.Category != null && type.Category.Id.ValueToLong() == (long)BuiltInCategory.OST_Viewports)
                return true;

            if (type.get_Parameter(BuiltInParameter.SYMBOL_DISPLAY_NUMBER_DEFAULT) != null)
            {
                return true;
            }

            string familyName = type.FamilyName ?? string.Empty;
            return familyName.Equals("Viewport", StringComparison.OrdinalIgnoreCase) ||
                   familyName.Equals("Видовой экран", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns null for InvalidElementId, as used by the placeholder rows, and for an id whose
        /// element is not a View.
        /// </summary>
        private View ResolveView(Document doc, ElementId id)
        {
            if (id == ElementId.InvalidElementId)
                return null;

            return doc.GetElement(id) as View;
        }

        private SectionOffsetSettings ReadOffsets(TextBox top, TextBox bottom, TextBox left, TextBox right)
        {
            return new SectionOffsetSettings
            {
                Top = ReadOffset(top),
                Bottom = ReadOffset(bottom),
                Left = ReadOffset(left),
                Right = ReadOffset(right),
            };
        }

        /// <summary>
        /// A missing box, text that does not parse, or a negative number all give DefaultOffsetMm,
        /// so every offset read here is zero or more.
        /// </summary>
        private double ReadOffset(TextBox box)
        {
            if (box == null)
                return SectionOffsetSettings.DefaultOffsetMm;

            // Commas become dots so both decimal separators parse under the invariant culture:
            // "12,5" reads as 12.5, while "1,234.5" turns into "1.234.5", fails, and gives the
            // default.
            string source = (box.Text ?? string.Empty).Replace(',', '.');
            // NumberStyles.Float also accepts exponents, so "1e2" reads as 100, and "-3" falls
            // back to the default.
            if (double.TryParse(source, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value >= 0.0)
                return value;

            return SectionOffsetSettings.DefaultOffsetMm;
        }

        /// <summary>
        /// Null settings are replaced by the defaults. Each value is written with at most three
        /// decimals under the invariant culture: 12.34567 shows as "12.346" and 10 as "10".
        /// ReadOffset parses that text back.
        /// </summary>
        private void SetOffsets(SectionOffsetSettings offsets, TextBox top, TextBox bottom, TextBox left, TextBox right)
        {
            if (offsets == null)
                offsets = SectionOffsetSettings.CreateDefault();

            // Each box is optional, and a null box is skipped.
            if (top != null)
                top.Text = offsets.Top.ToString("0.###", CultureInfo.InvariantCulture);

            if (bottom != null)
                bottom.Text = offsets.Bottom.ToString("0.###", CultureInfo.InvariantCulture);

            if (left != null)
                left.Text = offsets.Left.ToString("0.###", CultureInfo.InvariantCulture);

            if (right != null)
                right.Text = offsets.Right.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads one section row into a TemplateWithOffsets. A null check box counts as disabled
        /// and an empty combo selection becomes InvalidElementId, so a row with nothing chosen
        /// still gives a complete object.
        /// </summary>
        private TemplateWithOffsets BuildTemplateWithOffsets(
            CheckBox checkBox,
            ComboBox templateCombo,
            TextBox top,
            TextBox bottom,
            TextBox left,
            TextBox right,
            TextBox viewNameBox,
            ComboBox viewTypeCombo,
            ComboBox viewportTypeCombo)
        {
            return new TemplateWithOffsets
            {
                Enabled = checkBox?.IsChecked == true,
                TemplateId = (ElementId)(templateCombo.SelectedValue ?? ElementId.InvalidElementId),
                ViewNameTemplate = viewNameBox?.Text ?? string.Empty,
                ViewFamilyTypeId = (ElementId)(viewTypeCombo.SelectedValue ?? ElementId.InvalidElementId),
                ViewportTypeId = (ElementId)(viewportTypeCombo.SelectedValue ?? ElementId.InvalidElementId),
                Offsets = ReadOffsets(top, bottom, left, right),
            };
        }

        /// <summary>
        /// Fills all three rows from one default SectionOffsetSettings instance.
        /// </summary>
        private void SetDefaultOffsetValues()
        {
            SectionOffsetSettings offsets = SectionOffsetSettings.CreateDefault();
            SetOffsets(offsets, FormworkAlongTop, FormworkAlongBottom, FormworkAlongLeft, FormworkAlongRight);
            SetOffsets(offsets, FormworkAcrossTop, FormworkAcrossBottom, FormworkAcrossLeft, FormworkAcrossRight);
            SetOffsets(offsets, FormworkPlanTop, FormworkPlanBottom, FormworkPlanLeft, FormworkPlanRight);
        }

        /// <summary>
        /// Reads every control into a new UserSelection. With validate set, it stops at the first
        /// failed check, shows a message and returns false. The out value is assigned even on
        /// failure, but may then be only partly filled.
        /// </summary>
        private bool TryBuildSelection(out UserSelection res, bool validate)
        {
            res = new UserSelection();
            res.Common.DoFormwork = FormworkCheck.IsChecked == true;

            res.Common.FW.Along = BuildTemplateWithOffsets(
                FormworkAlongCheck,
                FormworkAlongTemplate,
                FormworkAlongTop, FormworkAlongBottom, FormworkAlongLeft, FormworkAlongRight,
                FormworkAlongName, FormworkAlongViewType, FormworkAlongViewportType);

            res.Common.FW.Across = BuildTemplateWithOffsets(
                FormworkAcrossCheck,
                FormworkAcrossTemplate,
                FormworkAcrossTop, FormworkAcrossBottom, FormworkAcrossLeft, FormworkAcrossRight,
                FormworkAcrossName, FormworkAcrossViewType, FormworkAcrossViewportType);

            res.Common.FW.Plan = BuildTemplateWithOffsets(
                FormworkPlanCheck,
                FormworkPlanTemplate,
                FormworkPlanTop, FormworkPlanBottom, FormworkPlanLeft, FormworkPlanRight,
                FormworkPlanName, FormworkPlanViewType, FormworkPlanViewportType);

            // Checks run in this order: section creation must be on, then at least one of the
            // three rows must be enabled, then sheet creation needs a title block.
            if (validate && !res.Common.DoFormwork)
            {
                MessageBox.Show("Отметьте создание разрезов.", "Параметры", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return false;
            }

            if (validate && res.Common.DoFormwork && !AnyTemplateEnabled(res.Common.FW))
            {
                MessageBox.Show("Выберите хотя бы один разрез для создания.", "Параметры", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return false;
            }

            // Sheet fields are read even when sheets are off, so a saved config keeps the title
            // block and the name template.
            res.CreateSheets = SheetsCheck.IsChecked == true;
            res.TitleblockTypeId = TitleblockCombo.SelectedValue as ElementId ?? ElementId.InvalidElementId;
            res.SheetNameTemplate = SheetNameTemplate.Text;

            // Sheet parameters are gathered only when sheets are on. Otherwise the list stays
            // empty and SaveConfig stores null names in all three slots.
            if (res.CreateSheets)
            {
                AddSheetParameter(res.SheetParameters, SheetParam1Combo, SheetParam1Value);
                AddSheetParameter(res.SheetParameters, SheetParam2Combo, SheetParam2Value);
                AddSheetParameter(res.SheetParameters, SheetParam3Combo, SheetParam3Value);
            }

            // InvalidElementId here means TitleblockCombo had no selection, for example when the
            // document has no title block types.
            if (validate && res.CreateSheets && res.TitleblockTypeId == ElementId.InvalidElementId)
            {
                MessageBox.Show("Выберите тип листа (рамку) для создания листов.", "Параметры", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return false;
            }

            res.CreateSchedules = SchedulesCheck.IsChecked == true;
            // A new list holding the same ScheduleRule objects as the window, so later edits to a
            // rule in the window also show through it.
            res.ScheduleRules = _scheduleRules.ToList();
            // Schedule parameters follow the sheet rule: they are collected only when their option
            // is on.
            if (res.CreateSchedules)
            {
                AddScheduleParameter(res.ScheduleParameters, ScheduleParam1Combo, ScheduleParam1Value);
                AddScheduleParameter(res.ScheduleParameters, ScheduleParam2Combo, ScheduleParam2Value);
                AddScheduleParameter(res.ScheduleParameters, ScheduleParam3Combo, ScheduleParam3Value);
            }
            return true;
        }

        /// <summary>
        /// Null counts as no row enabled. Otherwise all three rows are expected to be non-null.
        /// </summary>
        private bool AnyTemplateEnabled(TripleTemplates templates)
        {
            if (templates == null)
                return false;

            return templates.Along.Enabled || templates.Across.Enabled || templates.Plan.Enabled;
        }

        private void CreateBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!TryBuildSelection(out var result, true))
                return;

            Result = result;

            // Callback mode: the window stays open and the button is disabled before the call. A
            // false return re-enables it. After a true return it stays busy until
            // SetExecutionBusy(false) is called.
            if (_createRequested != null)
            {
                SetExecutionBusy(true);
                if (!_createRequested(result))
                    SetExecutionBusy(false);
                return;
            }

            // Dialog mode: setting DialogResult to true ends ShowDialog with true, and Close
            // follows.
            DialogResult = true;
            Close();
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            // In callback mode DialogResult is left alone, because WPF throws when it is assigned
            // on a window that was not shown with ShowDialog.
            if (_createRequested == null)
                DialogResult = false;

            Close();
        }

        /// <summary>
        /// Public, so the callback's owner can end the busy state. A call from another thread is
        /// passed synchronously to the window's dispatcher before the button is touched.
        /// </summary>
        public void SetExecutionBusy(bool isBusy)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => SetExecutionBusy(isBusy));
                return;
            }

            // Returns quietly if the button is not there.
            if (CreateButton == null)
                return;

            CreateButton.IsEnabled = !isBusy;
            CreateButton.Content = isBusy ? "Выполняется..." : "Создать разрезы";
        }

        /// <summary>
        /// Rescans the folder, creating it first so GetFiles never meets a missing directory. Each
        /// .xml file becomes an item named after its file name without the extension, and the combo
        /// selects items by full path.
        /// </summary>
        private void LoadConfigs()
        {
            _configs.Clear();
            if (!Directory.Exists(_configDir))
            {
                Directory.CreateDirectory(_configDir);
            }

            foreach (string file in Directory.GetFiles(_configDir, "*.xml"))
            {
                string name = Path.GetFileNameWithoutExtension(file);
                _configs.Add(new ConfigItem { Name = name, Path = file });
            }

            // Replacing ItemsSource drops the old selection. Callers that need a selection set it
            // again, as AddConfig_Click does through SelectConfigByPath.
            ConfigCombo.ItemsSource = _configs.OrderBy(c => c.Name).ToList();
            ConfigCombo.DisplayMemberPath = nameof(ConfigItem.Name);
            ConfigCombo.SelectedValuePath = nameof(ConfigItem.Path);
        }

        /// <summary>
        /// Runs on every selection change, including the one SelectConfigByPath causes after a
        /// save, so a freshly written file is read back into the controls. A null item, as after a
        /// delete, or a file removed since the last scan is ignored.
        /// </summary>
        private void ConfigCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ConfigItem item = ConfigCombo.SelectedItem as ConfigItem;
            if (item == null || !File.Exists(item.Path))
                return;

            // Any exception while opening, deserializing or applying is caught and reported with
            // the config's name.
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(ConfigData));
                using FileStream stream = File.OpenRead(item.Path);
                ConfigData data = (ConfigData)serializer.Deserialize(stream);
                ApplyConfig(data);
            }
            catch
            {
                MessageBox.Show("Не удалось загрузить конфигурацию '" + item.Name + "'.", "Конфигурации", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        /// <summary>
        /// Pushes stored values back into the controls. Ids are rebuilt from the stored ints, and
        /// an id that the target combo does not offer falls back to index 0, so a config saved in
        /// another document still loads.
        /// </summary>
        private void ApplyConfig(ConfigData data)
        {
            FormworkCheck.IsChecked = data.DoFormwork;
            FormworkAlongCheck.IsChecked = data.FormworkAlongEnabled;
            SetComboValue(FormworkAlongTemplate, CreateElementId(data.FormworkAlong));
            FormworkAlongName.Text = data.FormworkAlongNameTemplate ?? string.Empty;
            SetComboValue(FormworkAlongViewType, CreateElementId(data.FormworkAlongViewType));
            SetComboValue(FormworkAlongViewportType, CreateElementId(data.FormworkAlongViewportType));

            FormworkAcrossCheck.IsChecked = data.FormworkAcrossEnabled;
            SetComboValue(FormworkAcrossTemplate, CreateElementId(data.FormworkAcross));
            FormworkAcrossName.Text = data.FormworkAcrossNameTemplate ?? string.Empty;
            SetComboValue(FormworkAcrossViewType, CreateElementId(data.FormworkAcrossViewType));
            SetComboValue(FormworkAcrossViewportType, CreateElementId(data.FormworkAcrossViewportType));

            FormworkPlanCheck.IsChecked = data.FormworkPlanEnabled;
            SetComboValue(FormworkPlanTemplate, CreateElementId(data.FormworkPlan));
            FormworkPlanName.Text = data.FormworkPlanNameTemplate ?? string.Empty;
            SetComboValue(FormworkPlanViewType, CreateElementId(data.FormworkPlanViewType));
            SetComboValue(FormworkPlanViewportType, CreateElementId(data.FormworkPlanViewportType));

            // Offsets are shown as stored. A negative value would appear in the box, but
            // ReadOffset replaces it with the default the next time a selection is built.
            SetOffsets(new SectionOffsetSettings
            {
                Top = data.FormworkAlongTop,
                Bottom = data.FormworkAlongBottom,
                Left = data.FormworkAlongLeft,
                Right = data.FormworkAlongRight,
            }, FormworkAlongTop, FormworkAlongBottom, FormworkAlongLeft, FormworkAlongRight);

            SetOffsets(new SectionOffsetSettings
            {
                Top = data.FormworkAcrossTop,
                Bottom = data.FormworkAcrossBottom,
                Left = data.FormworkAcrossLeft,
                Right = data.FormworkAcrossRight,
            }, FormworkAcrossTop, FormworkAcrossBottom, FormworkAcrossLeft, FormworkAcrossRight);

            SetOffsets(new SectionOffsetSettings
            {
                Top = data.FormworkPlanTop,
                Bottom = data.FormworkPlanBottom,
                Left = data.FormworkPlanLeft,
                Right = data.FormworkPlanRight,
            }, FormworkPlanTop, FormworkPlanBottom, FormworkPlanLeft, FormworkPlanRight);

            SheetsCheck.IsChecked = data.CreateSheets;
            SetComboValue(TitleblockCombo, CreateElementId(data.TitleblockTypeId));
            SheetNameTemplate.Text = data.SheetNameTemplate ?? string.Empty;

            SchedulesCheck.IsChecked = data.CreateSchedules;

            // A name missing from this document's parameter lists resets the slot to the empty
            // "not set" row.
            SetSheetParameterCombo(SheetParam1Combo, data.SheetParam1Name);
            SetSheetParameterCombo(SheetParam2Combo, data.SheetParam2Name);
            SetSheetParameterCombo(SheetParam3Combo, data.SheetParam3Name);

            SheetParam1Value.Text = data.SheetParam1Value ?? string.Empty;
            SheetParam2Value.Text = data.SheetParam2Value ?? string.Empty;
            SheetParam3Value.Text = data.SheetParam3Value ?? string.Empty;

            SetScheduleParameterCombo(ScheduleParam1Combo, data.ScheduleParam1Name);
            SetScheduleParameterCombo(ScheduleParam2Combo, data.ScheduleParam2Name);
            SetScheduleParameterCombo(ScheduleParam3Combo, data.ScheduleParam3Name);

            ScheduleParam1Value.Text = data.ScheduleParam1Value ?? string.Empty;
            ScheduleParam2Value.Text = data.ScheduleParam2Value ?? string.Empty;
            ScheduleParam3Value.Text = data.ScheduleParam3Value ?? string.Empty;

            // Rules are replaced as a whole. A missing list in the file leaves no rules.
            _scheduleRules.Clear();
            foreach (ScheduleRule rule in data.ScheduleRules ?? Enumerable.Empty<ScheduleRule>())
            {
                _scheduleRules.Add(rule);
            }
        }

        /// <summary>
        /// Tries to select by value. If the combo did not end up holding an equal value, for
        /// example because the id is not offered, it falls back to index 0. For the template and
        /// viewport combos that is the placeholder row, and for view family types and title blocks
        /// it is the first sorted type.
        /// </summary>
        private void SetComboValue(ComboBox combo, ElementId id)
        {
            if (combo == null)
                return;

            combo.SelectedValue = id;
            if (combo.SelectedValue == null || !combo.SelectedValue.Equals(id))
                combo.SelectedIndex = 0;
        }

        /// <summary>
        /// A null or unknown name selects index 0, the empty row, so ApplyConfig never leaves an
        /// earlier parameter selected. The check on the resulting value ignores case.
        /// </summary>
        private void SetSheetParameterCombo(ComboBox combo, string name)
        {
            if (combo == null)
                return;

            combo.SelectedValue = name;
            var selected = combo.SelectedValue as string;
            if (selected == null || !selected.Equals(name, StringComparison.OrdinalIgnoreCase))
                combo.SelectedIndex = 0;
        }

        /// <summary>
        /// Same logic as SetSheetParameterCombo, for the schedule parameter slots.
        /// </summary>
        private void SetScheduleParameterCombo(ComboBox combo, string name)
        {
            if (combo == null)
                return;

            combo.SelectedValue = name;
            var selected = combo.SelectedValue as string;
            if (selected == null || !selected.Equals(name, StringComparison.OrdinalIgnoreCase))
                combo.SelectedIndex = 0;
        }

        /// <summary>
        /// InputBox returns an empty string on cancel, so cancel and a blank entry both give null.
        /// Characters not allowed in file names become underscores and the result is trimmed: "
        /// plan:A  " becomes "plan_A".
        /// </summary>
        private string PromptConfigName()
        {
            string name = Interaction.InputBox("Введите имя конфигурации", "Сохранить конфигурацию", "");
            if (string.IsNullOrWhiteSpace(name))
                return null;

            foreach (char invalid in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(invalid, '_');
            }

            return name.Trim();
        }

        /// <summary>
        /// Validation runs before the name prompt, so a config cannot be saved from settings that
        /// Create would refuse.
        /// </summary>
        private void AddConfig_Click(object sender, RoutedEventArgs e)
        {
            if (!TryBuildSelection(out var selection, true))
                return;

            string name = PromptConfigName();
            if (string.IsNullOrWhiteSpace(name))
                return;

            // Saving under an existing name asks before overwriting. Any answer other than Yes
            // leaves the file untouched.
            string filePath = Path.Combine(_configDir, name + ".xml");
            if (File.Exists(filePath) && MessageBox.Show("Конфигурация с таким именем уже существует. Перезаписать?", "Конфигурации", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            SaveConfig(selection, filePath);
            // Reloading and then selecting the new path fires ConfigCombo_SelectionChanged, which
            // reads the file just written back into the controls.
            LoadConfigs();
            SelectConfigByPath(filePath);
        }

        /// <summary>
        /// Overwrites the selected config's file with the current settings without asking.
        /// Validation runs first, and the target path comes from the selected item.
        /// </summary>
        private void UpdateConfig_Click(object sender, RoutedEventArgs e)
        {
            if (!TryBuildSelection(out var selection, true))
                return;

            ConfigItem item = ConfigCombo.SelectedItem as ConfigItem;
            if (item == null)
            {
                MessageBox.Show("Выберите конфигурацию для обновления.", "Конфигурации", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            SaveConfig(selection, item.Path);
            MessageBox.Show("Конфигурация обновлена.", "Конфигурации", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        private void DeleteConfig_Click(object sender, RoutedEventArgs e)
        {
            ConfigItem item = ConfigCombo.SelectedItem as ConfigItem;
            if (item == null)
            {
                MessageBox.Show("Выберите конфигурацию для удаления.", "Конфигурации", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            if (MessageBox.Show("Удалить конфигурацию '" + item.Name + "'?", "Конфигурации", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            try
            {
                if (File.Exists(item.Path))
                    File.Delete(item.Path);

                LoadConfigs();
                // Clearing the selection fires the change handler, which finds no item and leaves
                // the controls as they are.
                ConfigCombo.SelectedIndex = -1;
            }
            catch
            {
                MessageBox.Show("Не удалось удалить конфигурацию.", "Конфигурации", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        /// <summary>
        /// Flattens the nested selection into ConfigData's flat fields and writes it as XML.
        /// File.Create truncates any existing file at that path.
        /// </summary>
        private void SaveConfig(UserSelection selection, string path)
        {
            // Ids are stored as ints, and ApplyConfig turns them back into ElementIds through
            // CreateElementId. Parameter slots are positional after empty combos were skipped: if
            // only slots 2 and 3 had names, they are saved as Param1 and Param2, and
            // ElementAtOrDefault leaves Param3 null.
            ConfigData data = new ConfigData
            {
                DoFormwork = selection.Common.DoFormwork,
                FormworkAlongEnabled = selection.Common.FW.Along.Enabled,
                FormworkAlong = (int)selection.Common.FW.Along.TemplateId.ValueToLong(),
                FormworkAlongNameTemplate = selection.Common.FW.Along.ViewNameTemplate,
                FormworkAlongViewType = (int)selection.Common.FW.Along.ViewFamilyTypeId.ValueToLong(),
                FormworkAlongViewportType = (int)selection.Common.FW.Along.ViewportTypeId.ValueToLong(),

                FormworkAcrossEnabled = selection.Common.FW.Across.Enabled,
                FormworkAcross = (int)selection.Common.FW.Across.TemplateId.ValueToLong(),
                FormworkAcrossNameTemplate = selection.Common.FW.Across.ViewNameTemplate,
                FormworkAcrossViewType = (int)selection.Common.FW.Across.ViewFamilyTypeId.ValueToLong(),
                FormworkAcrossViewportType = (int)selection.Common.FW.Across.ViewportTypeId.ValueToLong(),

                FormworkPlanEnabled = selection.Common.FW.Plan.Enabled,
                FormworkPlan = (int)selection.Common.FW.Plan.TemplateId.ValueToLong(),
                FormworkPlanNameTemplate = selection.Common.FW.Plan.ViewNameTemplate,
                FormworkPlanViewType = (int)selection.Common.FW.Plan.ViewFamilyTypeId.ValueToLong(),
                FormworkPlanViewportType = (int)selection.Common.FW.Plan.ViewportTypeId.ValueToLong(),

                FormworkAlongTop = selection.Common.FW.Along.Offsets.Top,
                FormworkAlongBottom = selection.Common.FW.Along.Offsets.Bottom,
                FormworkAlongLeft = selection.Common.FW.Along.Offsets.Left,
                FormworkAlongRight = selection.Common.FW.Along.Offsets.Right,

                FormworkAcrossTop = selection.Common.FW.Across.Offsets.Top,
                FormworkAcrossBottom = selection.Common.FW.Across.Offsets.Bottom,
                FormworkAcrossLeft = selection.Common.FW.Across.Offsets.Left,
                FormworkAcrossRight = selection.Common.FW.Across.Offsets.Right,

                FormworkPlanTop = selection.Common.FW.Plan.Offsets.Top,
                FormworkPlanBottom = selection.Common.FW.Plan.Offsets.Bottom,
                FormworkPlanLeft = selection.Common.FW.Plan.Offsets.Left,
                FormworkPlanRight = selection.Common.FW.Plan.Offsets.Right,

                CreateSheets = selection.CreateSheets,
                TitleblockTypeId = (int)selection.TitleblockTypeId.ValueToLong(),
                SheetNameTemplate = selection.SheetNameTemplate,
                CreateSchedules = selection.CreateSchedules,
                ScheduleRules = selection.ScheduleRules,
                SheetParam1Name = selection.SheetParameters.ElementAtOrDefault(0)?.Name,
                SheetParam1Value = selection.SheetParameters.ElementAtOrDefault(0)?.Value,
                SheetParam2Name = selection.SheetParameters.ElementAtOrDefault(1)?.Name,
                SheetParam2Value = selection.SheetParameters.ElementAtOrDefault(1)?.Value,
                SheetParam3Name = selection.SheetParameters.ElementAtOrDefault(2)?.Name,
                SheetParam3Value = selection.SheetParameters.ElementAtOrDefault(2)?.Value,
                ScheduleParam1Name = selection.ScheduleParameters.ElementAtOrDefault(0)?.Name,
                ScheduleParam1Value = selection.ScheduleParameters.ElementAtOrDefault(0)?.Value,
                ScheduleParam2Name = selection.ScheduleParameters.ElementAtOrDefault(1)?.Name,
                ScheduleParam2Value = selection.ScheduleParameters.ElementAtOrDefault(1)?.Value,
                ScheduleParam3Name = selection.ScheduleParameters.ElementAtOrDefault(2)?.Name,
                ScheduleParam3Value = selection.ScheduleParameters.ElementAtOrDefault(2)?.Value
            };

            // Recreates the folder in case it was removed since the last scan.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            XmlSerializer serializer = new XmlSerializer(typeof(ConfigData));
            using FileStream stream = File.Create(path);
            serializer.Serialize(stream, data);
        }

        /// <summary>
        /// A blank path is ignored. Otherwise the combo selects the item whose path equals this
        /// value.
        /// </summary>
        private void SelectConfigByPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;

            ConfigCombo.SelectedValue = path;
        }

        /// <summary>
        /// Collects names of text parameters that a sheet can take, from two sources: writable
        /// string parameters on existing sheets, and text-typed project parameters bound to the
        /// Sheets category. The second source finds them even in a document with no sheets.
        /// </summary>
        private List<SheetParameterItem> LoadSheetParameters(Document doc)
        {
            List<SheetParameterItem> list = new List<SheetParameterItem>();
            // Case-insensitive and seeded with the empty string. The empty name never enters the
            // list, and "Note" and "NOTE" appear once, spelled as first met.
            HashSet<string> seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { string.Empty };
            foreach (ViewSheet sheet in new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>())
            {
                foreach (Parameter p in sheet.Parameters)
                {
                    string definitionName = p.Definition?.Name;
                    if (string.IsNullOrWhiteSpace(definitionName) || p.IsReadOnly || p.StorageType != StorageType.String)
                        continue;

                    if (seenNames.Add(definitionName))
                    {
                        list.Add(new SheetParameterItem
                        {
                            Name = definitionName
                        });
                    }
                }
            }

            // Only ElementBinding values count, and only when their categories include Sheets.
            DefinitionBindingMapIterator iterator = doc.ParameterBindings.ForwardIterator();
            while (iterator.MoveNext())
            {
                Definition definition = iterator.Key;
                if (definition == null || !(iterator.Current is ElementBinding binding) || !BindingAppliesToSheets(binding))
                    continue;

                if (!IsTextParameterDefinition(definition))
                    continue;

                string name = definition.Name;
                if (string.IsNullOrWhiteSpace(name) || !seenNames.Add(name))
                    continue;

                list.Add(new SheetParameterItem
                {
                    Name = name
                });
            }

            // Sorted by name with the empty placeholder put in front, so index 0 is the "not set"
            // row.
            return list.OrderBy(p => p.Name).Prepend(new SheetParameterItem { Name = string.Empty }).ToList();
        }

        /// <summary>
        /// Mirrors LoadSheetParameters for schedule views: writable string parameters on existing
        /// schedules, plus text-typed project parameters bound to the Schedules category.
        /// </summary>
        private List<ScheduleParameterItem> LoadScheduleParameters(Document doc)
        {
            List<ScheduleParameterItem> list = new List<ScheduleParameterItem>();
            HashSet<string> seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { string.Empty };
            foreach (ViewSchedule schedule in new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>())
            {
                foreach (Parameter p in schedule.Parameters)
                {
                    string definitionName = p.Definition?.Name;
                    if (string.IsNullOrWhiteSpace(definitionName) || p.IsReadOnly || p.StorageType != StorageType.String)
                        continue;

                    if (seenNames.Add(definitionName))
                    {
                        list.Add(new ScheduleParameterItem
                        {
                            Name = definitionName
                        });
                    }
                }
            }

            DefinitionBindingMapIterator iterator = doc.ParameterBindings.ForwardIterator();
            while (iterator.MoveNext())
            {
                Definition definition = iterator.Key;
                if (definition == null || !(iterator.Current is ElementBinding binding) || !BindingAppliesToSchedules(binding))
                    continue;

                if (!IsTextParameterDefinition(definition))
                    continue;

                string name = definition.Name;
                if (string.IsNullOrWhiteSpace(name) || !seenNames.Add(name))
                    continue;

                list.Add(new ScheduleParameterItem
                {
                    Name = name
                });
            }

            return list.OrderBy(p => p.Name).Prepend(new ScheduleParameterItem { Name = string.Empty }).ToList();
        }

        /// <summary>
        /// True when any bound category is Sheets. A binding with null categories does not count.
        /// </summary>
        private static bool BindingAppliesToSheets(ElementBinding binding)
        {
            if (binding?.Categories == null)
                return false;

            foreach (Category category in binding.Categories)
            {
                if (category != null && category.Id.ValueToLong() == (long)BuiltInCategory.OST_Sheets)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// True when any bound category is Schedules. A binding with null categories does not
        /// count.
        /// </summary>
        private static bool BindingAppliesToSchedules(ElementBinding binding)
        {
            if (binding?.Categories == null)
                return false;

            foreach (Category category in binding.Categories)
            {
                if (category != null && category.Id.ValueToLong() == (long)BuiltInCategory.OST_Schedules)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Decides through reflection, so the same code runs whether Definition offers a
        /// ParameterType property, a GetDataType method, or both.
        /// </summary>
        private static bool IsTextParameterDefinition(Definition definition)
        {
            if (definition == null)
                return false;

            // When the ParameterType property exists and gives a value, its name must be Text.
            // Only otherwise is the data type id searched for the substring "string.text".
            object parameterType = DefinitionParameterTypeProperty?.GetValue(definition, null);
            if (parameterType != null)
                return string.Equals(parameterType.ToString(), "Text", StringComparison.OrdinalIgnoreCase);

            object dataType = DefinitionGetDataTypeMethod?.Invoke(definition, null);
            string typeId = GetDataTypeId(dataType);
            return typeId.IndexOf("string.text", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Prefers a public TypeId string property on the data type object and falls back to its
        /// ToString. Null gives an empty string, which never matches.
        /// </summary>
        private static string GetDataTypeId(object dataType)
        {
            if (dataType == null)
                return string.Empty;

            string value = dataType.GetType().GetProperty("TypeId", BindingFlags.Instance | BindingFlags.Public)?.GetValue(dataType, null) as string;
            if (!string.IsNullOrWhiteSpace(value))
                return value;

            return dataType.ToString();
        }

        /// <summary>
        /// Rebuilds an ElementId from the int stored in ConfigData.
        /// </summary>
        private static ElementId CreateElementId(int value)
        {
            return new ElementId(value);
        }

        /// <summary>
        /// Adds one name and value pair when the slot's combo holds a non-blank name. The empty
        /// placeholder row is skipped, and null text becomes an empty value.
        /// </summary>
        private void AddSheetParameter(
            List<SheetParameterValue> target,
            ComboBox combo,
            TextBox valueBox
        )
        {
            if (target == null || combo == null || valueBox == null)
            {
                return;
            }

            string name = combo.SelectedValue as string;
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }

            target.Add(new SheetParameterValue
            {
                Name = name,
                Value = valueBox.Text ?? string.Empty,
            });
        }

        /// <summary>
        /// Same rules as AddSheetParameter, for the schedule parameter slots.
        /// </summary>
        private void AddScheduleParameter(
            List<ScheduleParameterValue> target,
            ComboBox combo,
            TextBox valueBox
        )
        {
            if (target == null || combo == null || valueBox == null)
            {
                return;
            }

            string name = combo.SelectedValue as string;
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }

            target.Add(new ScheduleParameterValue
            {
                Name = name,
                Value = valueBox.Text ?? string.Empty,
            });
        }

        /// <summary>
        /// A rule is added only when the dialog closes with true. It goes to the end of the
        /// observable list, which updates the bound view.
        /// </summary>
        private void AddScheduleRule_Click(object sender, RoutedEventArgs e)
        {
            ScheduleRuleDialog dialog = new ScheduleRuleDialog { Owner = this };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            _scheduleRules.Add(new ScheduleRule
            {
                SourceName = dialog.ScheduleName,
                ViewNameTemplate = dialog.ViewNameTemplate,
                FilterFieldName = dialog.FilterFieldName,
                FilterValue = dialog.FilterValue,
            });
        }

        private void EditScheduleRule_Click(object sender, RoutedEventArgs e)
        {
            // The row's button carries its ScheduleRule in Tag. Any other sender is ignored.
            if (!(sender is Button button) || !(button.Tag is ScheduleRule rule))
            {
                return;
            }

            // The dialog opens with the rule's current values.
            ScheduleRuleDialog dialog = new ScheduleRuleDialog(
                rule.SourceName,
                rule.ViewNameTemplate,
                rule.FilterFieldName,
                rule.FilterValue
            )
            {
                Owner = this,
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            // The edits are written into the existing object, which raises no collection change,
            // so the list is refreshed by hand to show them.
            rule.SourceName = dialog.ScheduleName;
            rule.ViewNameTemplate = dialog.ViewNameTemplate;
            rule.FilterFieldName = dialog.FilterFieldName;
            rule.FilterValue = dialog.FilterValue;
            ScheduleRulesList.Items.Refresh();
        }

        private void RemoveScheduleRule_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button) || !(button.Tag is ScheduleRule rule))
            {
                return;
            }

            // Removing from the observable collection updates the bound list, and the rule is left
            // out of the next selection built.
            _scheduleRules.Remove(rule);
        }

        // --- Types ---

        public class TemplateItem
        {
            public ElementId Id { get; set; }
            public string Name { get; set; }
            public ViewType VType { get; set; }
            /// <summary>
            /// Shows the name followed by the view type in parentheses, for example "Main
            /// (Section)".
            /// </summary>
            public string Display => string.Format("{0}  ({1})", Name, VType);
        }

        public class ViewFamilyTypeItem
        {
            public ElementId Id { get; set; }

            public string Name { get; set; }
            public string Display => Name;
        }

        public class ViewportTypeItem
        {
            public ElementId Id { get; set; }

            public string Name { get; set; }

            public string Display => Name;
        }

        public class SheetParameterItem
        {
            public string Name { get; set; }
            /// <summary>
            /// An empty name marks the placeholder row and shows the "not set" text.
            /// </summary>
            public string Display => string.IsNullOrWhiteSpace(Name) ? "(не задавать)" : Name;
        }

        public class ScheduleParameterItem
        {
            public string Name { get; set; }
            /// <summary>
            /// An empty name marks the placeholder row and shows the "not set" text.
            /// </summary>
            public string Display => string.IsNullOrWhiteSpace(Name) ? "(не задавать)" : Name;
        }

        /// <summary>
        /// One saved configuration: its display name and the full path of its file.
        /// </summary>
        private class ConfigItem
        {
            public string Name { get; set; }
            public string Path { get; set; }
        }

        /// <summary>
        /// Flat XML form of a UserSelection. Ids are ints, and each parameter kind has three fixed
        /// name and value slots.
        /// </summary>
        [Serializable]
        public class ConfigData
        {
            public bool DoFormwork { get; set; }
            /// <summary>
            /// The initializers act as defaults for elements missing from a file, because
            /// XmlSerializer keeps constructor values for absent elements: rows enabled and offsets
            /// at DefaultOffsetMm.
            /// </summary>
            public bool FormworkAlongEnabled { get; set; } = true;
            public int FormworkAlong { get; set; }
            public string FormworkAlongNameTemplate { get; set; }
            public int FormworkAlongViewType { get; set; }
            public int FormworkAlongViewportType { get; set; }
            public bool FormworkAcrossEnabled { get; set; } = true;
            public int FormworkAcross { get; set; }
            public string FormworkAcrossNameTemplate { get; set; }
            public int FormworkAcrossViewType { get; set; }
            public int FormworkAcrossViewportType { get; set; }
            public bool FormworkPlanEnabled { get; set; } = true;
            public int FormworkPlan { get; set; }
            public string FormworkPlanNameTemplate { get; set; }
            public int FormworkPlanViewType { get; set; }
            public int FormworkPlanViewportType { get; set; }
            /// <summary>
            /// Offsets default to DefaultOffsetMm, the same value ReadOffset falls back to.
            /// </summary>
            public double FormworkAlongTop { get; set; } = SectionOffsetSettings.DefaultOffsetMm;
            public double FormworkAlongBottom { get; set; } = SectionOffsetSettings.DefaultOffsetMm;
            public double FormworkAlongLeft { get; set; } = SectionOffsetSettings.DefaultOffsetMm;
            public double FormworkAlongRight { get; set; } = SectionOffsetSettings.DefaultOffsetMm;
            public double FormworkAcrossTop { get; set; } = SectionOffsetSettings.DefaultOffsetMm;
            public double FormworkAcrossBottom { get; set; } = SectionOffsetSettings.DefaultOffsetMm;
            public double FormworkAcrossLeft { get; set; } = SectionOffsetSettings.DefaultOffsetMm;
            public double FormworkAcrossRight { get; set; } = SectionOffsetSettings.DefaultOffsetMm;
            public double FormworkPlanTop { get; set; } = SectionOffsetSettings.DefaultOffsetMm;
            public double FormworkPlanBottom { get; set; } = SectionOffsetSettings.DefaultOffsetMm;
            public double FormworkPlanLeft { get; set; } = SectionOffsetSettings.DefaultOffsetMm;
            public double FormworkPlanRight { get; set; } = SectionOffsetSettings.DefaultOffsetMm;
            public bool CreateSheets { get; set; }
            public int TitleblockTypeId { get; set; }
            public string SheetNameTemplate { get; set; }
            public bool CreateSchedules { get; set; }
            /// <summary>
            /// Starts empty. ApplyConfig also treats a null list as no rules.
            /// </summary>
            public List<ScheduleRule> ScheduleRules { get; set; } = new List<ScheduleRule>();
            public string SheetParam1Name { get; set; }
            public string SheetParam1Value { get; set; }
            public string SheetParam2Name { get; set; }
            public string SheetParam2Value { get; set; }
            public string SheetParam3Name { get; set; }
            public string SheetParam3Value { get; set; }
            public string ScheduleParam1Name { get; set; }
            public string ScheduleParam1Value { get; set; }
            public string ScheduleParam2Name { get; set; }
            public string ScheduleParam2Value { get; set; }
            public string ScheduleParam3Name { get; set; }
            public string ScheduleParam3Value { get; set; }
        }
    }
}
