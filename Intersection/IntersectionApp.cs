/*
 * Startup module that adds one push button to a shared ribbon tab and panel, but only after the
 * host grants access for its plugin id. The button runs CheckDsOwnershipCommand from this
 * assembly. OnStartup and OnShutdown take a runtime context as well as the Revit application.
 * OnShutdown does nothing.
 */
using System.Linq;
using System.Reflection;
using Autodesk.Revit.UI;
using QuaviBex.Abstractions;
using QuaviBex.RevitCommon;

namespace Intersection
{
    public sealed class IntersectionApp
    {
        public const string PluginIdValue = "intersection";
        private const string RibbonTabName = "QuaviBex";
        private const string RibbonPanelName = "Армирование и анализ";

        public string PluginId => PluginIdValue;
        public string DisplayName => "DS -> Host";

        public Result OnStartup(UIControlledApplication application, IPluginRuntimeContext context)
        {
            // A missing context, a missing host or denied access returns Failed before anything is
            // added to the ribbon.
            if (context == null || context.Host == null || !context.Host.HasPluginAccess(PluginId))
            {
                return Result.Failed;
            }

            try
            {
                // CreateRibbonTab throws Revit's ArgumentException when the tab already exists.
                // The empty catch lets this module reuse a tab that another module created.
                application.CreateRibbonTab(RibbonTabName);
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
            }

            // Reuses a panel whose name matches exactly (ordinal comparison), or creates one, so
            // buttons from different modules share one panel.
            RibbonPanel panel = application.GetRibbonPanels(RibbonTabName)
                .FirstOrDefault(p => string.Equals(p.Name, RibbonPanelName, System.StringComparison.Ordinal))
                ?? application.CreateRibbonPanel(RibbonTabName, RibbonPanelName);

            // The button refers to this assembly's file path and the command's full type name.
            // Revit loads the command class from these when the button is pressed.
            PushButtonData buttonData = new PushButtonData(
                "CheckDsOwnership",
                "Назначить\nхосты DS",
                Assembly.GetExecutingAssembly().Location,
                typeof(CheckDsOwnershipCommand).FullName)
            {
                ToolTip = "Находит для каждого DirectShape на активном виде конструкцию-хост и записывает пары в CSV.",
                LongDescription = "QuaviBex Intersection v" + PluginVersionInfo.GetDisplayVersion(typeof(IntersectionApp).Assembly)
            };

            panel.AddItem(buttonData);
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application, IPluginRuntimeContext context)
        {
            return Result.Succeeded;
        }
    }
}
