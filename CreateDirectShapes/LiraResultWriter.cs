/*
 * Reads LIRA reinforcement and analysis results for DirectShape elements, stores them on those
 * elements through Extensible Storage, and writes a CSV summary. The two public entry points
 * differ only in the source: a model path or an export folder. Both pass to one pipeline. It
 * collects the shapes, reads each shape's element number and bar/plate kind from its metadata, and
 * fetches results for the numbers it needs. It then writes storage entities for every shape inside
 * a single transaction and builds the CSV after the commit. One LiraResultsWriteReport is threaded
 * through every step and collects counters, missing-data notes, warnings and source files. The
 * view given at construction supplies the default set of shapes, and its name is used in the CSV
 * cells and in the CSV file name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Autodesk.Revit.DB;
using QuaviBex.RevitCommon;

namespace CreateDirectShapes
{
    internal sealed class LiraResultWriter
    {
        private readonly Document _document;
        /// <summary>
        /// Used twice: its id scopes the default shape collection when no ids are passed, and its
        /// name goes into every CSV row and into the CSV file name.
        /// </summary>
        private readonly View _view;

        /// <summary>
        /// Both arguments are required so the later steps never need their own null checks.
        /// </summary>
        public LiraResultWriter(Document document, View view)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
            _view = view ?? throw new ArgumentNullException(nameof(view));
        }

        /// <summary>
        /// Reads from a model path. Reinforcement comes from the COM-based reinforcement reader and
        /// the other results from the analysis data reader. Passing null for directShapeIds
        /// processes every DirectShape visible in the view. Passing an empty sequence processes
        /// none.
        /// </summary>
        public LiraResultsWriteReport Write(
            string modelPath,
            bool writeBarReinforcement,
            bool writePlateReinforcement,
            bool writeSections,
            bool writeForces,
            bool writeForceExtrema,
            bool writeRsu,
            bool writeRsuExtrema,
            bool writeRsn,
            bool writeRsnExtrema,
            IEnumerable<ElementId> directShapeIds = null)
        {
            return WriteInternal(
                modelPath,
                false,
                writeBarReinforcement,
                writePlateReinforcement,
                writeSections,
                writeForces,
                writeForceExtrema,
                writeRsu,
                writeRsuExtrema,
                writeRsn,
                writeRsnExtrema,
                directShapeIds);
        }

        /// <summary>
        /// Takes the same flags as Write but reads an export folder. One folder reader supplies
        /// reinforcement, analysis results and the list of files it used. The folder must exist.
        /// </summary>
        public LiraResultsWriteReport WriteFromFolder(
            string folderPath,
            bool writeBarReinforcement,
            bool writePlateReinforcement,
            bool writeSections,
            bool writeForces,
            bool writeForceExtrema,
            bool writeRsu,
            bool writeRsuExtrema,
            bool writeRsn,
            bool writeRsnExtrema,
            IEnumerable<ElementId> directShapeIds = null)
        {
            return WriteInternal(
                folderPath,
                true,
                writeBarReinforcement,
                writePlateReinforcement,
                writeSections,
                writeForces,
                writeForceExtrema,
                writeRsu,
                writeRsuExtrema,
                writeRsn,
                writeRsnExtrema,
                directShapeIds);
        }

        /// <summary>
        /// Runs the whole pipeline in a fixed order: validate, collect shapes, parse metadata, read
        /// results, write storage in one transaction, then write the CSV. Reading finishes before
        /// the transaction starts, so a reader exception leaves the document unchanged.
        /// </summary>
        private LiraResultsWriteReport WriteInternal(
            string sourcePath,
            bool readFromFolder,
            bool writeBarReinforcement,
            bool writePlateReinforcement,
            bool writeSections,
            bool writeForces,
            bool writeForceExtrema,
            bool writeRsu,
            bool writeRsuExtrema,
            bool writeRsn,
            bool writeRsnExtrema,
            IEnumerable<ElementId> directShapeIds)
        {
            // Rejected before path normalization so the caller gets an argument error that names
            // the parameter.
            if (string.IsNullOrWhiteSpace(sourcePath))
                throw new ArgumentException("LIRA result source path is empty.", nameof(sourcePath));

            // With every flag false nothing would be requested or written, so the call fails
            // before touching the document or the source.
            if (!writeBarReinforcement
                && !writePlateReinforcement
                && !writeSections
                && !writeForces
                && !writeForceExtrema
                && !writeRsu
                && !writeRsuExtrema
                && !writeRsn
                && !writeRsnExtrema)
            {
                throw new InvalidOperationException("No LIRA result data was selected.");
            }

            // The normalized path is used for reading, is stored in the report, is written into
            // each storage entity and the CSV, and decides where the CSV goes. Only folder mode
            // checks that the path exists.
            string normalizedSourcePath = Path.GetFullPath(sourcePath);
            if (readFromFolder && !Directory.Exists(normalizedSourcePath))
                throw new DirectoryNotFoundException("Папка выгрузки не найдена: " + normalizedSourcePath);

            // The report receives the count of collected shapes. This can exceed the number of
            // parsed infos, because shapes without a valid element number are dropped by
            // ReadShapeInfos.
            List<DirectShape> visibleDirectShapes = CollectDirectShapes(directShapeIds);

            List<LiraDirectShapeInfo> shapeInfos = ReadShapeInfos(visibleDirectShapes);
            LiraResultsWriteReport report = new LiraResultsWriteReport(normalizedSourcePath, visibleDirectShapes.Count);
            // Numbers are grouped by kind for the analysis readers. If shapes with different kinds
            // share a number, that number appears in more than one set.
            HashSet<int> barElementNumbers = GetElementNumbers(shapeInfos, LiraDirectShapeKind.Bar);
            HashSet<int> plateElementNumbers = GetElementNumbers(shapeInfos, LiraDirectShapeKind.Plate);
            HashSet<int> unknownElementNumbers = GetElementNumbers(shapeInfos, LiraDirectShapeKind.Unknown);
            // Only the COM reinforcement read uses this sorted, distinct list. Example: shapes Bar
            // 12, Plate 7 and Unknown 12 with only bar reinforcement requested keep Bar 12 and
            // Unknown 12, drop Plate 7, and give [12].
            List<int> visibleElementNumbers = shapeInfos
                .Where(info => ShouldRequestReinforcement(info, writeBarReinforcement, writePlateReinforcement))
                .Select(info => info.ElementNumber)
                .Distinct()
                .OrderBy(number => number)
                .ToList();

            LiraReinforcementReadResult reinforcement;
            LiraDirectShapeResultData analysisResults;
            if (readFromFolder)
            {
                LiraFolderResultsReadResult folderResult = LiraResultFolderReader.Read(
                    normalizedSourcePath,
                    barElementNumbers,
                    plateElementNumbers,
                    unknownElementNumbers,
                    writeBarReinforcement,
                    writePlateReinforcement,
                    writeSections,
                    writeForces,
                    writeForceExtrema,
                    writeRsu,
                    writeRsuExtrema,
                    writeRsn,
                    writeRsnExtrema);
                // In folder mode reinforcement and analysis come from one read, so the COM failure
                // handling below does not apply here.
                reinforcement = folderResult.Reinforcement;
                analysisResults = folderResult.Analysis;

                // Only folder mode records source files. A model-path read leaves this list empty.
                foreach (string sourceFile in folderResult.SourceFiles)
                    report.AddSourceFile(sourceFile);
            }
            else
            {
                // Starts as an empty result so later code can read its warnings and value maps
                // even when the COM call is skipped or fails.
                reinforcement = LiraReinforcementReadResult.Empty();
                // When no shape needs reinforcement, the COM call is skipped entirely.
                if (visibleElementNumbers.Count > 0)
                {
                    try
                    {
                        reinforcement = LiraReinforcementReader.Read(
                            normalizedSourcePath,
                            visibleElementNumbers,
                            writeBarReinforcement,
                            writePlateReinforcement);
                    }
                    catch (COMException exception)
                    {
                        report.AddWarning(
                            "LIRA SelectedReinforcement failed, COM 0x" + exception.HResult.ToString("X8")
                            + ": " + exception.Message);
                    }
                }

                // The analysis read runs even when only reinforcement flags are set. The flags are
                // passed so the reader can decide what to load.
                analysisResults = LiraDirectShapeResultDataReader.Read(
                    normalizedSourcePath,
                    barElementNumbers,
                    plateElementNumbers,
                    unknownElementNumbers,
                    writeSections,
                    writeForces,
                    writeForceExtrema,
                    writeRsu,
                    writeRsuExtrema,
                    writeRsn,
                    writeRsnExtrema);
            }

            // Reader warnings are appended after any COM warning recorded above, so the report
            // lists them in that order.
            foreach (string warning in reinforcement.Warnings)
                report.AddWarning(warning);
            foreach (string warning in analysisResults.Warnings)
                report.AddWarning(warning);

            // Keys are unique: explicit ids are deduplicated in CollectDirectShapes and the view
            // collector yields each element once, so ToDictionary does not meet a duplicate.
            Dictionary<ElementId, LiraDirectShapeInfo> infoByDirectShapeId = shapeInfos.ToDictionary(
                info => info.ElementId,
                info => info);

            // All storage writes share one transaction. Failures of single entities are caught
            // inside WriteExtensibleStorage, so one bad element does not roll back the others.
            using (Transaction transaction = new Transaction(_document, "Write LIRA results"))
            {
                transaction.Start();

                foreach (DirectShape shape in visibleDirectShapes)
                {
                    LiraDirectShapeInfo info;
                    // Shapes whose element number could not be read get a warning and no storage
                    // write.
                    if (!infoByDirectShapeId.TryGetValue(shape.Id, out info))
                    {
                        report.AddWarning(
                            "DirectShape " + shape.Id.ValueToLong().ToString(CultureInfo.InvariantCulture)
                            + ": metadata was not parsed.");
                        continue;
                    }

                    WriteExtensibleStorage(
                        shape,
                        info,
                        normalizedSourcePath,
                        reinforcement,
                        analysisResults,
                        writeBarReinforcement,
                        writePlateReinforcement,
                        writeSections,
                        writeForces,
                        writeForceExtrema,
                        writeRsu,
                        writeRsuExtrema,
                        writeRsn,
                        writeRsnExtrema,
                        report);
                }

                // Committed before the CSV is built, so a CSV failure cannot undo stored data.
                transaction.Commit();
            }

            // Built from the parsed infos, so shapes without metadata never appear as CSV rows.
            CreateCsvReport(
                normalizedSourcePath,
                shapeInfos,
                reinforcement,
                analysisResults,
                writeBarReinforcement,
                writePlateReinforcement,
                writeSections,
                writeForces,
                writeForceExtrema,
                writeRsu,
                writeRsuExtrema,
                writeRsn,
                writeRsnExtrema,
                report);
            return report;
        }

        /// <summary>
        /// With explicit ids, null, invalid and repeated ids are skipped and ids that are not
        /// DirectShapes are silently ignored, while input order is kept. An empty sequence yields
        /// an empty list and does not fall back to the view.
        /// </summary>
        private List<DirectShape> CollectDirectShapes(IEnumerable<ElementId> directShapeIds)
        {
            if (directShapeIds != null)
            {
                List<DirectShape> shapes = new List<DirectShape>();
                HashSet<long> addedIds = new HashSet<long>();
                foreach (ElementId id in directShapeIds)
                {
                    if (id == null || id == ElementId.InvalidElementId || !addedIds.Add(id.ValueToLong()))
                        continue;

                    DirectShape shape = _document.GetElement(id) as DirectShape;
                    if (shape != null)
                        shapes.Add(shape);
                }

                return shapes;
            }

            // Without explicit ids, the collector is limited to elements visible in the view.
            return new FilteredElementCollector(_document, _view.Id)
                .OfClass(typeof(DirectShape))
                .Cast<DirectShape>()
                .ToList();
        }

        /// <summary>
        /// The entire report is built inside one try block. Any failure, including a write error,
        /// becomes a warning, and CsvPath and CsvRowCount keep their previous values.
        /// </summary>
        private void CreateCsvReport(
            string modelPath,
            IEnumerable<LiraDirectShapeInfo> shapeInfos,
            LiraReinforcementReadResult reinforcement,
            LiraDirectShapeResultData analysisResults,
            bool writeBarReinforcement,
            bool writePlateReinforcement,
            bool writeSections,
            bool writeForces,
            bool writeForceExtrema,
            bool writeRsu,
            bool writeRsuExtrema,
            bool writeRsn,
            bool writeRsnExtrema,
            LiraResultsWriteReport report)
        {
            try
            {
                // When any analysis flag is set every shape passes the filter. Otherwise only
                // shapes whose kind matches a requested reinforcement type remain. Sorting by
                // element number and then Revit id keeps shapes that share a number next to each
                // other.
                List<LiraDirectShapeInfo> orderedInfos = shapeInfos
                    .Where(info => ShouldRequestResults(
                        info,
                        writeBarReinforcement,
                        writePlateReinforcement,
                        writeSections,
                        writeForces,
                        writeForceExtrema,
                        writeRsu,
                        writeRsuExtrema,
                        writeRsn,
                        writeRsnExtrema))
                    .OrderBy(info => info.ElementNumber)
                    .ThenBy(info => info.ElementId.ValueToLong())
                    .ToList();

                List<string> rows = new List<string>();
                // Header order must match the order in which cells are appended below, flag by
                // flag. Forces add two columns, and plate reinforcement adds one column per
                // configured parameter name.
                List<string> header = new List<string>
                {
                    "LiraFile",
                    "RevitElementId",
                    "View",
                    "Kind",
                    "Lira.Элемент"
                };
                if (writeBarReinforcement)
                    header.Add("Lira.Арматура в стержнях");
                if (writePlateReinforcement)
                    header.AddRange(LiraResultParameterNames.PlateReinforcementValues);
                if (writeSections)
                    header.Add("Lira.Сечения");
                if (writeForces)
                {
                    header.Add("Lira.Усилия");
                    header.Add("Lira.Загружения");
                }
                if (writeForceExtrema)
                    header.Add("Lira.Усилия max/min");
                if (writeRsu)
                    header.Add("Lira.РСУ");
                if (writeRsuExtrema)
                    header.Add("Lira.РСУ max/min");
                if (writeRsn)
                    header.Add("Lira.РСН");
                if (writeRsnExtrema)
                    header.Add("Lira.РСН max/min");
                header.Add("Status");
                // The header goes through the same escaping as data rows, so names containing
                // separators stay one column.
                rows.Add(JoinCsv(header));

                foreach (LiraDirectShapeInfo info in orderedInfos)
                {
                    // The first five cells mirror the fixed header columns: source path, Revit id,
                    // view name, kind, and element number.
                    List<string> cells = new List<string>
                    {
                        modelPath,
                        info.ElementId.ValueToLong().ToString(CultureInfo.InvariantCulture),
                        _view.Name,
                        info.Kind.ToString(),
                        info.ElementNumber.ToString(CultureInfo.InvariantCulture)
                    };

                    // Statuses collect one note per missing group and end in the last column,
                    // joined by '|', or as OK when none were added.
                    List<string> statuses = new List<string>();
                    if (writeBarReinforcement)
                    {
                        string barValue;
                        // Plate shapes never get a bar value even if one exists for their number.
                        // A Plate shape gets an empty cell without a status, while Bar and Unknown
                        // shapes are marked as missing bar data.
                        if (info.Kind != LiraDirectShapeKind.Plate
                            && reinforcement.BarValues.TryGetValue(info.ElementNumber, out barValue))
                        {
                            cells.Add(barValue);
                        }
                        else
                        {
                            cells.Add(string.Empty);
                            if (info.Kind == LiraDirectShapeKind.Bar
                                || info.Kind == LiraDirectShapeKind.Unknown)
                            {
                                statuses.Add("No bar data");
                            }
                        }
                    }

                    if (writePlateReinforcement)
                    {
                        PlateReinforcementValues plateValues = null;
                        // Mirrors the bar rule: Bar shapes never take plate values, so
                        // hasPlateValues is false for them and plateValues stays null.
                        bool hasPlateValues = info.Kind != LiraDirectShapeKind.Bar
                            && reinforcement.PlateValues.TryGetValue(info.ElementNumber, out plateValues);

                        foreach (string parameterName in LiraResultParameterNames.PlateReinforcementValues)
                        {
                            double value;
                            // Each configured name is looked up on its own. A name missing from an
                            // existing set leaves an empty cell without adding a status. Values
                            // use G9 invariant formatting, so 0.1 is written as 0.1 with a dot.
                            if (hasPlateValues && plateValues.Values.TryGetValue(parameterName, out value))
                                cells.Add(value.ToString("G9", CultureInfo.InvariantCulture));
                            else
                                cells.Add(string.Empty);
                        }

                        if (!hasPlateValues
                            && (info.Kind == LiraDirectShapeKind.Plate
                                || info.Kind == LiraDirectShapeKind.Unknown))
                        {
                            statuses.Add("No plate data");
                        }
                    }

                    if (writeSections)
                    {
                        AddCsvStringResult(
                            cells,
                            statuses,
                            analysisResults.SectionValues,
                            info.ElementNumber,
                            "No section data");
                    }

                    if (writeForces)
                    {
                        AddCsvStringResult(
                            cells,
                            statuses,
                            analysisResults.ForceValues,
                            info.ElementNumber,
                            "No force data");
                        // The load-case column has no status of its own. It is empty when the
                        // force reader gave no load cases for the element.
                        string loadCaseValue;
                        cells.Add(analysisResults.LoadCaseValues.TryGetValue(info.ElementNumber, out loadCaseValue)
                            ? loadCaseValue
                            : string.Empty);
                    }

                    if (writeForceExtrema)
                    {
                        AddCsvStringResult(
                            cells,
                            statuses,
                            analysisResults.ForceExtremaValues,
                            info.ElementNumber,
                            "No force max/min data");
                    }

                    if (writeRsu)
                    {
                        AddCsvStringResult(
                            cells,
                            statuses,
                            analysisResults.RsuValues,
                            info.ElementNumber,
                            "No RSU data");
                    }

                    if (writeRsuExtrema)
                    {
                        AddCsvStringResult(
                            cells,
                            statuses,
                            analysisResults.RsuExtremaValues,
                            info.ElementNumber,
                            "No RSU max/min data");
                    }

                    if (writeRsn)
                    {
                        AddCsvStringResult(
                            cells,
                            statuses,
                            analysisResults.RsnValues,
                            info.ElementNumber,
                            "No RSN data");
                    }

                    if (writeRsnExtrema)
                    {
                        AddCsvStringResult(
                            cells,
                            statuses,
                            analysisResults.RsnExtremaValues,
                            info.ElementNumber,
                            "No RSN max/min data");
                    }

                    // Example: missing section and RSU data give the status "No section data|No
                    // RSU data". A complete row gives "OK".
                    if (statuses.Count == 0)
                        statuses.Add("OK");
                    cells.Add(string.Join("|", statuses));

                    rows.Add(JoinCsv(cells));
                }

                // The path is computed only after all rows are built, so an exception there still
                // falls into the warning catch.
                string reportPath = GetCsvReportPath(modelPath);
                // UTF8Encoding(true) writes a byte-order mark before the first row. Any existing
                // file at the same path is overwritten.
                File.WriteAllLines(reportPath, rows.ToArray(), new System.Text.UTF8Encoding(true));
                report.CsvPath = reportPath;
                // The count excludes the header row.
                report.CsvRowCount = orderedInfos.Count;
            }
            catch (Exception exception)
            {
                report.AddWarning("CSV report was not created: " + exception.Message);
            }
        }

        /// <summary>
        /// For a folder, the CSV goes inside that folder and is named after it. For a file, it goes
        /// beside the file and is named after the file without its extension. Example:
        /// C:\calc\frame.lir with view "Level 1" gives C:\calc\frame_visible-results_Level 1_
        /// followed by a local yyyyMMdd_HHmmss timestamp and .csv.
        /// </summary>
        private string GetCsvReportPath(string modelPath)
        {
            bool modelPathIsFolder = Directory.Exists(modelPath);
            string modelDirectory = modelPathIsFolder
                ? modelPath
                : Path.GetDirectoryName(modelPath);
            // When the path has no directory part, the desktop folder is used instead.
            if (string.IsNullOrWhiteSpace(modelDirectory))
                modelDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

            string modelName = modelPathIsFolder
                ? new DirectoryInfo(modelPath).Name
                : Path.GetFileNameWithoutExtension(modelPath);
            string sheetName = SanitizeFileName(_view.Name);
            string fileName = SanitizeFileName(modelName)
                + "_visible-results_"
                + sheetName
                + "_"
                + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture)
                + ".csv";

            return Path.Combine(modelDirectory, fileName);
        }

        /// <summary>
        /// Replaces every character that is invalid in file names with an underscore and trims the
        /// result, so "A/B" becomes "A_B". Null or blank input becomes "view", even when the input
        /// is a model name.
        /// </summary>
        private static string SanitizeFileName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "view";

            string result = value;
            foreach (char invalidChar in Path.GetInvalidFileNameChars())
                result = result.Replace(invalidChar, '_');
            return result.Trim();
        }

        /// <summary>
        /// Uses semicolons as separators and escapes each cell on its own.
        /// </summary>
        private static string JoinCsv(IEnumerable<string> cells)
        {
            return string.Join(";", cells.Select(EscapeCsv));
        }

        /// <summary>
        /// Quotes a value only when it contains a semicolon, a quote or a line break, doubling
        /// inner quotes. So 5;6 becomes "5;6" and a"b becomes "a""b". Null becomes an empty cell.
        /// </summary>
        private static string EscapeCsv(string value)
        {
            if (value == null)
                return string.Empty;

            if (value.IndexOf(';') >= 0
                || value.IndexOf('"') >= 0
                || value.IndexOf('\r') >= 0
                || value.IndexOf('\n') >= 0)
            {
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            }

            return value;
        }

        /// <summary>
        /// Keeps only shapes with a valid positive element number, in input order. The dropped
        /// shapes later get the "metadata was not parsed" warning.
        /// </summary>
        private static List<LiraDirectShapeInfo> ReadShapeInfos(IEnumerable<DirectShape> shapes)
        {
            List<LiraDirectShapeInfo> result = new List<LiraDirectShapeInfo>();
            foreach (DirectShape shape in shapes)
            {
                LiraDirectShapeInfo info;
                if (TryReadShapeInfo(shape, out info))
                    result.Add(info);
            }

            return result;
        }

        /// <summary>
        /// Any analysis flag makes every shape relevant whatever its kind. Only with
        /// reinforcement-only requests does the kind filter apply.
        /// </summary>
        private static bool ShouldRequestResults(
            LiraDirectShapeInfo info,
            bool writeBarReinforcement,
            bool writePlateReinforcement,
            bool writeSections,
            bool writeForces,
            bool writeForceExtrema,
            bool writeRsu,
            bool writeRsuExtrema,
            bool writeRsn,
            bool writeRsnExtrema)
        {
            return writeSections
                || writeForces
                || writeForceExtrema
                || writeRsu
                || writeRsuExtrema
                || writeRsn
                || writeRsnExtrema
                || ShouldRequestReinforcement(info, writeBarReinforcement, writePlateReinforcement);
        }

        /// <summary>
        /// Bar and Plate shapes follow their own flag. Unknown shapes are included when either
        /// reinforcement flag is set, because their type cannot be ruled out.
        /// </summary>
        private static bool ShouldRequestReinforcement(
            LiraDirectShapeInfo info,
            bool writeBarReinforcement,
            bool writePlateReinforcement)
        {
            if (info.Kind == LiraDirectShapeKind.Bar)
                return writeBarReinforcement;
            if (info.Kind == LiraDirectShapeKind.Plate)
                return writePlateReinforcement;

            return writeBarReinforcement || writePlateReinforcement;
        }

        /// <summary>
        /// Always adds exactly one cell so columns stay aligned with the header. A present key with
        /// an empty string counts as found here, unlike the storage path, which treats blank values
        /// as missing.
        /// </summary>
        private static void AddCsvStringResult(
            ICollection<string> cells,
            ICollection<string> statuses,
            IReadOnlyDictionary<int, string> values,
            int elementNumber,
            string missingStatus)
        {
            string value;
            if (values.TryGetValue(elementNumber, out value))
            {
                cells.Add(value);
            }
            else
            {
                cells.Add(string.Empty);
                statuses.Add(missingStatus);
            }
        }

        /// <summary>
        /// Duplicates collapse in the set, so several shapes with the same number and kind produce
        /// one entry.
        /// </summary>
        private static HashSet<int> GetElementNumbers(IEnumerable<LiraDirectShapeInfo> shapeInfos, LiraDirectShapeKind kind)
        {
            return new HashSet<int>(
                shapeInfos
                    .Where(info => info.Kind == kind)
                    .Select(info => info.ElementNumber));
        }

        /// <summary>
        /// Fails only when the element number is missing or invalid. Kind detection never fails and
        /// falls back to Unknown.
        /// </summary>
        private static bool TryReadShapeInfo(DirectShape shape, out LiraDirectShapeInfo info)
        {
            info = null;
            int elementNumber;
            if (!TryReadElementNumber(shape, out elementNumber))
                return false;

            info = new LiraDirectShapeInfo(shape.Id, ReadShapeKind(shape), elementNumber);
            return true;
        }

        /// <summary>
        /// ApplicationDataId is checked first, and the Name is used only when that gives no answer.
        /// </summary>
        private static LiraDirectShapeKind ReadShapeKind(DirectShape shape)
        {
            string applicationDataId = shape.ApplicationDataId;
            if (!string.IsNullOrWhiteSpace(applicationDataId))
            {
                // At least three colon-separated parts are required, and the kind is the
                // second-to-last part. Example: "x:bar:15" splits into x, bar, 15 and gives Bar.
                // "a:b" has two parts and falls through to the name.
                string[] parts = applicationDataId.Split(':');
                if (parts.Length >= 3)
                {
                    string kind = parts[parts.Length - 2];
                    if (string.Equals(kind, "bar", StringComparison.OrdinalIgnoreCase))
                        return LiraDirectShapeKind.Bar;
                    if (string.Equals(kind, "plate", StringComparison.OrdinalIgnoreCase))
                        return LiraDirectShapeKind.Plate;
                }
            }

            // Substring match on the name. Because bar is tested first, a name containing both
            // words, such as "barplate", gives Bar.
            if (!string.IsNullOrWhiteSpace(shape.Name))
            {
                if (shape.Name.IndexOf("bar", StringComparison.OrdinalIgnoreCase) >= 0)
                    return LiraDirectShapeKind.Bar;
                if (shape.Name.IndexOf("plate", StringComparison.OrdinalIgnoreCase) >= 0)
                    return LiraDirectShapeKind.Plate;
            }

            return LiraDirectShapeKind.Unknown;
        }

        private static bool TryReadElementNumber(Element element, out int elementNumber)
        {
            elementNumber = 0;
            // The element number is read from a parameter looked up by its displayed name. A shape
            // without that parameter is skipped.
            Parameter parameter = element.LookupParameter("Lira.Элемент");
            if (parameter == null)
                return false;

            switch (parameter.StorageType)
            {
                // Zero and negative numbers are rejected for every storage type.
                case StorageType.Integer:
                    elementNumber = parameter.AsInteger();
                    return elementNumber > 0;
                case StorageType.Double:
                    // Math.Round uses banker's rounding, so 12.5 becomes 12 and 13.5 becomes 14.
                    elementNumber = (int)Math.Round(parameter.AsDouble());
                    return elementNumber > 0;
                case StorageType.String:
                    // NumberStyles.Integer accepts surrounding whitespace and a sign but not
                    // decimals, so "12.0" fails while " 12 " parses.
                    return int.TryParse(
                               parameter.AsString(),
                               NumberStyles.Integer,
                               CultureInfo.InvariantCulture,
                               out elementNumber)
                           && elementNumber > 0;
                // ElementId and other storage types are never treated as element numbers.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Writes each requested result group in its own try block, so one failing group does not
        /// stop the rest. Missing data leaves the existing stored entity untouched and adds a
        /// missing note. The element is reported as having no values only if something was
        /// attempted and nothing was written.
        /// </summary>
        private static void WriteExtensibleStorage(
            Element shape,
            LiraDirectShapeInfo info,
            string modelPath,
            LiraReinforcementReadResult reinforcement,
            LiraDirectShapeResultData analysisResults,
            bool writeBarReinforcement,
            bool writePlateReinforcement,
            bool writeSections,
            bool writeForces,
            bool writeForceExtrema,
            bool writeRsu,
            bool writeRsuExtrema,
            bool writeRsn,
            bool writeRsnExtrema,
            LiraResultsWriteReport report)
        {
            string elementKind = info.Kind.ToString();
            bool attemptedStorageWrite = false;
            bool wroteStorageEntity = false;

            // Reinforcement is attempted only when the shape's kind matches a requested
            // reinforcement flag, the same rule the CSV and the COM request use.
            if (ShouldRequestReinforcement(info, writeBarReinforcement, writePlateReinforcement))
            {
                attemptedStorageWrite = true;
                try
                {
                    LiraReinforcementStorageValues storageValues;
                    // The return value is ignored because a miss leaves storageValues null, which
                    // the next check handles.
                    reinforcement.StorageValues.TryGetValue(info.ElementNumber, out storageValues);
                    // An entry with no values counts as missing, so an empty result never replaces
                    // existing stored reinforcement.
                    if (storageValues == null || storageValues.Values == null || storageValues.Values.Count == 0)
                    {
                        report.AddMissing(
                            "Element " + info.ElementNumber.ToString(CultureInfo.InvariantCulture)
                            + ": reinforcement was not found; existing stored data was preserved.");
                    }
                    else if (LiraExtensibleStorageService.ReplaceReinforcement(
                                 shape,
                                 info.ElementNumber,
                                 storageValues.ElementKind ?? elementKind,
                                 modelPath,
                                 storageValues.Values))
                    {
                        report.ReinforcementEntitiesWritten++;
                        wroteStorageEntity = true;
                    }
                }
                catch (Exception exception)
                {
                    AddStorageWarning(report, info.ElementNumber, "Lira.Reinforcement", exception);
                }
            }

            if (writeSections)
            {
                attemptedStorageWrite = true;
                try
                {
                    string sectionValue;
                    // A blank string counts as missing, so it never overwrites earlier stored
                    // sections.
                    if (!analysisResults.SectionValues.TryGetValue(info.ElementNumber, out sectionValue)
                        || string.IsNullOrWhiteSpace(sectionValue))
                    {
                        report.AddMissing(
                            "Element " + info.ElementNumber.ToString(CultureInfo.InvariantCulture)
                            + ": section was not found; existing stored data was preserved.");
                    }
                    else if (LiraExtensibleStorageService.ReplaceSections(
                                 shape,
                                 info.ElementNumber,
                                 elementKind,
                                 modelPath,
                                 sectionValue))
                    {
                        report.SectionEntitiesWritten++;
                        wroteStorageEntity = true;
                    }
                }
                catch (Exception exception)
                {
                    AddStorageWarning(report, info.ElementNumber, "Lira.Sections", exception);
                }
            }

            if (writeForces)
            {
                attemptedStorageWrite = true;
                try
                {
                    string forceValue;
                    if (!analysisResults.ForceValues.TryGetValue(info.ElementNumber, out forceValue)
                        || string.IsNullOrWhiteSpace(forceValue))
                    {
                        report.AddMissing(
                            "Element " + info.ElementNumber.ToString(CultureInfo.InvariantCulture)
                            + ": load-case forces were not found; existing stored data was preserved.");
                    }
                    else
                    {
                        string loadCaseValue;
                        // Load cases are optional. When the reader has none for the element, null
                        // is passed along with the forces.
                        analysisResults.LoadCaseValues.TryGetValue(info.ElementNumber, out loadCaseValue);
                        if (LiraExtensibleStorageService.ReplaceForces(
                                shape,
                                info.ElementNumber,
                                elementKind,
                                modelPath,
                                forceValue,
                                loadCaseValue))
                        {
                            report.ForceEntitiesWritten++;
                            wroteStorageEntity = true;
                        }
                    }
                }
                catch (Exception exception)
                {
                    AddStorageWarning(report, info.ElementNumber, "Lira.Forces", exception);
                }
            }

            if (writeForceExtrema)
            {
                attemptedStorageWrite = true;
                try
                {
                    string forceExtremaValue;
                    if (!analysisResults.ForceExtremaValues.TryGetValue(info.ElementNumber, out forceExtremaValue)
                        || string.IsNullOrWhiteSpace(forceExtremaValue))
                    {
                        report.AddMissing(
                            "Element " + info.ElementNumber.ToString(CultureInfo.InvariantCulture)
                            + ": force max/min values were not found; existing stored data was preserved.");
                    }
                    else if (LiraExtensibleStorageService.ReplaceForceExtrema(
                                 shape,
                                 info.ElementNumber,
                                 elementKind,
                                 modelPath,
                                 forceExtremaValue))
                    {
                        report.ForceExtremaEntitiesWritten++;
                        wroteStorageEntity = true;
                    }
                }
                catch (Exception exception)
                {
                    AddStorageWarning(report, info.ElementNumber, "Lira.ForceExtrema", exception);
                }
            }

            if (writeRsu)
            {
                attemptedStorageWrite = true;
                // The |= on bool always calls WriteCombinationPayload and keeps an earlier true,
                // so a later group that fails cannot clear a success.
                wroteStorageEntity |= WriteCombinationPayload(
                    shape,
                    info,
                    modelPath,
                    analysisResults.RsuValues,
                    "RSU",
                    "Lira.RSU",
                    LiraExtensibleStorageService.ReplaceRsu,
                    () => report.RsuEntitiesWritten++,
                    report);
            }

            if (writeRsuExtrema)
            {
                attemptedStorageWrite = true;
                wroteStorageEntity |= WriteCombinationPayload(
                    shape,
                    info,
                    modelPath,
                    analysisResults.RsuExtremaValues,
                    "RSU max/min",
                    "Lira.RSUExtrema",
                    LiraExtensibleStorageService.ReplaceRsuExtrema,
                    () => report.RsuExtremaEntitiesWritten++,
                    report);
            }

            if (writeRsn)
            {
                attemptedStorageWrite = true;
                wroteStorageEntity |= WriteCombinationPayload(
                    shape,
                    info,
                    modelPath,
                    analysisResults.RsnValues,
                    "RSN",
                    "Lira.RSN",
                    LiraExtensibleStorageService.ReplaceRsn,
                    () => report.RsnEntitiesWritten++,
                    report);
            }

            if (writeRsnExtrema)
            {
                attemptedStorageWrite = true;
                wroteStorageEntity |= WriteCombinationPayload(
                    shape,
                    info,
                    modelPath,
                    analysisResults.RsnExtremaValues,
                    "RSN max/min",
                    "Lira.RSNExtrema",
                    LiraExtensibleStorageService.ReplaceRsnExtrema,
                    () => report.RsnExtremaEntitiesWritten++,
                    report);
            }

            // Shapes where every attempted group was missing or failed are listed by Revit id.
            if (attemptedStorageWrite && !wroteStorageEntity)
                report.AddElementWithoutValues(shape.Id.ValueToLong());
        }

        /// <summary>
        /// Shared path for the four combination groups. The replace delegate takes the element,
        /// element number, kind text, source path and payload and reports success. The
        /// incrementWritten callback lets one helper bump a different report counter for each
        /// group. Returns true only when replace succeeded.
        /// </summary>
        private static bool WriteCombinationPayload(
            Element shape,
            LiraDirectShapeInfo info,
            string modelPath,
            IReadOnlyDictionary<int, string> values,
            string displayName,
            string entityName,
            Func<Element, int, string, string, string, bool> replace,
            Action incrementWritten,
            LiraResultsWriteReport report)
        {
            try
            {
                string payload;
                // A missing key or a blank payload adds a note saying existing data was kept, and
                // no write is attempted.
                if (!values.TryGetValue(info.ElementNumber, out payload) || string.IsNullOrWhiteSpace(payload))
                {
                    report.AddMissing(
                        "Element " + info.ElementNumber.ToString(CultureInfo.InvariantCulture)
                        + ": " + displayName + " values were not found; existing stored data was preserved.");
                    return false;
                }

                // Unlike reinforcement, the kind passed here always comes from the shape's parsed
                // metadata.
                if (replace(shape, info.ElementNumber, info.Kind.ToString(), modelPath, payload))
                {
                    incrementWritten();
                    return true;
                }

                // When replace returns false, the note omits the preserved-data wording used for
                // the earlier miss.
                report.AddMissing(
                    "Element " + info.ElementNumber.ToString(CultureInfo.InvariantCulture)
                    + ": " + displayName + " values were not found.");
            }
            catch (Exception exception)
            {
                AddStorageWarning(report, info.ElementNumber, entityName, exception);
            }

            return false;
        }

        /// <summary>
        /// Example message: "Element 12: Extensible Storage Lira.Sections failed: " followed by the
        /// exception message.
        /// </summary>
        private static void AddStorageWarning(
            LiraResultsWriteReport report,
            int elementNumber,
            string entityName,
            Exception exception)
        {
            report.AddWarning(
                "Element " + elementNumber.ToString(CultureInfo.InvariantCulture)
                + ": Extensible Storage " + entityName + " failed: " + exception.Message);
        }

        /// <summary>
        /// Immutable link between a Revit element id, the parsed kind and the LIRA element number.
        /// It is the unit that filtering, grouping, storage writes and CSV rows all work on.
        /// </summary>
        private sealed class LiraDirectShapeInfo
        {
            public LiraDirectShapeInfo(ElementId elementId, LiraDirectShapeKind kind, int elementNumber)
            {
                ElementId = elementId;
                Kind = kind;
                ElementNumber = elementNumber;
            }

            public ElementId ElementId { get; }
            public LiraDirectShapeKind Kind { get; }
            public int ElementNumber { get; }
        }

        /// <summary>
        /// Unknown is listed first, so it is also the enum's default value. It covers shapes whose
        /// metadata names neither bar nor plate.
        /// </summary>
        private enum LiraDirectShapeKind
        {
            Unknown,
            Bar,
            Plate
        }
    }
}
