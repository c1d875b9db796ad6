// Замена Revit API (хост недоступен): Application и ControlledApplication — сведения о Revit 2025
using System;

namespace Autodesk.Revit.ApplicationServices
{

    public partial class Application : IDisposable
    {
        public Application() { }

        public string VersionNumber => "2025";
        public string SharedParametersFilename { get; set; } = string.Empty;
        public Autodesk.Revit.Creation.Application Create { get; } = new Autodesk.Revit.Creation.Application();

        /// <summary>Файл общих параметров SharedParametersFilename; null, если файл не задан или его нет.</summary>
        public Autodesk.Revit.DB.DefinitionFile OpenSharedParameterFile() => Autodesk.Revit.DB.DefinitionFile.Open(SharedParametersFilename);
        public double ShortCurveTolerance => 0.00256026;
        public void Dispose() { }
    }

    public partial class ControlledApplication
    {
        public ControlledApplication() { }

        public string VersionNumber => "2025";
    }
}
