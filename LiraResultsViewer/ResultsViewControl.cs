using Autodesk.Revit.UI;
using System.Windows;
using System.Windows.Controls;

namespace LiraResultsViewer
{
    /// <summary>
    /// Controller/UI binding layer for a Revit dockable pane.
    ///
    /// The visible panel must contain:
    ///   SCombo, DCombo, AddBtn, DeleteBtn, SaveBtn, LoadBtn,
    ///   ScaleList, ModeCombo, SaveScaleBtn, ParamCombo, AverageBtn,
    ///   UseExtraParamCheck, ExtraParamCombo, UseValueTextCheck,
    ///   TextNoteTypeCombo, HideSelectedBtn, ShowSelectedBtn, ApplyBtn, ResetBtn.
    /// </summary>
    public partial class ResultsViewControl
    {
        /// <summary>
        /// The defaults chosen below (200, 10) must be members of these arrays, or nothing is
        /// selected.
        /// </summary>
        private static readonly int[] SpacingValues = { 100, 150, 200, 250, 300, 350, 400, 450 };
        private static readonly int[] DiameterValues = { 6, 8, 10, 12, 14, 16, 18, 20, 25, 28, 32, 36, 40 };
        /// <summary>
        /// Mode strings are compared literally in the constructor and in BuildParamName, so
        /// renaming an entry changes the parameter names built.
        /// </summary>
        private static readonly string[] Modes = { "Полная", "По прочности" };
        private static readonly string[] Parameters = { "AS1", "AS2", "AS3", "AS4", "ASW1", "ASW2" };

        private readonly ApplyColorsHandler _applyHandler;
        private readonly ResetResultsHandler _resetHandler;
        private readonly AverageSelectedDirectShapesHandler _averageHandler;

        private readonly ExternalEvent _applyEvent;
        private readonly ExternalEvent _resetEvent;
        private readonly ExternalEvent _averageEvent;

        private readonly ScaleStateService _scaleState = new ScaleStateService();

        public System.Collections.ObjectModel.ObservableCollection<ScaleRow> Scale { get; } =
            new System.Collections.ObjectModel.ObservableCollection<ScaleRow>();

        public System.Windows.Input.ICommand PickColorCommand { get; }

        public ResultsViewControl()
        {
            InitializeComponent();

            // One temporary reinforcement-value store shared by all handlers of the pane.
            var temporaryValueStore = new TemporaryReinforcementValueStore();

            _applyHandler = new ApplyColorsHandler(temporaryValueStore);
            _resetHandler = new ResetResultsHandler(temporaryValueStore);
            _averageHandler = new AverageSelectedDirectShapesHandler(temporaryValueStore);

            // Visibility handlers are part of the same pane, so they must use the same
            // temporary-value store as Apply/Reset/Average handlers.
            _hideHandler = new HideByRowHandler(temporaryValueStore);
            _showHandler = new ShowByRowHandler(temporaryValueStore);

            // Revit API calls from a modeless pane must run through ExternalEvent. Each handler is
            // created before its event.
            _applyEvent = ExternalEvent.Create(_applyHandler);
            _resetEvent = ExternalEvent.Create(_resetHandler);
            _averageEvent = ExternalEvent.Create(_averageHandler);
            _hideEvent = ExternalEvent.Create(_hideHandler);
            _showEvent = ExternalEvent.Create(_showHandler);

            // Команда выбора цвета для кнопок в строках списка.
            PickColorCommand = new RelayCommand<ScaleRow>(PickColor, null);

            // Bindings in the panel to Scale and PickColorCommand resolve against this control.
            DataContext = this;

            // ---- Инициализация базовых списков и значений ----
            SCombo.ItemsSource = SpacingValues;
            SCombo.SelectedItem = 200;

            DCombo.ItemsSource = DiameterValues;
            DCombo.SelectedItem = 10;

            // Тут добавляем новые ItemsSource для комбобоксов:
            ModeCombo.ItemsSource = Modes;
            ModeCombo.SelectedItem = "Полная"; // значение по умолчанию

            ParamCombo.ItemsSource = Parameters;
            ParamCombo.SelectedItem = "AS1"; // значение по умолчанию

            ExtraParamCombo.ItemsSource = Parameters;
            ExtraParamCombo.SelectedItem = "AS1"; // значение по умолчанию

            // ---- Загрузка последнего состояния шкалы или начальных значений ----
            if (!_scaleState.TryLoadLast(Scale))
            {
                // Reached when no saved scale state could be loaded.
                AddDefaultScale();
            }

            // Если что-то загрузилось, выделяем последнюю строку (переполнение)
            if (Scale.Count > 0)
            {
                // Selects the last row so that a row added next follows it.
                ScaleList.SelectedIndex = Scale.Count - 1;
            }
        }

        // ---- Helpers ----

        private static string BuildParamName(string mode, string parameter)
            => "Lira." + parameter + "." + (mode == "Полная" ? "Полная" : "Прочность");
    }
}
