/*
 * Stands in for Revit's startup in a console run. It reads the .addin XML and, for each
 * Application entry, loads the named assembly, creates the class and calls OnStartup. It then
 * prints the ribbon tabs, panels and buttons the add-ins registered. Finally it calls OnShutdown
 * only on applications whose startup succeeded. The exit code is 1 if any startup did not return
 * Succeeded, otherwise 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;

namespace RevitHost
{
    /// <summary>
    /// Часть Revit при старте: читает манифест .addin, загружает названную сборку, создаёт приложение
    /// и вызывает OnStartup / OnShutdown.
    /// </summary>
    public static class AddinHost
    {
        public static int Run(string manifestPath, TextWriter output)
        {
            var manifestDir = Path.GetDirectoryName(Path.GetFullPath(manifestPath));
            // Only AddIn elements with Type "Application" run; other entries, such as commands,
            // are skipped.
            var addIns = XDocument.Load(manifestPath).Root.Elements("AddIn")
                .Where(a => (string)a.Attribute("Type") == "Application")
                .ToList();
            // The same UIControlledApplication is passed to every add-in's OnStartup and
            // OnShutdown.
            var app = new UIControlledApplication(new ControlledApplication());
            var started = new List<IExternalApplication>();
            var exitCode = 0;

            foreach (var addIn in addIns)
            {
                // The path is relative to the manifest's folder. Backslashes are converted so
                // Windows-style paths also resolve on other platforms.
                var assemblyPath = Path.Combine(manifestDir, ((string)addIn.Element("Assembly")).Replace('\\', Path.DirectorySeparatorChar));
                var className = (string)addIn.Element("FullClassName");
                output.WriteLine("Revit " + app.ControlledApplication.VersionNumber + ": " + (string)addIn.Element("Name") + " -> " + className);

                var assembly = Assembly.LoadFrom(assemblyPath);
                // GetType with throwOnError true raises if the class is missing. Load, cast and
                // startup exceptions are not caught here, so one bad entry ends the run.
                var application = (IExternalApplication)Activator.CreateInstance(assembly.GetType(className, true));
                var result = application.OnStartup(app);
                output.WriteLine("OnStartup: " + result);
                if (result == Result.Succeeded)
                    started.Add(application);
                else
                    exitCode = 1;
            }

            foreach (var tab in UIControlledApplication.GetRibbonTabNames())
            {
                output.WriteLine("Вкладка " + tab);
                foreach (var panel in app.GetRibbonPanels(tab))
                {
                    output.WriteLine("  Панель " + panel.Name);
                    foreach (var item in panel.GetItems())
                        output.WriteLine("    " + item.Name + (item is PushButton button ? " -> " + button.ClassName : string.Empty));
                }
            }

            foreach (var application in started)
                output.WriteLine("OnShutdown: " + application.OnShutdown(app));

            return exitCode;
        }
    }
}
