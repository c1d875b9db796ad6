/*
 * Startup module for the results viewer, which runs only after the host grants access. It
 * registers a dockable pane under a fixed id and keeps the pane's control in a static property. It
 * then adds a ribbon button that runs ShowPaneCommand. The tab and panel are shared with other
 * modules and are created only if they are missing. OnShutdown does nothing.
 */
using System;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.UI;
using QuaviBex.Abstractions;

namespace LiraResultsViewer
{
    /// <summary>
    /// Модуль QuaviBex «results»: регистрирует докируемую панель просмотра результатов и кнопку её показа.
    /// </summary>
    public sealed class App
    {
        private const string RibbonTabName = "QuaviBex";
        private const string RibbonPanelName = "Армирование и анализ";

        /// <summary>Постоянный идентификатор докируемой панели.</summary>
        public static readonly DockablePaneId PaneId = new DockablePaneId(new Guid("8CB7BCC9-E183-4794-9AFC-93132E45B72E"));

        /// <summary>Содержимое зарегистрированной панели.</summary>
        internal static ResultsViewControl PaneControl { get; private set; }

        public string PluginId => "results";
        public string DisplayName => "Просмотр результатов";

        public Result OnStartup(UIControlledApplication application, IPluginRuntimeContext context)
        {
            if (context == null || context.Host == null || !context.Host.HasPluginAccess(PluginId))
                return Result.Failed;

            // PaneControl is taken from the same pane object that is registered, so static access
            // reaches the control that is shown in the dock.
            var pane = new ResultsViewPane();
            application.RegisterDockablePane(PaneId, "Просмотр результатов", pane);
            PaneControl = pane.Control;

            // CreateRibbonTab throws when the tab already exists, and the empty catch lets the
            // module reuse that tab.
            try { application.CreateRibbonTab(RibbonTabName); }
            catch (Autodesk.Revit.Exceptions.ArgumentException) { }

            // Finds the panel by exact name or creates it, so this button joins any buttons other
            // modules placed there.
            RibbonPanel panel = application.GetRibbonPanels(RibbonTabName)
                .FirstOrDefault(p => string.Equals(p.Name, RibbonPanelName, StringComparison.Ordinal))
                ?? application.CreateRibbonPanel(RibbonTabName, RibbonPanelName);
            panel.AddItem(new PushButtonData(
                "LiraResultsViewer",
                "Просмотр\nрезультатов",
                Assembly.GetExecutingAssembly().Location,
                typeof(ShowPaneCommand).FullName)
            {
                ToolTip = "Показывает или скрывает панель раскраски DirectShape по шкале армирования."
            });
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application, IPluginRuntimeContext context)
        {
            return Result.Succeeded;
        }
    }
}
