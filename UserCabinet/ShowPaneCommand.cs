using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QuaviBex.Abstractions;

namespace UserCabinet
{
    // Кнопка "Личный кабинет": открывает окно кабинета (одно на сеанс Revit).
    [Transaction(TransactionMode.Manual)]
    public class ShowPaneCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            if (!QuaviBexRuntime.TryRequirePluginAccess(
                    typeof(ShowPaneCommand).Assembly,
                    "user-cabinet",
                    out var context,
                    out string accessMessage))
            {
                message = accessMessage;
                TaskDialog.Show("Личный кабинет", accessMessage);
                return Result.Cancelled;
            }

            try
            {
                UserCabinetWindowManager.Show(context);
                return Result.Succeeded;
            }
            catch (System.Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
