// Замена Revit API (хост недоступен): Result, IExternalCommand, IExternalApplication, ExternalCommandData
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public partial class ExternalCommandData
    {
        /// <summary>Данные команды (сторона хоста).</summary>
        public ExternalCommandData(UIApplication application) { Application = application; }

        public UIApplication Application { get; set; }
        public View View => Application?.ActiveUIDocument?.ActiveView;
    }
}
