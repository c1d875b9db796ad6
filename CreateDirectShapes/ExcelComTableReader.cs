/*
 * Reads the first non-empty worksheet of an Excel workbook into a header row plus data rows,
 * driving a hidden Excel instance through late-bound COM. The constructor starts Excel once and
 * keeps its Workbooks collection. Read opens each file read-only and walks its worksheets in
 * order, returning the first one that ReadWorksheet turns into data, then closes the workbook
 * without saving. Each COM object obtained along the way is released in a finally block, so one
 * reader can serve several Read calls until Dispose quits Excel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace CreateDirectShapes
{
    internal sealed class ExcelComTableReader : IDisposable
    {
        /// <summary>
        /// These untyped references are the ones passed to ReleaseComObject in Dispose; the dynamic
        /// fields point at the same objects and are used for late-bound calls.
        /// </summary>
        private readonly object _applicationObject;
        private readonly object _workbooksObject;
        private readonly dynamic _application;
        private readonly dynamic _workbooks;

        public ExcelComTableReader()
        {
            // Excel is looked up by ProgID at runtime, and a null type is reported before any COM
            // object is created.
            Type applicationType = Type.GetTypeFromProgID("Excel.Application");
            if (applicationType == null)
            {
                throw new InvalidOperationException(
                    "Для чтения файлов Excel требуется установленный Microsoft Excel.");
            }

            _applicationObject = Activator.CreateInstance(applicationType);
            _application = _applicationObject;
            // With the window hidden and alerts off, opening and closing files raises no visible
            // window or dialogs.
            _application.Visible = false;
            _application.DisplayAlerts = false;
            _workbooksObject = _application.Workbooks;
            _workbooks = _workbooksObject;
        }

        public TabularData Read(string path)
        {
            object workbook = null;

            try
            {
                // The arguments are Filename, UpdateLinks and ReadOnly: 0 leaves external links
                // un-updated, and true opens the file read-only.
                workbook = _workbooks.Open(Path.GetFullPath(path), 0, true);
                dynamic workbookAccessor = workbook;
                object worksheetCollection = workbookAccessor.Worksheets;

                try
                {
                    dynamic worksheets = worksheetCollection;
                    // COM collections are 1-based, so the loop runs from 1 through Count
                    // inclusive.
                    int worksheetCount = Convert.ToInt32(worksheets.Count, CultureInfo.InvariantCulture);

                    for (int worksheetIndex = 1;
                        worksheetIndex <= worksheetCount;
                        worksheetIndex++)
                    {
                        object worksheet = worksheets.Item[worksheetIndex];

                        try
                        {
                            // A null result means the sheet held nothing usable, so the loop moves
                            // on; the finally still releases the sheet when data is returned.
                            TabularData data = ReadWorksheet(worksheet);
                            if (data != null)
                            {
                                return data;
                            }
                        }
                        finally
                        {
                            ReleaseComObject(worksheet);
                        }
                    }
                }
                finally
                {
                    ReleaseComObject(worksheetCollection);
                }

                // Reached only when every sheet yields null, for example a workbook with three
                // blank sheets.
                throw new InvalidOperationException(
                    $"{Path.GetFileName(path)}: нет заполненных листов.");
            }
            finally
            {
                if (workbook != null)
                {
                    try
                    {
                        ((dynamic)workbook).Close(false);
                    }
                    finally
                    {
                        ReleaseComObject(workbook);
                    }
                }
            }
        }

        public void Dispose()
        {
            try
            {
                // Quit runs first, and the references are released even if Quit throws.
                _application.Quit();
            }
            finally
            {
                ReleaseComObject(_workbooksObject);
                ReleaseComObject(_applicationObject);
            }
        }

        private static TabularData ReadWorksheet(object worksheetObject)
        {
            dynamic worksheet = worksheetObject;
            // UsedRange covers only the block Excel treats as used, which need not start at A1.
            object usedRange = worksheet.UsedRange;

            try
            {
                dynamic usedRangeAccessor = usedRange;
                object rowsObject = usedRangeAccessor.Rows;
                object columnsObject = usedRangeAccessor.Columns;
                int rowCount;
                int columnCount;

                try
                {
                    rowCount = Convert.ToInt32(((dynamic)rowsObject).Count, CultureInfo.InvariantCulture);
                    columnCount = Convert.ToInt32(((dynamic)columnsObject).Count, CultureInfo.InvariantCulture);
                }
                finally
                {
                    ReleaseComObject(rowsObject);
                    ReleaseComObject(columnsObject);
                }

                if (rowCount <= 0 || columnCount <= 0)
                {
                    return null;
                }

                // For a one-cell range Value2 is a scalar rather than an array, so it becomes a
                // header-only table with no data rows, or null if the cell is blank.
                object values = usedRangeAccessor.Value2;

                if (!(values is Array valueArray))
                {
                    string singleCell = ConvertCell(values);
                    return string.IsNullOrWhiteSpace(singleCell)
                        ? null
                        : new TabularData(new[] { singleCell }, new List<IReadOnlyList<string>>());
                }

                // Bounds are read rather than assumed: for a 3×2 range with lower bounds 1,
                // offsets 0..2 and 0..1 map to indices 1..3 and 1..2.
                int firstRow = valueArray.GetLowerBound(0);
                int firstColumn = valueArray.GetLowerBound(1);
                List<IReadOnlyList<string>> rows =
                    new List<IReadOnlyList<string>>();

                for (int rowOffset = 0; rowOffset < rowCount; rowOffset++)
                {
                    List<string> row = new List<string>();
                    for (int columnOffset = 0; columnOffset < columnCount; columnOffset++)
                    {
                        object value = valueArray.GetValue(
                            firstRow + rowOffset,
                            firstColumn + columnOffset);
                        row.Add(ConvertCell(value));
                    }

                    // Rows that are entirely blank or whitespace are dropped, so the first kept
                    // row becomes the header even when blank rows precede it.
                    if (row.Any(cell => !string.IsNullOrWhiteSpace(cell)))
                    {
                        rows.Add(row);
                    }
                }

                // Kept rows [A,B], [1,2] and [3,4] give header A,B with two data rows.
                return rows.Count == 0
                    ? null
                    : new TabularData(
                        rows[0],
                        rows.Skip(1).ToList());
            }
            finally
            {
                ReleaseComObject(usedRange);
            }
        }

        private static string ConvertCell(object value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            // Value2 returns numbers and dates as doubles; G17 invariant formatting round-trips
            // them exactly, for example 0.1 becomes "0.10000000000000001".
            if (value is double number)
            {
                return number.ToString("G17", CultureInfo.InvariantCulture);
            }

            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        private static void ReleaseComObject(object value)
        {
            // Non-COM values are ignored; FinalReleaseComObject drops every runtime wrapper
            // reference so Excel can free the object.
            if (value != null && Marshal.IsComObject(value))
            {
                Marshal.FinalReleaseComObject(value);
            }
        }
    }
}
