/*
 * A WPF window in a Revit add-in that turns polygon point lists from Elements and Coords files
 * (CSV or XLSX) into thin extruded DirectShape elements in the Entourage category. It then fills
 * their instance parameters with reinforcement results read from a second results file. Before
 * each build or write run, the fifteen names in ParamNames are bound to Entourage as instance
 * parameters through a shared-parameter file kept beside the add-in assembly, and all writes
 * happen inside one transaction. The element number links everything: it is stored both in a
 * Number parameter and in the DirectShape's ApplicationDataId, and it is the key into the results
 * dictionary. Other buttons reload results onto shapes in the active view or unbind the parameters
 * by name.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace RevitDirectShape
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Revit application handle supplied by the caller; every handler reads the active document
        /// from it at click time, so each button works on whichever document is active when it is
        /// pressed.
        /// </summary>
        private readonly UIApplication _uiapp;

        /// <summary>
        /// Coordinates in the files are treated as meters while Revit's internal length unit is the
        /// foot, so every point is multiplied by this factor; for example 2 m becomes 2 / 0.3048 ≈
        /// 6.5617 ft.
        /// </summary>
        private static readonly double FeetPerMeter = 1.0 / 0.3048;
        /// <summary>
        /// Element-number parameter; it is bound as Number, so Revit stores it as a double and the
        /// readers below round it back to an integer.
        /// </summary>
        private static readonly string ParamElemNo = "Lira.№ Элемента";
        /// <summary>
        /// Text parameter that receives the polygon's points in meters, one "x;y;z" line per
        /// vertex.
        /// </summary>
        private static readonly string ParamCoords = "Lira.Координаты";
        private static readonly string ParamMessage = "Lira.Сообщение";

        /// <summary>
        /// Six names per block; the first block is filled from a result's Full part and the second
        /// from its Strength part, matching the AS1…ASW2 properties in order.
        /// </summary>
        private static readonly string[] ParamNamesFull = new[]
    {
        "Lira.AS1.Полная","Lira.AS2.Полная",
        "Lira.AS3.Полная","Lira.AS4.Полная",
        "Lira.ASW1.Полная","Lira.ASW2.Полная"
    };
        private static readonly string[] ParamNamesStrength = new[]
        {
        "Lira.AS1.Прочность","Lira.AS2.Прочность",
        "Lira.AS3.Прочность","Lira.AS4.Прочность",
        "Lira.ASW1.Прочность","Lira.ASW2.Прочность"
    };
        /// <summary>
        /// All fifteen names in one list: the three service parameters first, then the six Full
        /// names, then the six Strength names. The build and write handlers bind this list and the
        /// remove handler unbinds it.
        /// </summary>
        private static readonly string[] ParamNames =
            new[] { ParamElemNo, ParamCoords, ParamMessage }
            .Concat(ParamNamesFull)
            .Concat(ParamNamesStrength)
            .ToArray();

        /// <summary>
        /// Maps each parameter name to the type used when a new shared definition has to be
        /// created; AddOrUpdateProjectParameters falls back to Number for any name absent here. It
        /// is not consulted when a definition already exists in the project or in the
        /// shared-parameter file.
        /// </summary>
        private Dictionary<string, ParameterType> _paramSpecMap;

        /// <summary>
        /// Parameter group under which every binding is inserted or reinserted; the value is a cast
        /// from a raw integer and is used as is.
        /// </summary>
        private static BuiltInParameterGroup ProjectParameterGroup
            => (BuiltInParameterGroup)(-5000175);

        public MainWindow(UIApplication uiapp)
        {
            InitializeComponent();
            Title = QuaviBex.RevitCommon.PluginVersionInfo.FormatWindowTitle("DirectShape из точек", typeof(MainWindow).Assembly);

            // Coordinates and message are the only Text entries; the number and all twelve
            // reinforcement names are Number.
            _paramSpecMap = new Dictionary<string, ParameterType>
    {
        { ParamElemNo,   ParameterType.Number },
        { ParamCoords,   ParameterType.Text    },
        { ParamMessage,  ParameterType.Text    }
    };
            foreach (var nm in ParamNamesFull) _paramSpecMap[nm] = ParameterType.Number;
            foreach (var nm in ParamNamesStrength) _paramSpecMap[nm] = ParameterType.Number;

            _uiapp = uiapp;
        }

        /// <summary>
        /// Unbinds every project parameter whose name is in ParamNames, within one transaction.
        /// Does nothing without an active document; any exception is shown with its full text, and
        /// the transaction is then disposed without being committed.
        /// </summary>
        private void RemoveParamsBtn_Click(object sender, RoutedEventArgs e)
        {
            var uidoc = _uiapp.ActiveUIDocument;
            var doc = uidoc?.Document;
            if (doc == null) return;

            // заново заполним _paramSpecMap по исходным массивам
            _paramSpecMap = new Dictionary<string, ParameterType>
    {
        { ParamElemNo,  ParameterType.Number },
        { ParamCoords,  ParameterType.Text    },
        { ParamMessage, ParameterType.Text    }
    };
            foreach (var nm in ParamNamesFull) _paramSpecMap[nm] = ParameterType.Number;
            foreach (var nm in ParamNamesStrength) _paramSpecMap[nm] = ParameterType.Number;

            try
            {
                using (Transaction t = new Transaction(doc, "Удалить параметры проекта (Generic Models)"))
                {
                    t.Start();
                    // Removal matches by name only, so bindings with these names that come from
                    // other definitions are removed as well.
                    RemoveProjectParameters(doc, ParamNames);
                    t.Commit();
                }
                MessageBox.Show("Параметры удалены.", "Готово");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Ошибка удаления параметров");
            }
        }



        /// <summary>
        /// Copies results onto DirectShapes already in the document, touching only the Entourage
        /// DirectShapes on the active view. Unlike the build button, this one requires a readable
        /// results file. An element counts as skipped when it is hidden, when no number can be
        /// found for it, or when the results have no row for its number. Otherwise it counts as
        /// updated, even if none of its parameters was actually writable.
        /// </summary>
        private void WriteResultsBtn_Click(object sender, RoutedEventArgs e)
        {
            var uidoc = _uiapp.ActiveUIDocument;
            var doc = uidoc?.Document;
            // The active view is required because only shapes collected from it are updated.
            var view = uidoc?.ActiveView;
            if (doc == null || view == null) { MessageBox.Show("Нет активного документа или вида.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error); return; }

            // The path is trimmed; a blank or nonexistent file stops the handler here, before any
            // transaction starts.
            var rcbPath = RcbPathBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(rcbPath) || !File.Exists(rcbPath))
            { MessageBox.Show("Укажите корректный путь к «Результаты ЖБ» (CSV/XLSX).", "Нет файла", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            try
            {
                // загрузка данных из CSV/XLSX
                Dictionary<int, RcbResultsCSV.RcPair> map = RcbResultsCSV.Load(rcbPath, out var rcbWarn);
                // Loader warnings are shown but do not stop the run.
                if (rcbWarn.Count > 0)
                    MessageBox.Show(string.Join(Environment.NewLine, rcbWarn), "Предупреждения CSV/XLSX");

                // restored counts elements whose number parameter was refilled from
                // ApplicationDataId; such an element is also counted later as updated or skipped.
                int updated = 0, skipped = 0, restored = 0;
                using (var t = new Transaction(doc, "Запись «Результаты ЖБ» (видимые на текущем виде)"))
                {
                    t.Start();

                    // гарантируем, что параметры есть
                    AddOrUpdateProjectParameters(doc, ParamNames);

                    // перебираем DirectShape НА ЭТОМ ВИДЕ
                    var dss = new FilteredElementCollector(doc, view.Id)
                               .OfCategory(BuiltInCategory.OST_Entourage)
                               .OfClass(typeof(DirectShape)).Cast<DirectShape>();

                    // Because the collector is built on the view id, it yields only elements
                    // visible in that view, and the IsHidden check below filters those again.
                    foreach (var ds in dss)
                    {
                        // (необязательно, но чтоб не мусорить) пропускаем скрытые на виде элементы
                        try { if (ds.IsHidden(view)) { skipped++; continue; } } catch { /* на старых API может не быть; игнор */ }

                        // сначала пробуем взять № Элемента из параметра,
                        // если его нет или пуст — берём из ApplicationDataId и сразу проставляем в параметр
                        int? elemNo = null;

                        // The number is read only from a parameter stored as a double; any other
                        // storage type leaves it unset here.
                        var pNo = ds.LookupParameter(ParamElemNo);
                        if (pNo != null && pNo.StorageType == StorageType.Double)
                        {
                            // параметр типа Number хранится как StorageType.Double
                            double val = pNo.AsDouble();
                            // A value within 1e-9 of zero counts as empty, so a shape whose
                            // parameter was never set falls through to ApplicationDataId. Other
                            // values are rounded half away from zero: 12.5 gives 13 and -12.5
                            // gives -13.
                            if (Math.Abs(val) > 1e-9)
                                elemNo = (int)Math.Round(val, MidpointRounding.AwayFromZero);
                        }

                        // ApplicationDataId holds the number as invariant text written by the
                        // build handler, so a shape with parameter 0 and ApplicationDataId "42"
                        // gets number 42. A non-integer id leaves the number unset, and the shape
                        // is then skipped.
                        if (!elemNo.HasValue && int.TryParse(ds.ApplicationDataId, out int fromId))
                        {
                            elemNo = fromId;
                            // попробуем восстановить параметр (если разрешено запись и есть что писать)
                            if (pNo != null && !pNo.IsReadOnly && pNo.StorageType == StorageType.Double)
                            {
                                pNo.Set((double)fromId);
                                restored++;
                            }
                        }

                        if (!elemNo.HasValue) { skipped++; continue; }

                        // ищем результат; если пусто — пропускаем (НЕ чистим)
                        if (!map.TryGetValue(elemNo.Value, out var rr)) { skipped++; continue; }

                        // Full
                        if (rr.Full != null)
                        {
                            // SetIfExists ignores null values, so a null result leaves the
                            // parameter's existing value untouched rather than clearing it.
                            SetIfExists(ds, "Lira.AS1.Полная", rr.Full.AS1);
                            SetIfExists(ds, "Lira.AS2.Полная", rr.Full.AS2);
                            SetIfExists(ds, "Lira.AS3.Полная", rr.Full.AS3);
                            SetIfExists(ds, "Lira.AS4.Полная", rr.Full.AS4);
                            SetIfExists(ds, "Lira.ASW1.Полная", rr.Full.ASW1);
                            SetIfExists(ds, "Lira.ASW2.Полная", rr.Full.ASW2);
                        }
                        // Strength
                        if (rr.Strength != null)
                        {
                            SetIfExists(ds, "Lira.AS1.Прочность", rr.Strength.AS1);
                            SetIfExists(ds, "Lira.AS2.Прочность", rr.Strength.AS2);
                            SetIfExists(ds, "Lira.AS3.Прочность", rr.Strength.AS3);
                            SetIfExists(ds, "Lira.AS4.Прочность", rr.Strength.AS4);
                            SetIfExists(ds, "Lira.ASW1.Прочность", rr.Strength.ASW1);
                            SetIfExists(ds, "Lira.ASW2.Прочность", rr.Strength.ASW2);
                        }
                        // Message — берём первый непустой из Full.Message, иначе Strength.Message
                        string? msg = rr.Full?.Message;
                        if (string.IsNullOrWhiteSpace(msg)) msg = rr.Strength?.Message;

                        // The message is written only when it is non-blank, so an empty message
                        // never erases existing text.
                        var pMsg = ds.LookupParameter(ParamMessage);
                        if (pMsg != null && !pMsg.IsReadOnly && pMsg.StorageType == StorageType.String && !string.IsNullOrWhiteSpace(msg))
                            pMsg.Set(msg);

                        updated++;
                    }

                    // The binding changes and all parameter writes commit together; an exception
                    // anywhere in the loop skips this line and is reported by the outer catch.
                    t.Commit();
                }

                MessageBox.Show($"Обновлено элементов: {updated}\nПропущено: {skipped}\nВосстановлено № Элемента из ApplicationDataId: {restored}",
                    "Готово", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Ошибка записи результатов", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Shared writer for the twelve numeric result parameters. It does nothing for a null
        /// value, a missing parameter, a read-only parameter or one not stored as a double, so a
        /// wrong name or type is passed over without an exception.
        /// </summary>
        private static void SetIfExists(Element e, string paramName, double? val)
        {
            if (val is null) return;
            var p = e.LookupParameter(paramName);
            if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Double)
                p.Set(val.Value);
        }



        /// <summary>
        /// Creates one DirectShape per polygon from the Elements and Coords files, all inside one
        /// transaction that is rolled back completely if any element throws. The results file is
        /// optional here: when its path is blank or the file is missing, shapes get only the
        /// number, coordinates and identifiers. A non-planar polygon is skipped with a dialog and
        /// does not abort the run. At the end, an optional group of all created shapes is
        /// attempted.
        /// </summary>
        private void BuildBtn_Click(object sender, RoutedEventArgs e)
        {
            var uidoc = _uiapp.ActiveUIDocument;
            Document? doc = uidoc?.Document;
            if (doc == null)
                return;

            string elementsPath = ElementsPathBox.Text?.Trim() ?? string.Empty;
            string coordsPath = CoordsPathBox.Text?.Trim() ?? string.Empty;
            string? rcbPath = RcbPathBox.Text?.Trim();
            // Only an explicit check counts; an unchecked or indeterminate box means no group is
            // created.
            var createGroup = CreateGroupCheckBox.IsChecked == true;

            if (string.IsNullOrEmpty(elementsPath) || string.IsNullOrEmpty(coordsPath))
            {
                MessageBox.Show("Укажите оба файла: Elements и Coords (CSV/XLSX).",
                                "Нет файлов", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                if (!File.Exists(elementsPath) || !File.Exists(coordsPath))
                {
                    MessageBox.Show("Один или оба файла Elements/Coords не найдены.",
                                    "Нет файла", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Returns pairs of element number and points in meters, plus warnings. Warnings
                // are shown but do not stop the build, while an empty result ends it before any
                // transaction starts.
                var shapes = CoordsFromCSV.BuildPolygonsMeters(
                    elementsPath,
                    coordsPath,
                    out var warns);

                if (warns.Count > 0)
                    MessageBox.Show(string.Join(Environment.NewLine, warns), "CSV/XLSX предупреждения");

                if (shapes.Count == 0)
                {
                    MessageBox.Show("Не найдено корректных полигонов.",
                                    "Нет данных", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                Dictionary<int, RcbResultsCSV.RcPair>? map = null;
                // Unlike WriteResultsBtn_Click, a blank or nonexistent path is not an error here:
                // map stays null and the results lookup below is skipped.
                if (!string.IsNullOrWhiteSpace(rcbPath) && File.Exists(rcbPath))
                {
                    map = RcbResultsCSV.Load(rcbPath, out var rcbWarn);
                    if (rcbWarn.Count > 0)
                        MessageBox.Show(string.Join(Environment.NewLine, rcbWarn),
                                        "Предупреждения «Результаты ЖБ»");
                }

                // Ids of the shapes created in this run, used for the group and for the count in
                // the final message.
                var createdIds = new List<ElementId>();
                string? groupInfo = null;

                using (Transaction tx = new Transaction(doc, "DirectShape из CSV (Антураж)"))
                {
                    tx.Start();

                    try
                    {
                        // The parameters are bound before any shape is created, so LookupParameter
                        // can find them on each new DirectShape within this same transaction.
                        AddOrUpdateProjectParameters(doc, ParamNames);

                        foreach (var (elemNo, ptsM) in shapes)
                        {
                            // Example: the vertex (1, 2, 0) m becomes about (3.2808, 6.5617, 0)
                            // ft.
                            var ptsFt = ptsM
                                .Select(p => new XYZ(p.X * FeetPerMeter,
                                                     p.Y * FeetPerMeter,
                                                     p.Z * FeetPerMeter))
                                .ToList();

                            // Planarity is checked on the foot coordinates, and the helper's error
                            // text is shown once per failing element, so many bad polygons produce
                            // many dialogs.
                            if (!GeometryHelpers.TryGetPlane(ptsFt, out Plane? plane, out string? err))
                            {
                                TaskDialog.Show(
                                    "Неплоский контур",
                                    $"Элемент {elemNo}: пропущен — {err}");
                                continue;
                            }

                            // The helper builds the solid from the foot points in Entourage inside
                            // this transaction, so a later exception rolls it back together with
                            // the other shapes.
                            var ds = GeometryHelpers.CreateDirectShapeExtrudedFromPolygon(
                                doc,
                                ptsFt,
                                BuiltInCategory.OST_Entourage,
                                0.00656168);

                            // Параметры
                            var pNum = ds.LookupParameter(ParamElemNo);
                            // Same Number-as-double rule the write handler relies on; the int is
                            // widened, so 42 is stored as 42.0.
                            if (pNum != null && !pNum.IsReadOnly && pNum.StorageType == StorageType.Double)
                                pNum.Set((double)elemNo);

                            // ApplicationDataId gives WriteResultsBtn_Click a second source for
                            // the number; invariant culture keeps the text a plain integer that
                            // int.TryParse reads back.
                            ds.ApplicationId = "RevitDirectShape";
                            ds.ApplicationDataId = elemNo.ToString(CultureInfo.InvariantCulture);

                            // Stores the original meter values, not the converted feet, with
                            // invariant formatting so decimals use a dot; the vertex (1.5, 2, 0)
                            // gives the line "1.5;2;0". Lines are joined with "\n" only.
                            var coordsJoined = string.Join("\n",
                                ptsM.Select(p => string.Format(
                                    CultureInfo.InvariantCulture,
                                    "{0};{1};{2}", p.X, p.Y, p.Z)));

                            // Пишем координаты в Lira.Координаты
                            var pCoords = ds.LookupParameter(ParamCoords);
                            if (pCoords != null && !pCoords.IsReadOnly && pCoords.StorageType == StorageType.String)
                                pCoords.Set(coordsJoined);

                            // подстановка «Результаты ЖБ»
                            if (map != null && map.TryGetValue(elemNo, out var rr))
                            {
                                // Full
                                if (rr.Full != null)
                                {
                                    SetIfExists(ds, "Lira.AS1.Полная", rr.Full.AS1);
                                    SetIfExists(ds, "Lira.AS2.Полная", rr.Full.AS2);
                                    SetIfExists(ds, "Lira.AS3.Полная", rr.Full.AS3);
                                    SetIfExists(ds, "Lira.AS4.Полная", rr.Full.AS4);
                                    SetIfExists(ds, "Lira.ASW1.Полная", rr.Full.ASW1);
                                    SetIfExists(ds, "Lira.ASW2.Полная", rr.Full.ASW2);
                                }
                                // Strength
                                if (rr.Strength != null)
                                {
                                    SetIfExists(ds, "Lira.AS1.Прочность", rr.Strength.AS1);
                                    SetIfExists(ds, "Lira.AS2.Прочность", rr.Strength.AS2);
                                    SetIfExists(ds, "Lira.AS3.Прочность", rr.Strength.AS3);
                                    SetIfExists(ds, "Lira.AS4.Прочность", rr.Strength.AS4);
                                    SetIfExists(ds, "Lira.ASW1.Прочность", rr.Strength.ASW1);
                                    SetIfExists(ds, "Lira.ASW2.Прочность", rr.Strength.ASW2);
                                }
                                
                                // The same Full-then-Strength choice as in the write handler; the
                                // text is written only when it is non-blank.
                                string? msg = rr.Full?.Message;
                                if (string.IsNullOrWhiteSpace(msg)) msg = rr.Strength?.Message;

                                var pMsg = ds.LookupParameter(ParamMessage);
                                if (pMsg != null && !pMsg.IsReadOnly && pMsg.StorageType == StorageType.String && !string.IsNullOrWhiteSpace(msg))
                                    pMsg.Set(msg);
                            }
                            // Every shape that reaches this point is recorded, whether or not a
                            // result was found for it.
                            createdIds.Add(ds.Id);
                        }

                        // A group failure is caught on its own so the shapes still commit; its
                        // reason is appended to the final message.
                        if (createGroup && createdIds.Count > 0)
                        {
                            try
                            {
                                Group grp = doc.Create.NewGroup(createdIds);
                                // The group type name carries the local time to the second; a
                                // rename failure is ignored, and the type then keeps the name
                                // Revit gave it.
                                try { grp.GroupType.Name = $"RevitDirectShape {DateTime.Now:yyyyMMdd HHmmss}"; } catch { }
                                groupInfo = $"\nСоздана группа: {createdIds.Count} элемент(ов).";
                            }
                            catch (Exception gex)
                            {
                                groupInfo = "\nГруппа не создана: " + gex.Message; 
                            }
                        }

                        tx.Commit();
                    }
                    catch (Exception ex2)
                    {
                        // Rolling back discards every shape and binding change of this run, and
                        // returning here keeps the success message from appearing.
                        tx.RollBack();
                        MessageBox.Show(ex2.ToString(), "Ошибка",
                                        MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }

                MessageBox.Show(
                    $"Готово: создано DirectShape: {createdIds.Count}, параметры записаны.{groupInfo}",
                    "Готово", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Ошибка обработки файлов",
                                MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Each browse button fills its text box only when the dialog returns true, so cancelling
        /// keeps the current path. The filter lists CSV and XLSX together first.
        /// </summary>
        private void BrowseElementsBtn_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Выберите Elements.csv",
                Filter = "CSV/Excel (*.csv;*.xlsx)|*.csv;*.xlsx|CSV (*.csv)|*.csv|Excel (*.xlsx)|*.xlsx|All files (*.*)|*.*",
                CheckFileExists = true
            };
            if (dlg.ShowDialog() == true)
                ElementsPathBox.Text = dlg.FileName;
        }

        private void BrowseCoordsBtn_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Выберите Coords.csv",
                Filter = "CSV/Excel (*.csv;*.xlsx)|*.csv;*.xlsx|CSV (*.csv)|*.csv|Excel (*.xlsx)|*.xlsx|All files (*.*)|*.*",
                CheckFileExists = true
            };
            if (dlg.ShowDialog() == true)
                CoordsPathBox.Text = dlg.FileName;
        }

        /// <summary>
        /// Fills the results path that both the build and the write handlers read.
        /// </summary>
        private void BrowseRcbBtn_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Выберите «Результаты ЖБ.csv»",
                Filter = "CSV/Excel (*.csv;*.xlsx)|*.csv;*.xlsx|CSV (*.csv)|*.csv|Excel (*.xlsx)|*.xlsx|All files (*.*)|*.*",
                CheckFileExists = true
            };
            if (dlg.ShowDialog() == true)
                RcbPathBox.Text = dlg.FileName;

        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Makes sure each name is bound to the project as an instance parameter of Entourage. A
        /// binding that already covers Entourage as an instance binding is kept, and any other
        /// existing binding is replaced by an Entourage-only instance binding. Names with no
        /// binding are taken from, or created in, a shared-parameter file next to the add-in
        /// assembly. Both callers run it inside an open transaction, which Revit requires for
        /// binding changes.
        /// </summary>
        private void AddOrUpdateProjectParameters(Document doc, IEnumerable<string> names)
        {
            Autodesk.Revit.ApplicationServices.Application app = _uiapp.Application;

            // Категория — Антураж (OST_Entourage)
            Category cat = Category.GetCategory(doc, BuiltInCategory.OST_Entourage);
            // One binding object covering only Entourage is reused for every name.
            CategorySet cats = app.Create.NewCategorySet();
            cats.Insert(cat);
            InstanceBinding binding = app.Create.NewInstanceBinding(cats);

            // Карта привязок текущего проекта
            BindingMap map = doc.ParameterBindings;

            // ---- Готовим (или открываем) наш общий файл параметров ----
            string exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
            // The file is created empty when absent; definitions added to it remain for later
            // runs, so a name found there is reused rather than defined again.
            string spPath = Path.Combine(exeDir, "RevitDirectShape_SharedParams.txt");
            if (!File.Exists(spPath))
                File.WriteAllText(spPath, string.Empty);

            // The application-wide shared-parameter path is switched to this file and set back in
            // the finally below, so the user's own setting is restored once the loop ends.
            string? oldSP = app.SharedParametersFilename;
            app.SharedParametersFilename = spPath;
            DefinitionFile spFile = app.OpenSharedParameterFile();
            if (spFile == null)
                throw new InvalidOperationException("Не удалось открыть файл общих параметров.");

            // Вспомогательные локальные функции
            Definition? FindDefinitionInProjectByName(string name)
            {
                // Scans the project's bindings and returns the first definition whose name matches
                // exactly, in iterator order.
                var it = map.ForwardIterator();
                while (it.MoveNext())
                {
                    var def = it.Key as Definition;
                    if (def != null && def.Name == name) return def;
                }
                return null;
            }

            Definition? FindDefinitionInSpFileByName(string name)
            {
                // Searches every group of the file, not only RDSD_Params, so a name already
                // defined in any group is reused instead of created again.
                foreach (DefinitionGroup g in spFile.Groups)
                {
                    var d = g.Definitions.get_Item(name);
                    if (d != null) return d;
                }
                return null;
            }

            // Группа в нашем файле (создадим при необходимости)
            DefinitionGroup grp = spFile.Groups.get_Item("RDSD_Params") ?? spFile.Groups.Create("RDSD_Params");


            try
            {
                foreach (var nm in names)
                {
                    // 1) Если параметр уже привязан к проекту — обновим привязку (категории/инстанс)
                    Definition? existingInProject = FindDefinitionInProjectByName(nm);

                    // тип берём из карты, по умолчанию — Number
                    ParameterType type = _paramSpecMap.TryGetValue(nm, out var t) ? t : ParameterType.Number;

                    // The type taken from _paramSpecMap matters only on this branch, and only when
                    // a new definition has to be created.
                    if (existingInProject == null)
                    {
                        // 2) Найти определение в нашем SP-файле или создать новое (ExternalDefinition)
                        Definition? defInOurFile = FindDefinitionInSpFileByName(nm);
                        // New definitions go into the RDSD_Params group, which is created above
                        // when the file lacks it.
                        if (defInOurFile == null)
                        {
                            var opts = new ExternalDefinitionCreationOptions(nm, type) { Visible = true };
                            defInOurFile = grp.Definitions.Create(opts);
                        }

                        // Если элемент с таким именем уже есть в проекте под другим определением — будет ошибка при Insert
                        if (!map.Insert(defInOurFile!, binding, ProjectParameterGroup))
                        {
                            // уже есть — перепривязать
                            map.ReInsert(defInOurFile!, binding, ProjectParameterGroup);
                        }
                    }
                    else
                    {
                        var binding0 = map.get_Item(existingInProject) as ElementBinding;
                        bool needsReinsert = true;

                        // если к категории уже привязано и это InstanceBinding — можно пропустить
                        if (binding0 != null)
                        {
                            // Example: an InstanceBinding whose categories include Entourage is
                            // left as is, while a TypeBinding, or an instance binding for other
                            // categories only, is reinserted with the Entourage-only binding,
                            // which drops its previous categories.
                            var catsSet = binding0.Categories;
                            if (catsSet != null)
                            {
                                bool alreadyHasCat = catsSet.Contains(cat);
                                if (alreadyHasCat && binding0 is InstanceBinding) needsReinsert = false;
                            }
                        }

                        if (needsReinsert)
                        {
                            // если уже есть в проекте — перепривязываем к нашей категории
                            map.ReInsert(existingInProject, binding, ProjectParameterGroup);
                        }
                    }
                }
            }
            finally
            {
                // Вернём связанные глобальные настройки приложения
                app.SharedParametersFilename = oldSP;
            }
        }

        /// <summary>
        /// Removal counts are summed over all names; for example, three bindings for one name and
        /// two for another give 2 + 1 = 3. A name with zero or one binding adds nothing.
        /// </summary>
        private int CleanupDuplicateProjectParameters(Document doc, IEnumerable<string> names)
        {
            // Удаляет ВСЕ записи BindingMap с таким именем, кроме первой.
            // Возвращает количество удалённых привязок.
            var map = doc.ParameterBindings;
            int removed = 0;

            foreach (var nm in names)
            {
                // собираем ВСЕ определения с таким именем из текущей BindingMap
                var defs = new List<Definition>();
                // All matching definitions are gathered in a full pass before any removal, so the
                // map is not changed while it is being iterated.
                var it = map.ForwardIterator();
                while (it.MoveNext())
                {
                    var def = it.Key as Definition;
                    if (def != null && def.Name == nm)
                        defs.Add(def);
                }

                // если дубликатов нет — дальше
                if (defs.Count <= 1) continue;

                // оставляем первую привязку, остальные удаляем
                for (int i = 1; i < defs.Count; i++)
                {
                    // Only removals that report success are counted.
                    if (map.Remove(defs[i])) removed++;
                }
            }
            return removed;
        }
        /// <summary>
        /// Removes every binding whose definition name equals one of the given names under ordinal
        /// comparison, so case and every character must match. Names with no binding are ignored.
        /// </summary>
        private void RemoveProjectParameters(Document doc, string[] names)
        {
            BindingMap map = doc.ParameterBindings;

            // 1) Сначала безопасно ПЕРЕБЕРЁМ и ДОБАВИМ в список на удаление
            DefinitionBindingMapIterator it = map.ForwardIterator();
            List<Definition> toRemove = new List<Definition>();

            while (it.MoveNext())
            {
                Definition def = it.Key;
                if (Array.Exists(names, n => string.Equals(n, def.Name, StringComparison.Ordinal)))
                    toRemove.Add(def);
            }

            // 2) Удаляем вне итерации
            foreach (Definition def in toRemove)
                map.Remove(def);
        }
    }
}
