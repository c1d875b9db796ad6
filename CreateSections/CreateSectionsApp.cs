/*
 * Entry class for the loader. On startup it checks the host's access for the "create-sections" id
 * and, only if access is granted, adds a button for CreateSectionsCommand to a shared ribbon tab
 * and panel. Shutdown does nothing.
 */
using System.Linq;
using System.Reflection;
using Autodesk.Revit.UI;
using QuaviBex.Abstractions;
using QuaviBex.RevitCommon;

namespace CreateSections
{
    // Точка входа плагина для загрузчика QuaviBex: вкладка "QuaviBex", кнопка "Создать разрезы".
    public sealed class CreateSectionsApp
    {
        public const string PluginIdValue = "create-sections";
        private const string RibbonTabName = "QuaviBex";
        private const string RibbonPanelName = "Виды и листы";

        public string PluginId => PluginIdValue;
        public string DisplayName => "Create Sections";

        public Result OnStartup(UIControlledApplication application, IPluginRuntimeContext context)
        {
            // A missing context or host, or denied access, fails startup, so no button is added.
            if (context == null || context.Host == null || !context.Host.HasPluginAccess(PluginId))
            {
                return Result.Failed;
            }

            try
            {
                // Revit throws ArgumentException when the tab already exists; the exception is
                // swallowed, and the existing tab is used.
                application.CreateRibbonTab(RibbonTabName);
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
            }

            // An existing panel with exactly this name (ordinal comparison) is reused; otherwise a
            // new panel is created.
            RibbonPanel panel = application.GetRibbonPanels(RibbonTabName)
                .FirstOrDefault(p => string.Equals(p.Name, RibbonPanelName, System.StringComparison.Ordinal))
                ?? application.CreateRibbonPanel(RibbonTabName, RibbonPanelName);

            // The button points to this assembly's file and to the command's full type name, which
            // Revit uses to load and run the command. The long description adds the assembly
            // version.
            panel.AddItem(new PushButtonData(
                "CreateSections",
                "Создать\nразрезы",
                Assembly.GetExecutingAssembly().Location,
                typeof(CreateSectionsCommand).FullName)
            {
                ToolTip = "Создаёт разрезы по выбранным стенам, колоннам и балкам, листы с видами и спецификации.",
                LongDescription = "QuaviBex CreateSections v" + PluginVersionInfo.GetDisplayVersion(typeof(CreateSectionsApp).Assembly)
            });

            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application, IPluginRuntimeContext context)
        {
            return Result.Succeeded;
        }
    }
}
