/*
 * Supplies Revit with one ResultsViewControl, created together with the provider, as the dockable
 * pane's content; the pane starts hidden and docks on the left. Control exposes that same
 * instance.
 */
using Autodesk.Revit.UI;

namespace LiraResultsViewer
{
    public class ResultsViewPane : IDockablePaneProvider
    {
        private readonly ResultsViewControl _control = new ResultsViewControl();

        internal ResultsViewControl Control => _control;

        public void SetupDockablePane(DockablePaneProviderData data)
        {
            data.FrameworkElement = _control;
            data.VisibleByDefault = false;
            data.InitialState = new DockablePaneState
            {
                DockPosition = DockPosition.Left
            };
        }
    }
}
