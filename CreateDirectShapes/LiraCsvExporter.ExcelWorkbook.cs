/*
 * Writes a list of export tables into one Excel workbook by driving an installed Excel through
 * late-bound COM. Every table is bounds-checked first, then the workbook's sheet count is made
 * equal to the table count, each table is written to the sheet at the same position, and the file
 * is saved in the requested format. COM references are released in the finally block whether or
 * not saving succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CreateDirectShapes
{
    internal static partial class LiraCsvExporter
    {
        private static void WriteExcelWorkbook(
            string outputPath,
            IReadOnlyList<LiraExportTable> tables,
            int fileFormat,
            LiraExportFileFormat exportFormat)
        {
            // Validation runs before Excel is started, so a table that exceeds the format's limits
            // fails without launching Excel.
            foreach (LiraExportTable table in tables)
            {
                ValidateExcelBounds(table, exportFormat);
            }

            Type excelType = Type.GetTypeFromProgID("Excel.Application");
            if (excelType == null)
                throw new InvalidOperationException("Для выгрузки в XLSX, XLSM или XLS требуется установленный Microsoft Excel.");

            dynamic excel = null;
            dynamic workbooks = null;
            dynamic workbook = null;
            dynamic worksheets = null;
            dynamic worksheet = null;
            bool saved = false;

            try
            {
                excel = Activator.CreateInstance(excelType);
                excel.Visible = false;
                excel.DisplayAlerts = false;
                workbooks = excel.Workbooks;
                workbook = workbooks.Add();
                worksheets = workbook.Worksheets;
                // Sheets are appended after the current last sheet until the counts match; for
                // example, a new workbook with one sheet and three tables gets two added sheets.
                while (worksheets.Count < tables.Count)
                {
                    dynamic lastSheet = null;
                    dynamic addedSheet = null;
                    try
                    {
                        lastSheet = worksheets[worksheets.Count];
                        addedSheet = worksheets.Add(Type.Missing, lastSheet);
                    }
                    finally
                    {
                        ReleaseComObject(addedSheet);
                        ReleaseComObject(lastSheet);
                    }
                }

                // Surplus sheets are removed from the end, one at a time.
                while (worksheets.Count > tables.Count)
                {
                    dynamic extraSheet = worksheets[worksheets.Count];
                    try { extraSheet.Delete(); } finally { ReleaseComObject(extraSheet); }
                }

                for (int index = 0; index < tables.Count; index++)
                {
                    LiraExportTable table = tables[index];
                    // Excel sheet collections are 1-based, hence index + 1.
                    worksheet = worksheets[index + 1];
                    WriteExcelTable(worksheet, table);
                    ReleaseComObject(worksheet);
                    worksheet = null;
                }

                // Removing an existing file first lets SaveAs write to the path without an
                // overwrite prompt.
                if (File.Exists(outputPath))
                    File.Delete(outputPath);

                workbook.SaveAs(outputPath, fileFormat);
                workbook.Close(false);
                saved = true;
            }
            finally
            {
                // saved is still false if any step threw, so the workbook is closed without
                // saving.
                if (workbook != null && !saved)
                {
                    try { workbook.Close(false); } catch { }
                }

                if (excel != null)
                {
                    try { excel.Quit(); } catch { }
                }

                ReleaseComObject(worksheet);
                ReleaseComObject(worksheets);
                ReleaseComObject(workbook);
                ReleaseComObject(workbooks);
                ReleaseComObject(excel);
                // The repeated collect-and-wait passes finalize any remaining COM wrappers so the
                // Excel process can exit.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }
    }
}
