using System.Linq;
using System.Reflection;
using Autodesk.Revit.UI;
using QuaviBex.Abstractions;
using QuaviBex.RevitCommon;

namespace QuaviBex.Dimensions
{
    // Точка входа плагина для загрузчика QuaviBex: вкладка "QuaviBex", кнопка "Оформление видов".
    public sealed class ViewDesignApp
    {
        public const string PluginIdValue = "view-design";
        private const string RibbonTabName = "QuaviBex";
        private const string RibbonPanelName = "Виды и листы";

        public string PluginId => PluginIdValue;
        public string DisplayName => "View Design";

        public Result OnStartup(UIControlledApplication application, IPluginRuntimeContext context)
        {
            // Without a host context or plugin access, fail before touching the ribbon so no
            // button appears.
            if (context == null || context.Host == null || !context.Host.HasPluginAccess(PluginId))
            {
                return Result.Failed;
            }

            // Revit throws ArgumentException when the tab already exists, such as when another
            // QuaviBex plugin created it first. Swallowing it lets plugins share the tab.
            try
            {
                application.CreateRibbonTab(RibbonTabName);
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
            }

            // Reuse a panel with the exact same name, since creating a duplicate panel in the tab
            // would throw.
            RibbonPanel panel = application.GetRibbonPanels(RibbonTabName)
                .FirstOrDefault(p => string.Equals(p.Name, RibbonPanelName, System.StringComparison.Ordinal))
                ?? application.CreateRibbonPanel(RibbonTabName, RibbonPanelName);

            // Revit loads the command from this assembly path by its full type name. Using typeof
            // keeps the button in step if the command is renamed.
            panel.AddItem(new PushButtonData(
                "ViewDesign",
                "Оформление\nвидов",
                Assembly.GetExecutingAssembly().Location,
                typeof(SectionViewsCommand).FullName)
            {
                ToolTip = "Ставит на выбранных разрезах размеры конструкций, марки арматуры, линии обрыва и высотные отметки.",
                LongDescription = "QuaviBex ViewDesign v" + PluginVersionInfo.GetDisplayVersion(typeof(ViewDesignApp).Assembly)
            });

            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application, IPluginRuntimeContext context)
        {
            return Result.Succeeded;
        }
    }
}
