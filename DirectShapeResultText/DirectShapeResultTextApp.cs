using System.Linq;
using System.Reflection;
using Autodesk.Revit.UI;
using QuaviBex.Abstractions;
using QuaviBex.RevitCommon;

namespace DirectShapeResultText
{
    public sealed class DirectShapeResultTextApp
    {
        public const string PluginIdValue = "direct-shape-result-text";
        private const string RibbonTabName = "QuaviBex";
        private const string RibbonPanelName = "Армирование и анализ";

        public string PluginId => PluginIdValue;
        public string DisplayName => "Мозаика результатов";

        public Result OnStartup(UIControlledApplication application, IPluginRuntimeContext context)
        {
            if (context == null || context.Host == null || !context.Host.HasPluginAccess(PluginId))
            {
                return Result.Failed;
            }

            try
            {
                application.CreateRibbonTab(RibbonTabName);
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
            }

            RibbonPanel panel = application.GetRibbonPanels(RibbonTabName)
                .FirstOrDefault(p => string.Equals(p.Name, RibbonPanelName, System.StringComparison.Ordinal))
                ?? application.CreateRibbonPanel(RibbonTabName, RibbonPanelName);

            PushButtonData buttonData = new PushButtonData(
                "CreateReinforcementTextNotes",
                "Мозаика\nрезультатов",
                Assembly.GetExecutingAssembly().Location,
                typeof(CreateReinforcementTextNotesCommand).FullName)
            {
                ToolTip = "Подписывает видимые DirectShape значениями усилий и напряжений ЛИРА-САПР на плане или разрезе.",
                LongDescription = "QuaviBex DirectShapeResultText v" + PluginVersionInfo.GetDisplayVersion(typeof(DirectShapeResultTextApp).Assembly)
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
