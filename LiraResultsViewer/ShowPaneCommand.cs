/*
 * Revit command that checks plugin access, refreshes the pane's text note types for the active
 * document, and toggles the results dockable pane between shown and hidden.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using QuaviBex.Abstractions;

namespace LiraResultsViewer
{
    [Transaction(TransactionMode.Manual)]
    public class ShowPaneCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // When the access check fails, its message is both returned to Revit and shown in a
            // dialog, and the command reports Cancelled.
            if (!QuaviBexRuntime.TryRequirePluginAccess(
                    typeof(ShowPaneCommand).Assembly,
                    "results",
                    out _,
                    out string accessMessage))
            {
                message = accessMessage;
                TaskDialog.Show("Просмотр результатов", accessMessage);
                return Result.Cancelled;
            }

            try
            {
                // PaneControl may be null, and a missing active document passes null on.
                App.PaneControl?.RefreshTextNoteTypes(data.Application.ActiveUIDocument?.Document);
                DockablePane pane = data.Application.GetDockablePane(App.PaneId);
                if (pane.IsShown())
                    pane.Hide();
                else
                    pane.Show();

                return Result.Succeeded;
            }
            catch (ArgumentException)
            {
                // System is not imported, so the catch above takes Revit's ArgumentException; the
                // dialog treats it as the pane not being registered under App.PaneId.
                TaskDialog.Show(
                    "Просмотр результатов",
                    "Докируемая панель ещё не зарегистрирована.\n\n"
                    + "Убедитесь, что QuaviBex loader успешно загрузил плагин Results.");
                return Result.Failed;
            }
            catch (System.Exception ex)
            {
                // Any other failure fills message and returns Failed, leaving Revit to report the
                // error.
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
