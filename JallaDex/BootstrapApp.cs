/*
 * A Revit external application that works out the install layout from its own location and hands
 * control to a launcher. The root is the parent of the folder that holds this assembly. The loader
 * path is built from the root and the Revit version number, and is passed to
 * LoaderImplLauncher.Launch together with a fixed channel. Any exception during startup is shown
 * in a dialog and returns Failed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using Autodesk.Revit.UI;

namespace JallaDex
{
    /// <summary>
    /// Приложение, которое называет манифест Revit (QuaviBex.addin). JallaDex.dll лежит в &lt;корень&gt;\Bootstrap,
    /// загрузчик — в &lt;корень&gt;\Plugins\Revit &lt;год&gt;\AltaFen\AltaFen.dll.
    /// </summary>
    public class BootstrapApp : IExternalApplication
    {
        private const string DefaultChannel = "stable";

        public Result OnStartup(UIControlledApplication application)
        {
            try
            {
                var bootstrapDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                var rootDir = Directory.GetParent(bootstrapDir).FullName;
                // VersionNumber is parsed with the invariant culture, and a value that is not an
                // integer throws into the failure dialog. Example: version 2024 with root R gives
                // a loader path under R\Plugins\Revit 2024\.
                var revitYear = int.Parse(application.ControlledApplication.VersionNumber, CultureInfo.InvariantCulture);
                var env = new BootstrapEnv
                {
                    RootDir = rootDir,
                    RevitYear = revitYear,
                    Channel = DefaultChannel,
                    LoaderDllPath = Path.Combine(rootDir, "Plugins", "Revit " + revitYear, "AltaFen", "AltaFen.dll")
                };

                LoaderImplLauncher.Launch(application, env);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                TaskDialog.Show("QuaviBex", "Не удалось запустить QuaviBex:\n" + ex.Message);
                return Result.Failed;
            }
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            LoaderImplLauncher.Shutdown(application);
            return Result.Succeeded;
        }
    }
}
