/*
 * Revit command that exports LIRA bar and plate results. It first checks plugin access, then shows
 * a modal options window owned by Revit's main window, passes the chosen options to
 * LiraCsvExporter.Export and shows the returned report in a task dialog. Cancelling the options
 * window or lacking access returns Cancelled. An exception from the export returns Failed, with
 * its message copied into Revit's message argument. The command opens no transaction itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QuaviBex.Abstractions;
using QuaviBex.RevitCommon;

namespace CreateDirectShapes
{
    /// <summary>
    /// Exports selected LIRA bar and plate data to CSV or Excel files.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ExportLiraResultsCommand : IExternalCommand
    {
        /// <inheritdoc />
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The title carries the assembly version through PluginVersionInfo and is reused for
            // every dialog this command shows.
            string commandTitle = PluginVersionInfo.FormatWindowTitle(
                "Экспорт ЛИРА CSV",
                typeof(ExportLiraResultsCommand).Assembly);
            string accessMessage;
            // Access is checked before any UI appears. The first out value is discarded, and only
            // the message is used when access is refused.
            if (!QuaviBexRuntime.TryRequirePluginAccess(
                    typeof(ExportLiraResultsCommand).Assembly,
                    "create-direct-shapes",
                    out _,
                    out accessMessage))
            {
                message = accessMessage;
                TaskDialog.Show(commandTitle, accessMessage);
                return Result.Cancelled;
            }

            // A null result means the dialog was closed without confirming, so nothing is
            // exported.
            LiraCsvExportOptions options = ShowExportWindow(commandData.Application.MainWindowHandle);
            if (options == null)
            {
                return Result.Cancelled;
            }

            try
            {
                LiraCsvExportReport report = LiraCsvExporter.Export(options);
                ShowReport(commandTitle, report);
                return Result.Succeeded;
            }
            catch (LiraExportStageException ex)
            {
                // A stage exception is shown with its message unchanged. Any other exception,
                // handled below, gets the prefix "Выгрузка не выполнена: ".
                message = ex.Message;
                TaskDialog.Show(commandTitle, ex.Message);
                return Result.Failed;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                TaskDialog.Show(commandTitle, "Выгрузка не выполнена: " + ex.Message);
                return Result.Failed;
            }
        }

        private static LiraCsvExportOptions ShowExportWindow(IntPtr ownerHandle)
        {
            LiraCsvExportWindow window = new LiraCsvExportWindow();
            // Setting the Win32 owner to Revit's main window keeps the WPF dialog in front of
            // Revit and modal to it.
            WindowInteropHelper helper = new WindowInteropHelper(window);
            helper.Owner = ownerHandle;
            // ShowDialog returns a nullable bool. Only true yields the options; false or null, as
            // when the window is closed from the title bar, gives null.
            return window.ShowDialog() == true ? window.Options : null;
        }

        private static void ShowReport(string title, LiraCsvExportReport report)
        {
            List<string> lines = new List<string>
            {
                "Модель: " + Path.GetFileName(report.ModelPath),
                "Прочитано элементов: " + report.ElementsRead,
                "Стержней: " + report.BarRowsWritten + ", пластин: " + report.PlateRowsWritten,
                "Пропущено элементов неизвестного типа: " + report.UnknownElementsSkipped,
                "Пропущено элементов другой ориентации: " + report.OtherOrientationElementsSkipped,
                "Записано строк: " + report.RowsWritten
            };

            // The load case line appears only when the exporter read at least one load case.
            if (report.LoadCasesRead > 0)
            {
                lines.Add("Загружений: " + report.LoadCasesRead);
            }

            lines.Add(string.Empty);
            lines.Add("Файлы (" + report.OutputPaths.Count + "):");
            foreach (string outputPath in report.OutputPaths)
            {
                lines.Add(Path.GetFileName(outputPath));
            }

            if (report.OutputPaths.Count > 0)
            {
                // The folder is taken from the first output path only, after the file names listed
                // above.
                lines.Add("Папка: " + Path.GetDirectoryName(report.OutputPaths[0]));
            }

            // The warnings section, with its blank separator line, is added only when there are
            // warnings.
            if (report.Warnings.Count > 0)
            {
                lines.Add(string.Empty);
                lines.Add("Предупреждения:");
                lines.AddRange(report.Warnings);
            }

            TaskDialog.Show(title, string.Join(Environment.NewLine, lines));
        }
    }
}
