/*
 * Checks that IntersectionApp fails startup when its plugin id is only registered but not granted,
 * leaving the ribbon with no tabs. Once the id is granted, startup must add exactly one push
 * button for CheckDsOwnershipCommand under the QuaviBex panels. The ribbon is reset before and
 * after because its state outlives any single UIControlledApplication.
 */
using System.Linq;
using Autodesk.Revit.UI;
using Intersection;
using QuaviBex.Tests.TestSupport;
using Xunit;

namespace QuaviBex.Tests.Intersection
{
    public class IntersectionAppTests
    {
        [Fact]
        public void OnStartup_GrantedPlugin_AddsCommandButtonToQuaviBexTab_RefusedOtherwise()
        {
            UIControlledApplication.ResetRibbon();
            var app = new UIControlledApplication();

            Assert.Equal(Result.Failed, new IntersectionApp().OnStartup(app, new TestPluginContext("intersection")));
            Assert.Empty(UIControlledApplication.GetRibbonTabNames());

            Assert.Equal("intersection", new IntersectionApp().PluginId);
            Assert.Equal(Result.Succeeded, new IntersectionApp().OnStartup(app, new TestPluginContext("intersection", "intersection")));
            var button = app.GetRibbonPanels("QuaviBex").SelectMany(p => p.GetItems()).OfType<PushButton>().Single();
            Assert.Equal(typeof(CheckDsOwnershipCommand).FullName, button.ClassName);
            UIControlledApplication.ResetRibbon();
        }
    }
}
