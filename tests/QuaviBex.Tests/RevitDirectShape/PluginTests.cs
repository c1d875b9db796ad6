/*
 * Checks the direct-shape plugin's two entry points. Startup places one push button on the
 * "QuaviBex" ribbon panel, bound to ShowMainWindowCommand. The command, run under a context that
 * does not grant access, returns Cancelled and names the plugin in its message.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QuaviBex.Abstractions;
using QuaviBex.Tests.TestSupport;
using RevitDirectShape;
using Xunit;

namespace QuaviBex.Tests.RevitDirectShape
{
    public class PluginTests
    {
        [Fact]
        public void Startup_AddsButtonThatRunsTheCommand()
        {
            // The ribbon is read back through a new UIControlledApplication below, so it is shared
            // state and is reset first.
            UIControlledApplication.ResetRibbon();
            var app = new RevitDirectShapeApp();
            var context = new TestPluginContext(app.PluginId, app.PluginId);

            Assert.Equal(Result.Succeeded, app.OnStartup(new UIControlledApplication(), context));

            var button = new UIControlledApplication().GetRibbonPanels("QuaviBex").SelectMany(p => p.GetItems()).OfType<PushButton>().Single();
            Assert.Equal(typeof(ShowMainWindowCommand).FullName, button.ClassName);
        }

        [Fact]
        public void Command_WithoutAccess_IsCancelled()
        {
            TestPluginContext.Register(typeof(ShowMainWindowCommand), "revit-direct-shape", "create-direct-shapes");
            try
            {
                string message = null;
                var data = new ExternalCommandData(new UIApplication(new Autodesk.Revit.ApplicationServices.Application()));
                Assert.Equal(Result.Cancelled, new ShowMainWindowCommand().Execute(data, ref message, new ElementSet()));
                Assert.Contains("revit-direct-shape", message);
            }
            finally
            {
                // The context is registered on the plugin assembly and would outlive the test
                // without this.
                QuaviBexRuntime.ClearContext(typeof(ShowMainWindowCommand).Assembly);
            }
        }
    }
}
