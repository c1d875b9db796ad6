/*
 * Reads reinforcement results for bar and plate elements from a late-bound response object and
 * writes finished export tables to CSV or an Excel workbook. The two Fill methods keep only
 * elements of their family, add every column name to the shared data object first, and then fill
 * each element's value dictionary cell by cell. Each cell goes through GetValue, which calls a
 * getter delegate, turns a nonzero error code or a thrown exception into a "column=code" entry,
 * and formats the number. Each element's errors are joined with "|" into ErrorsByElement.
 * WriteTables chooses the CSV or Excel writer from the output path's extension.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace CreateDirectShapes
{
    internal static partial class LiraCsvExporter
    {
        /// <summary>
        /// Builds the bar part of the export: columns for every section up to the largest section
        /// count found, and one value set per bar element with its errors.
        /// </summary>
        private static void FillBarReinforcementData(
            dynamic response,
            IEnumerable<int> elementNumbers,
            LiraReinforcementExportData data,
            LiraCsvExportReport report)
        {
            // The family is checked for every element passed in, and the bar elements are sorted
            // by number, so rows and the reported count cover bars only.
            var barElementNumbers = elementNumbers
                .Where(number => GetFamilySafe(response, number) == LiraElementFamilyEnum.kLiraFamily_Bar)
                .OrderBy(number => number)
                .ToList();
            // With no bar elements the column count falls back to one section, so section 1
            // columns still exist in the header. With two bars of 2 and 3 sections, columns for
            // sections 1 to 3 are created.
            int maxSectionCount = barElementNumbers.Count == 0
                ? 1
                : barElementNumbers.Max(number => GetSectionCountSafe(response, number));

            // The column order is section first, then data kind, then component, and the fill loop
            // below follows the same order.
            for (int section = 1; section <= maxSectionCount; section++)
            {
                foreach (var reinforcementData in ReinforcementDataKinds)
                {
                    foreach (var component in BarReinforcementComponents)
                    {
                        data.AddColumn(GetBarReinforcementColumnName(
                            section,
                            reinforcementData,
                            component));
                    }
                }
            }

            foreach (var elementNumber in barElementNumbers)
            {
                data.ElementKinds[elementNumber] = LiraElementKind.Bar;
                var values = data.GetValues(elementNumber);
                var errors = new List<string>();
                // The element's own section count may be below the maximum. A bar with 2 sections
                // among bars with 3 gets no values for its section 3 columns.
                int sectionCount = GetSectionCountSafe(response, elementNumber);

                for (int section = 1; section <= sectionCount; section++)
                {
                    foreach (var reinforcementData in ReinforcementDataKinds)
                    {
                        foreach (var component in BarReinforcementComponents)
                        {
                            var column = GetBarReinforcementColumnName(
                                section,
                                reinforcementData,
                                component);

                            // Every getter adds to the same errors list, so one element's failures
                            // across all sections and kinds end up in one entry.
                            values[column] = GetBarReinforcementValue(
                                response,
                                elementNumber,
                                section,
                                reinforcementData,
                                component,
                                column,
                                errors);
                        }
                    }
                }

                // An entry is stored only when something failed. It looks like "Сечение 1 Полное
                // AS1=3|Сечение 2 Полное AS2=RuntimeBinderException".
                if (errors.Count > 0)
                {
                    data.ErrorsByElement[elementNumber] = string.Join("|", errors);
                }
            }

            // Counts every bar element, including those whose cells had errors or were left empty.
            report.BarReinforcementRowsWritten = barElementNumbers.Count;
        }

        /// <summary>
        /// Plate counterpart of the bar fill. Plates have no sections, so there is one set of
        /// columns per data kind and component.
        /// </summary>
        private static void FillPlateReinforcementData(
            dynamic response,
            IEnumerable<int> elementNumbers,
            LiraReinforcementExportData data,
            LiraCsvExportReport report)
        {
            var plateElementNumbers = elementNumbers
                .Where(number => GetFamilySafe(response, number) == LiraElementFamilyEnum.kLiraFamily_Plate)
                .OrderBy(number => number)
                .ToList();

            // Plate columns are added even when no plate element is present, just as bar columns
            // are.
            foreach (var reinforcementData in ReinforcementDataKinds)
            {
                foreach (var component in PlateReinforcementComponents)
                {
                    data.AddColumn(GetPlateReinforcementColumnName(
                        reinforcementData,
                        component));
                }
            }

            foreach (var elementNumber in plateElementNumbers)
            {
                data.ElementKinds[elementNumber] = LiraElementKind.Plate;
                var values = data.GetValues(elementNumber);
                var errors = new List<string>();

                foreach (var reinforcementData in ReinforcementDataKinds)
                {
                    foreach (var component in PlateReinforcementComponents)
                    {
                        var column = GetPlateReinforcementColumnName(
                            reinforcementData,
                            component);

                        // The same column name serves as the dictionary key and as the label in
                        // any error entry.
                        values[column] = GetPlateReinforcementValue(
                            response,
                            elementNumber,
                            reinforcementData,
                            component,
                            column,
                            errors);
                    }
                }

                if (errors.Count > 0)
                {
                    data.ErrorsByElement[elementNumber] = string.Join("|", errors);
                }
            }

            // Reports the number of plate elements processed, whether or not their cells had
            // errors.
            report.PlateReinforcementRowsWritten = plateElementNumbers.Count;
        }

        /// <summary>
        /// Returns the row for an element number, creating it with the given kind on first use.
        /// Elements that are looked up repeatedly therefore share one row in number order.
        /// </summary>
        private static LiraCombinedElementRow GetOrCreateCombinedRow(
            SortedDictionary<int, LiraCombinedElementRow> rows,
            int elementNumber,
            LiraElementKind kind)
        {
            LiraCombinedElementRow row;
            if (!rows.TryGetValue(elementNumber, out row))
            {
                row = new LiraCombinedElementRow(elementNumber, kind);
                rows.Add(elementNumber, row);
                return row;
            }

            // An existing row changes kind only from Unknown to a known kind. A row already marked
            // Bar is not switched to Plate by a later call, and a call with Unknown never clears a
            // kind.
            if (row.Kind == LiraElementKind.Unknown && kind != LiraElementKind.Unknown)
            {
                row.Kind = kind;
            }

            return row;
        }

        /// <summary>
        /// Builds names such as "Сечение 2 Полное AS1". The section number is formatted invariantly
        /// so the column name does not depend on the current culture.
        /// </summary>
        private static string GetBarReinforcementColumnName(
            int section,
            LiraReinforcementDataEnum reinforcementData,
            string component)
        {
            return "Сечение " + section.ToString(CultureInfo.InvariantCulture) +
                " " + GetReinforcementDataName(reinforcementData) +
                " " + GetReinforcementComponentName(component);
        }

        /// <summary>
        /// Same naming without the section prefix, for example "Прочность %X", so plate and bar
        /// columns are told apart by the prefix.
        /// </summary>
        private static string GetPlateReinforcementColumnName(
            LiraReinforcementDataEnum reinforcementData,
            string component)
        {
            return GetReinforcementDataName(reinforcementData) +
                " " + GetReinforcementComponentName(component);
        }

        /// <summary>
        /// Only the percentage and crack codes get display labels. Any other code, such as "AS1",
        /// becomes part of the column name unchanged.
        /// </summary>
        private static string GetReinforcementComponentName(string component)
        {
            switch (component)
            {
                case "PERCX":
                    return "%X";
                case "PERCY":
                    return "%Y";
                case "PERCXY":
                    return "%XY";
                case "CrackSHORT":
                    return "кратк.";
                case "CrackLONG":
                    return "длит.";
                default:
                    return component;
            }
        }

        /// <summary>
        /// Maps a component code to the response method of the same suffix and passes the element,
        /// section and data kind. Because response is dynamic, the method is bound at run time. A
        /// missing method or an argument mismatch throws inside the getter, and GetValue catches
        /// it.
        /// </summary>
        private static string GetBarReinforcementValue(
            dynamic response,
            int elementNumber,
            int section,
            LiraReinforcementDataEnum reinforcementData,
            string component,
            string column,
            List<string> errors)
        {
            switch (component)
            {
                case "AS1":
                    // Each lambda fills the delegate's out parameter from the response method's
                    // out error code, so GetValue can check that code after the call.
                    return GetValue(column, (out int errAS1) => response.GetBarReinforcementAS1(
                        elementNumber, section, reinforcementData, out errAS1), errors);
                case "AS2":
                    return GetValue(column, (out int errAS2) => response.GetBarReinforcementAS2(
                        elementNumber, section, reinforcementData, out errAS2), errors);
                case "AS3":
                    return GetValue(column, (out int errAS3) => response.GetBarReinforcementAS3(
                        elementNumber, section, reinforcementData, out errAS3), errors);
                case "AS4":
                    return GetValue(column, (out int errAS4) => response.GetBarReinforcementAS4(
                        elementNumber, section, reinforcementData, out errAS4), errors);
                case "ASW1":
                    return GetValue(column, (out int errASW1) => response.GetBarReinforcementASW1(
                        elementNumber, section, reinforcementData, out errASW1), errors);
                case "ASW2":
                    return GetValue(column, (out int errASW2) => response.GetBarReinforcementASW2(
                        elementNumber, section, reinforcementData, out errASW2), errors);
                case "AU1":
                    return GetValue(column, (out int errAU1) => response.GetBarReinforcementAU1(
                        elementNumber, section, reinforcementData, out errAU1), errors);
                case "AU2":
                    return GetValue(column, (out int errAU2) => response.GetBarReinforcementAU2(
                        elementNumber, section, reinforcementData, out errAU2), errors);
                case "AU3":
                    return GetValue(column, (out int errAU3) => response.GetBarReinforcementAU3(
                        elementNumber, section, reinforcementData, out errAU3), errors);
                case "AU4":
                    return GetValue(column, (out int errAU4) => response.GetBarReinforcementAU4(
                        elementNumber, section, reinforcementData, out errAU4), errors);
                case "PERC":
                    return GetValue(column, (out int errPERC) => response.GetBarReinforcementPERC(
                        elementNumber, section, reinforcementData, out errPERC), errors);
                case "CrackSHORT":
                    return GetValue(column, (out int errCrackSHORT) => response.GetBarReinforcementCrackSHORT(
                        elementNumber, section, reinforcementData, out errCrackSHORT), errors);
                case "CrackLONG":
                    return GetValue(column, (out int errCrackLONG) => response.GetBarReinforcementCrackLONG(
                        elementNumber, section, reinforcementData, out errCrackLONG), errors);
                // An unrecognised component yields an empty cell and adds no error, so a bad code
                // in the component list fails silently.
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Plate variant: there is no section argument, and it uses the X, Y and XY percentage
        /// getters instead of the bar PERC and AU getters.
        /// </summary>
        private static string GetPlateReinforcementValue(
            dynamic response,
            int elementNumber,
            LiraReinforcementDataEnum reinforcementData,
            string component,
            string column,
            List<string> errors)
        {
            switch (component)
            {
                case "AS1":
                    return GetValue(column, (out int errAS1) => response.GetPlateReinforcementAS1(
                        elementNumber, reinforcementData, out errAS1), errors);
                case "AS2":
                    return GetValue(column, (out int errAS2) => response.GetPlateReinforcementAS2(
                        elementNumber, reinforcementData, out errAS2), errors);
                case "AS3":
                    return GetValue(column, (out int errAS3) => response.GetPlateReinforcementAS3(
                        elementNumber, reinforcementData, out errAS3), errors);
                case "AS4":
                    return GetValue(column, (out int errAS4) => response.GetPlateReinforcementAS4(
                        elementNumber, reinforcementData, out errAS4), errors);
                case "ASW1":
                    return GetValue(column, (out int errASW1) => response.GetPlateReinforcementASW1(
                        elementNumber, reinforcementData, out errASW1), errors);
                case "ASW2":
                    return GetValue(column, (out int errASW2) => response.GetPlateReinforcementASW2(
                        elementNumber, reinforcementData, out errASW2), errors);
                case "PERCX":
                    return GetValue(column, (out int errPERCX) => response.GetPlateReinforcementPERCX(
                        elementNumber, reinforcementData, out errPERCX), errors);
                case "PERCY":
                    return GetValue(column, (out int errPERCY) => response.GetPlateReinforcementPERCY(
                        elementNumber, reinforcementData, out errPERCY), errors);
                case "PERCXY":
                    return GetValue(column, (out int errPERCXY) => response.GetPlateReinforcementPERCXY(
                        elementNumber, reinforcementData, out errPERCXY), errors);
                case "CrackSHORT":
                    return GetValue(column, (out int errCrackSHORT) => response.GetPlateReinforcementCrackSHORT(
                        elementNumber, reinforcementData, out errCrackSHORT), errors);
                case "CrackLONG":
                    return GetValue(column, (out int errCrackLONG) => response.GetPlateReinforcementCrackLONG(
                        elementNumber, reinforcementData, out errCrackLONG), errors);
                // As with bars, an unknown component gives an empty cell without an error entry.
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Rejects an unrecognised extension before any file is written, with a message that shows
        /// the extension.
        /// </summary>
        private static void WriteTables(
            string outputPath,
            IReadOnlyList<LiraExportTable> tables)
        {
            LiraExportFileFormat format;
            if (!TryGetExportFileFormat(outputPath, out format))
            {
                throw new InvalidOperationException(
                    "Неподдерживаемый формат выгрузки: " + Path.GetExtension(outputPath));
            }

            switch (format)
            {
                case LiraExportFileFormat.Csv:
                    WriteCsv(outputPath, tables);
                    return;
                // The three Excel formats share one writer and differ only in the file-format
                // constant passed along with the enum value.
                case LiraExportFileFormat.Xlsx:
                    WriteExcelWorkbook(outputPath, tables, ExcelFileFormatXlsx, format);
                    return;
                case LiraExportFileFormat.Xlsm:
                    WriteExcelWorkbook(outputPath, tables, ExcelFileFormatXlsm, format);
                    return;
                case LiraExportFileFormat.Xls:
                    WriteExcelWorkbook(outputPath, tables, ExcelFileFormatXls, format);
                    return;
                // Reached only if the extension lookup returns a format that has no case here.
                default:
                    throw new InvalidOperationException(
                        "Unsupported export format: " + format);
            }
        }

        /// <summary>
        /// Writes all tables into one CSV file. Tables are separated by an empty line, and each
        /// table is preceded by its escaped name, but only when there are several tables.
        /// </summary>
        private static void WriteCsv(
            string outputPath,
            IReadOnlyList<LiraExportTable> tables)
        {
            var lines = new List<string>();
            for (int tableIndex = 0; tableIndex < tables.Count; tableIndex++)
            {
                var table = tables[tableIndex];
                if (tableIndex > 0)
                {
                    lines.Add(string.Empty);
                }
                if (tables.Count > 1)
                {
                    lines.Add(EscapeCsv(table.Name));
                }

                // The header is written through the same joiner as the rows. Rows are joined
                // against the header, so the header decides which values appear and in what order.
                lines.Add(JoinCsv(table.Header));
                foreach (var row in table.Rows)
                {
                    lines.Add(JoinCsv(row, table.Header));
                }
            }

            // The UTF8Encoding(true) encoder writes a byte order mark, so readers can detect UTF-8
            // for the Cyrillic headers. WriteAllLines replaces any existing file.
            File.WriteAllLines(outputPath, lines.ToArray(), new UTF8Encoding(true));
        }

        /// <summary>
        /// Runs one getter and returns its value as text, recording failures under the given column
        /// name in the errors list.
        /// </summary>
        private static string GetValue(
            string name,
            ValueGetter getter,
            List<string> errors)
        {
            try
            {
                int err;
                var value = getter(out err);
                // A nonzero code is recorded, but the returned value is still written, so the cell
                // keeps a number. Error code 5 on "Полное AS1" adds "Полное AS1=5".
                if (err != 0)
                {
                    errors.Add(name + "=" + err.ToString(CultureInfo.InvariantCulture));
                }

                // G9 keeps up to nine significant digits, and the invariant culture uses a dot as
                // the decimal separator, for example 0.000123456789 becomes "0.000123456789"
                // trimmed to nine digits.
                return value.ToString("G9", CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                errors.Add(name + "=" + ex.GetType().Name);
                return string.Empty;
            }
        }

        /// <summary>
        /// Gives Russian labels to the total and strength kinds. Any other value falls back to its
        /// enum name, which then appears in the column names.
        /// </summary>
        private static string GetReinforcementDataName(
            LiraReinforcementDataEnum value)
        {
            if (value == TotalReinforcement)
            {
                return "Полное";
            }

            if (value == StrengthReinforcement)
            {
                return "Прочность";
            }

            return value.ToString();
        }
    }
}
