using Autodesk.Revit.UI;
using QuaviBex.Abstractions;
using System;
using System.Linq;
using System.Reflection;

namespace RevitDirectShape
{
    public sealed class RevitDirectShapeApp
    {
        public const string PluginIdValue = "revit-direct-shape";
        private const string RibbonTabName = "QuaviBex";
        private const string RibbonPanelName = "Армирование и анализ";

        public string PluginId => PluginIdValue;
        public string DisplayName => "DirectShape из точек";

        public Result OnStartup(UIControlledApplication application, IPluginRuntimeContext context)
        {
            if (context == null || context.Host == null || !context.Host.HasPluginAccess(PluginId))
                return Result.Failed;

            try { application.CreateRibbonTab(RibbonTabName); }
            catch (Autodesk.Revit.Exceptions.ArgumentException) { }

            RibbonPanel panel = application.GetRibbonPanels(RibbonTabName)
                .FirstOrDefault(p => string.Equals(p.Name, RibbonPanelName, StringComparison.Ordinal))
                ?? application.CreateRibbonPanel(RibbonTabName, RibbonPanelName);
            panel.AddItem(new PushButtonData(
                "RevitDirectShape",
                "DirectShape\nиз точек",
                Assembly.GetExecutingAssembly().Location,
                typeof(ShowMainWindowCommand).FullName)
            {
                ToolTip = "Строит DirectShape (Антураж) по файлам элементов и узлов ЛИРА и записывает «Результаты ЖБ»."
            });
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application, IPluginRuntimeContext context)
        {
            return Result.Succeeded;
        }
    }
}
