// Замена Revit API (хост недоступен): Application и ControlledApplication — сведения о Revit 2025
using System;

namespace Autodesk.Revit.ApplicationServices
{
    public enum LanguageType { Unknown = -1, English_USA = 0, German = 1, Spanish = 2, French = 3, Italian = 4, Dutch = 5, Chinese_Simplified = 6, Chinese_Traditional = 7, Japanese = 8, Korean = 9, Russian = 10, Czech = 11, Polish = 12, Hungarian = 13, Brazilian_Portuguese = 14, English_GB = 15 }

    public partial class Application : IDisposable
    {
        public Application() { }

        public string VersionNumber => "2025";
        public string VersionName => "Autodesk Revit 2025";
        public string VersionBuild => "25.0.0.0";
        public string SubVersionNumber => "2025.0";
        public LanguageType Language { get; set; } = LanguageType.Russian;
        public string Username { get; set; } = Environment.UserName;
        public string SharedParametersFilename { get; set; } = string.Empty;
        public Autodesk.Revit.Creation.Application Create { get; } = new Autodesk.Revit.Creation.Application();

        /// <summary>Файл общих параметров SharedParametersFilename; null, если файл не задан или его нет.</summary>
        public Autodesk.Revit.DB.DefinitionFile OpenSharedParameterFile() => Autodesk.Revit.DB.DefinitionFile.Open(SharedParametersFilename);
        public double ShortCurveTolerance => 0.00256026;
        public double VertexTolerance => 0.0005233832795;
        public bool IsValidObject => true;
        public void Dispose() { }
    }

    public partial class ControlledApplication
    {
        public ControlledApplication() { }

        public string VersionNumber => "2025";
        public string VersionName => "Autodesk Revit 2025";
        public string VersionBuild => "25.0.0.0";
        public string SubVersionNumber => "2025.0";
        public LanguageType Language { get; set; } = LanguageType.Russian;
        public bool IsLateAddinLoading => false;
    }
}
