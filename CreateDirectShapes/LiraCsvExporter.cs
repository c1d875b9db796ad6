/*
 * Reads a LIRA model through LiraModelReader and the result readers, keeps bar and plate elements
 * that pass the kind, orientation and elevation filters in the options, and builds in-memory
 * tables for each requested data block. Export checks the options first, then has
 * CreateExportFiles build every file's tables before any output directory or file is touched. Each
 * file's tables are rounded to RoundingStep and written under a name made by CreateDataOutputPath
 * from the model path and a block suffix. A shared LiraCsvExportReport collects counts, warnings
 * and written paths along the way. GetPlannedOutputPaths uses the same suffix scheme to list file
 * paths without reading the model.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace CreateDirectShapes
{
    internal static partial class LiraCsvExporter
    {
        private const char CsvDelimiter = ';';
        private const int ExcelFileFormatXlsx = 51;
        private const int ExcelFileFormatXlsm = 52;
        private const int ExcelFileFormatXls = 56;
        private const int XlsMaxRowCount = 65536;
        private const int XlsMaxColumnCount = 256;
        private const int OpenXmlMaxRowCount = 1048576;
        private const int OpenXmlMaxColumnCount = 16384;
        /// <summary>
        /// Used for elevation bounds in metres, and also as the minimum length that a bar direction
        /// or a plate cross product must exceed before it counts as non-degenerate.
        /// </summary>
        private const double ElevationToleranceMeters = 1e-9;
        /// <summary>
        /// Applied to unitless direction ratios, so it acts as a bound on the sine or cosine of the
        /// tilt; for example, a bar whose rise is 0.0000005 of its length still counts as
        /// horizontal.
        /// </summary>
        private const double OrientationTolerance = 1e-6;
        private const int ReinforcementRequestBatchSize = 50;
        private const int MaxConsecutiveSingleReinforcementFailures = 5;
        private const int DefaultDesignOption = 1;
        private const int DefaultSymmetric = 0;
        private const string SectionColumnName = "Сечение";
        private const string SectionHeightColumnName = "Высота";
        private const string SectionWidthColumnName = "Ширина";

        /// <summary>
        /// Throws before any reading or writing if the options are inconsistent, then builds all
        /// files and writes them one by one, returning the filled report.
        /// </summary>
        public static LiraCsvExportReport Export(LiraCsvExportOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }

            if (string.IsNullOrWhiteSpace(options.ModelPath))
            {
                throw new ArgumentException("LIRA model path is empty.", nameof(options));
            }

            // The group and orientation checks only apply when RequiresElementTypeSelection says
            // the chosen blocks depend on element filtering; node-level blocks alone can pass with
            // no group selected.
            if (!options.IncludeBars
                && !options.IncludePlates
                && RequiresElementTypeSelection(options))
            {
                throw new InvalidOperationException("Select at least one element group.");
            }

            if (!options.IncludeHorizontal
                && !options.IncludeVertical
                && RequiresElementTypeSelection(options))
            {
                throw new InvalidOperationException("Select at least one element orientation.");
            }

            if (string.IsNullOrWhiteSpace(options.OutputDirectory))
            {
                throw new InvalidOperationException("Output directory is empty.");
            }

            // Receives the extension value; TryGetExportFileFormat decides whether it maps to a
            // known format.
            if (!IsSupportedOutputExtension(options.OutputExtension))
            {
                throw new InvalidOperationException(
                    "Unsupported export format: " + options.OutputExtension);
            }

            if (!options.ExportElements
                && !options.ExportNodes
                && !options.ExportSections
                && !options.ExportDisplacements
                && !options.ExportVibrationPeriods
                && !options.ExportVibrationModeShapes
                && !options.ExportInertialForces
                && !options.ExportMassWeightDistribution
                && !options.ExportForces
                && !options.ExportForceExtrema
                && !options.ExportRsu
                && !options.ExportRsuExtrema
                && !options.ExportRsn
                && !options.ExportRsnExtrema
                && !options.ExportBarReinforcement
                && !options.ExportPlateReinforcement)
            {
                throw new InvalidOperationException("Select at least one data block to export.");
            }

            // RoundingStep is a decimal step passed to ApplyRounding for every table, so zero or
            // negative values are rejected here.
            if (options.RoundingStep <= 0m)
            {
                throw new InvalidOperationException("Шаг округления должен быть больше нуля.");
            }

            // Bounds are only checked when filtering is on; equal minimum and maximum are allowed
            // and select a single level within ElevationToleranceMeters.
            if (options.FilterByElevation
                && (double.IsNaN(options.MinimumElevationMeters)
                    || double.IsInfinity(options.MinimumElevationMeters)
                    || double.IsNaN(options.MaximumElevationMeters)
                    || double.IsInfinity(options.MaximumElevationMeters)
                    || options.MinimumElevationMeters
                        > options.MaximumElevationMeters))
            {
                throw new InvalidOperationException("Задан некорректный диапазон отметок.");
            }

            // The absolute path is both the report key and the base for every output file name, so
            // relative and absolute inputs give the same names.
            string fullModelPath = Path.GetFullPath(options.ModelPath);
            var report = new LiraCsvExportReport(fullModelPath);
            // All model reading happens here, before the output directory exists, so a read
            // failure leaves no directory or partial files behind.
            var exportFiles = RunStage(
                "подготовка данных выгрузки",
                () => CreateExportFiles(fullModelPath, options, report));

            Directory.CreateDirectory(Path.GetFullPath(options.OutputDirectory));
            foreach (LiraExportFile exportFile in exportFiles)
            {
                IReadOnlyList<LiraExportTable> exportTables = exportFile.Tables;
                // Rounding is applied per file just before writing, after all report counters were
                // already taken from the unrounded tables.
                ApplyRounding(exportTables, options.RoundingStep);

                string dataOutputPath = CreateDataOutputPath(
                    fullModelPath,
                    options,
                    exportFile.FileNameSuffix);
                RunStage(
                    "запись файла " + Path.GetFileName(dataOutputPath),
                    () => WriteTables(dataOutputPath, exportTables));
                // A path is recorded only after WriteTables returns, so the report lists just the
                // files written before any failure.
                report.AddOutputPath(dataOutputPath);
            }

            return report;
        }

        /// <summary>
        /// Builds a name as sanitized model name, underscore, local time in yyyyMMdd_HHmmss, then
        /// extension; for example, model "Frame" with "xlsx" gives "Frame_&lt;timestamp&gt;.xlsx".
        /// </summary>
        public static string CreateDefaultFileName(string modelName, string extension)
        {
            string safeName = SanitizeFileName(modelName);
            // Falls back to "lira" when sanitizing leaves nothing usable.
            if (string.IsNullOrWhiteSpace(safeName))
            {
                safeName = "lira";
            }

            if (string.IsNullOrWhiteSpace(extension))
            {
                extension = ".csv";
            }

            // Adds a leading dot so callers may pass "csv" or ".csv".
            if (!extension.StartsWith(".", StringComparison.Ordinal))
            {
                extension = "." + extension;
            }

            return safeName
                + "_"
                + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture)
                + extension;
        }

        /// <summary>
        /// Strips the ".csv" added below, leaving name plus timestamp; calls made in different
        /// seconds return different bases.
        /// </summary>
        public static string CreateDefaultFileNameBase(string modelName)
        {
            return Path.GetFileNameWithoutExtension(
                CreateDefaultFileName(modelName, ".csv"));
        }

        public static bool IsSupportedOutputExtension(string outputPath)
        {
            LiraExportFileFormat format;
            return TryGetExportFileFormat(outputPath, out format);
        }

        /// <summary>
        /// Any recognized format other than Csv counts as Excel; this choice later decides whether
        /// extrema blocks become several tables or one combined table.
        /// </summary>
        public static bool IsExcelOutputExtension(string outputPath)
        {
            LiraExportFileFormat format;
            return TryGetExportFileFormat(outputPath, out format)
                && format != LiraExportFileFormat.Csv;
        }

        /// <summary>
        /// Lists the paths Export would produce, using the same suffixes and CreateDataOutputPath,
        /// without reading the model or checking the options; element-kind suffixes come first,
        /// bars then plates, followed by the node-level blocks.
        /// </summary>
        public static IReadOnlyList<string> GetPlannedOutputPaths(LiraCsvExportOptions options)
        {
            string modelPath = Path.GetFullPath(options.ModelPath);
            var dataFileSuffixes = new List<string>();
            AddPlannedFileSuffixes(
                dataFileSuffixes,
                options,
                LiraElementKind.Bar);
            AddPlannedFileSuffixes(
                dataFileSuffixes,
                options,
                LiraElementKind.Plate);
            if (options.ExportDisplacements)
            {
                dataFileSuffixes.Add("Перемещения");
            }
            if (options.ExportVibrationPeriods)
            {
                dataFileSuffixes.Add("Периоды колебаний");
            }
            if (options.ExportVibrationModeShapes)
            {
                dataFileSuffixes.Add("Формы колебаний");
            }
            if (options.ExportInertialForces)
            {
                dataFileSuffixes.Add("Инерционные силы");
            }
            if (options.ExportMassWeightDistribution)
            {
                dataFileSuffixes.Add("Распределения весов масс");
            }

            return dataFileSuffixes.Select(suffix => CreateDataOutputPath(
                modelPath,
                options,
                suffix)).ToList();
        }

        /// <summary>
        /// Adds the per-kind suffixes in the same order CreateExportFiles adds files for one kind.
        /// </summary>
        private static void AddPlannedFileSuffixes(
            ICollection<string> suffixes,
            LiraCsvExportOptions options,
            LiraElementKind kind)
        {
            // && binds tighter than ||, so this reads as (bar and bars excluded) or (plate and
            // plates excluded).
            if (kind == LiraElementKind.Bar && !options.IncludeBars
                || kind == LiraElementKind.Plate && !options.IncludePlates)
            {
                return;
            }

            string typeName = GetElementTypeName(kind);
            if (options.ExportElements)
            {
                suffixes.Add(typeName + "_Элементы");
            }
            if (options.ExportNodes)
            {
                suffixes.Add(typeName + "_Узлы");
            }
            if (options.ExportSections)
            {
                suffixes.Add(typeName + "_Сечение");
            }
            // Reinforcement has a separate flag per kind, unlike the other blocks, which share one
            // flag for both kinds.
            if (kind == LiraElementKind.Bar && options.ExportBarReinforcement
                || kind == LiraElementKind.Plate && options.ExportPlateReinforcement)
            {
                suffixes.Add(typeName + "_Арматура");
            }
            if (options.ExportForces)
            {
                suffixes.Add(typeName + "_Усилия");
            }
            if (options.ExportForceExtrema)
            {
                suffixes.Add(typeName + "_Усилия max-min");
            }
            if (options.ExportRsu)
            {
                suffixes.Add(typeName + "_РСУ");
            }
            if (options.ExportRsuExtrema)
            {
                suffixes.Add(typeName + "_РСУ max-min");
            }
            if (options.ExportRsn)
            {
                suffixes.Add(typeName + "_РСН");
            }
            if (options.ExportRsnExtrema)
            {
                suffixes.Add(typeName + "_РСН max-min");
            }
        }

        /// <summary>
        /// Reads geometry once, filters elements once, reads sections at most once, then for each
        /// selected kind adds files in a fixed block order; node-level result blocks follow after
        /// the kind loop.
        /// </summary>
        private static IReadOnlyList<LiraExportFile> CreateExportFiles(
            string modelPath,
            LiraCsvExportOptions options,
            LiraCsvExportReport report)
        {
            var exportFiles = new List<LiraExportFile>();

            LiraModelData model = RunStage(
                "чтение геометрии схемы ЛИРА",
                () => LiraModelReader.Read(modelPath, options.ExportElements));
            // Counts every element read, before any filtering.
            report.ElementsRead = model.Elements.Count;

            List<LiraSelectedElement> selectedElements = GetSelectedElements(
                model,
                options,
                report);
            // These counts are the numbers of filtered elements per kind and are set whether or
            // not an element table is exported.
            report.BarRowsWritten = selectedElements.Count(
                element => element.Kind == LiraElementKind.Bar);
            report.PlateRowsWritten = selectedElements.Count(
                element => element.Kind == LiraElementKind.Plate);

            // Stays null when sections are not requested; it is only passed on inside the
            // ExportSections branch below.
            LiraSectionData sections = options.ExportSections
                ? RunStage(
                    "чтение сечений схемы ЛИРА",
                    () => LiraModelReader.ReadSections(modelPath))
                : null;

            foreach (LiraElementKind kind in GetSelectedElementKinds(options))
            {
                List<LiraSelectedElement> typeElements = selectedElements
                    .Where(element => element.Kind == kind)
                    .ToList();
                // The set of selected element numbers for this kind limits each result reader to
                // the same elements that appear in the element tables.
                HashSet<int> familyElementNumbers = new HashSet<int>(
                    typeElements.Select(element => element.Element.Number));
                string typeName = GetElementTypeName(kind);

                if (options.ExportElements)
                {
                    LiraExportTable elementsTable = CreateElementsExportTable(
                        typeElements,
                        model.ElementCharacteristics);
                    // Accumulated with += because the loop runs once per kind and both kinds add
                    // to the same counter.
                    report.ElementCharacteristicRowsWritten += elementsTable.Rows.Count;
                    exportFiles.Add(new LiraExportFile(
                        typeName + "_Элементы",
                        elementsTable));
                }

                if (options.ExportNodes)
                {
                    exportFiles.Add(new LiraExportFile(
                        typeName + "_Узлы",
                        CreateNodesExportTable(typeElements, model.Nodes)));
                }

                if (options.ExportSections)
                {
                    LiraExportTable sectionsTable = CreateSectionsExportTable(
                        typeElements,
                        sections,
                        kind);
                    report.SectionRowsWritten += sectionsTable.Rows.Count;
                    exportFiles.Add(new LiraExportFile(
                        typeName + "_Сечение",
                        sectionsTable));
                }

                bool exportReinforcement =
                    kind == LiraElementKind.Bar && options.ExportBarReinforcement
                    || kind == LiraElementKind.Plate && options.ExportPlateReinforcement;
                if (exportReinforcement)
                {
                    // The same set and kind are passed as for the other blocks; the final argument
                    // is null here.
                    LiraReinforcementExportData reinforcementData = RunStage(
                        "чтение подобранного армирования " + typeName,
                        () => ReadReinforcementData(
                            modelPath,
                            options,
                            familyElementNumbers,
                            report,
                            kind,
                            null));
                    exportFiles.Add(new LiraExportFile(
                        typeName + "_Арматура",
                        CreateReinforcementExportTable(reinforcementData)));
                }

                // One read serves both the full force table and the extrema table; includeBars and
                // its negation select exactly one family per pass.
                if (options.ExportForces || options.ExportForceExtrema)
                {
                    bool includeBars = kind == LiraElementKind.Bar;
                    LiraForcesExportData forcesData = RunStage(
                        "чтение усилий " + typeName,
                        () => LiraLoadCaseForcesReader.Read(
                            modelPath,
                            familyElementNumbers,
                            includeBars,
                            !includeBars));
                    report.ForceRowsWritten += forcesData.RowCount;
                    // Keeps the largest load-case count seen across kinds instead of summing over
                    // the kind loop.
                    report.LoadCasesRead = Math.Max(
                        report.LoadCasesRead,
                        forcesData.LoadCaseCount);

                    if (options.ExportForces)
                    {
                        exportFiles.Add(new LiraExportFile(
                            typeName + "_Усилия",
                            CreateForcesExportTable(forcesData)));
                    }

                    if (options.ExportForceExtrema)
                    {
                        // Excel output gets the list built by CreateForceExtremaExportTables,
                        // while CSV gets a one-element array holding a combined table; the report
                        // counts only the first table's rows, so the Count check covers an empty
                        // list.
                        IReadOnlyList<LiraExportTable> extremaTables =
                            IsExcelOutputExtension(options.OutputExtension)
                                ? CreateForceExtremaExportTables(forcesData)
                                : new[] { CreateCombinedForceExtremaExportTable(forcesData) };
                        if (extremaTables.Count > 0)
                        {
                            report.ForceExtremaRowsWritten += extremaTables[0].Rows.Count;
                        }

                        exportFiles.Add(new LiraExportFile(
                            typeName + "_Усилия max-min",
                            extremaTables));
                    }
                }

                // As with forces, one RSU read feeds both the full table and the extrema, with the
                // flags picking bars or plates for this kind.
                if (options.ExportRsu || options.ExportRsuExtrema)
                {
                    LiraForcesExportData rsuData = RunStage(
                        "чтение РСУ " + typeName,
                        () => LiraCombinationForcesReader.ReadRsu(
                            modelPath,
                            familyElementNumbers,
                            kind == LiraElementKind.Bar,
                            kind == LiraElementKind.Plate));
                    report.RsuRowsWritten += rsuData.RowCount;

                    if (options.ExportRsu)
                    {
                        exportFiles.Add(new LiraExportFile(
                            typeName + "_РСУ",
                            CreateForcesExportTable(rsuData, "РСУ")));
                    }

                    if (options.ExportRsuExtrema)
                    {
                        // Same Excel-versus-CSV split as the force extrema, with the combined CSV
                        // table titled by the block name.
                        IReadOnlyList<LiraExportTable> rsuExtremaTables =
                            IsExcelOutputExtension(options.OutputExtension)
                                ? CreateCombinationForceExtremaExportTables(rsuData)
                                : new[]
                                {
                                    CreateCombinedCombinationForceExtremaExportTable(
                                        rsuData,
                                        "РСУ max-min")
                                };
                        if (rsuExtremaTables.Count > 0)
                        {
                            report.RsuExtremaRowsWritten += rsuExtremaTables[0].Rows.Count;
                        }

                        exportFiles.Add(new LiraExportFile(
                            typeName + "_РСУ max-min",
                            rsuExtremaTables));
                    }
                }

                // The RSN block mirrors the RSU block, reading through ReadRsn instead.
                if (options.ExportRsn || options.ExportRsnExtrema)
                {
                    LiraForcesExportData rsnData = RunStage(
                        "чтение РСН " + typeName,
                        () => LiraCombinationForcesReader.ReadRsn(
                            modelPath,
                            familyElementNumbers,
                            kind == LiraElementKind.Bar,
                            kind == LiraElementKind.Plate));
                    report.RsnRowsWritten += rsnData.RowCount;

                    if (options.ExportRsn)
                    {
                        exportFiles.Add(new LiraExportFile(
                            typeName + "_РСН",
                            CreateForcesExportTable(rsnData, "РСН")));
                    }

                    if (options.ExportRsnExtrema)
                    {
                        IReadOnlyList<LiraExportTable> rsnExtremaTables =
                            IsExcelOutputExtension(options.OutputExtension)
                                ? CreateCombinationForceExtremaExportTables(rsnData)
                                : new[]
                                {
                                    CreateCombinedCombinationForceExtremaExportTable(
                                        rsnData,
                                        "РСН max-min")
                                };
                        if (rsnExtremaTables.Count > 0)
                        {
                            report.RsnExtremaRowsWritten += rsnExtremaTables[0].Rows.Count;
                        }

                        exportFiles.Add(new LiraExportFile(
                            typeName + "_РСН max-min",
                            rsnExtremaTables));
                    }
                }
            }

            if (options.ExportDisplacements)
            {
                // The node set follows the elevation filter only, not the group or orientation
                // filters, so it can contain nodes of elements left out of the element tables.
                HashSet<int> requestedNodes = GetDisplacementNodeNumbers(model, options);
                LiraNodeDisplacementsExportData displacements = RunStage(
                    "чтение перемещений",
                    () => LiraLoadCaseDisplacementsReader.Read(modelPath, requestedNodes));
                // Both the requested node set and the read data are passed, so the table is built
                // against the request rather than only what the reader returned.
                LiraExportTable displacementsTable =
                    CreateDisplacementsExportTable(requestedNodes, displacements);
                report.DisplacementRowsWritten += displacementsTable.Rows.Count;
                exportFiles.Add(new LiraExportFile("Перемещения", displacementsTable));
            }

            if (options.ExportVibrationPeriods)
            {
                LiraTabularExportData periods = RunStage(
                    "чтение периодов колебаний",
                    () => LiraVibrationResultsReader.ReadPeriods(modelPath));
                LiraExportTable periodsTable = CreateTabularExportTable(
                    "Периоды колебаний",
                    periods);
                report.VibrationPeriodRowsWritten += periodsTable.Rows.Count;
                // Reader warnings are copied into the report so they survive after the tabular
                // data is turned into a table.
                foreach (string warning in periods.Warnings)
                {
                    report.AddWarning(warning);
                }

                exportFiles.Add(new LiraExportFile("Периоды колебаний", periodsTable));
            }

            if (options.ExportVibrationModeShapes)
            {
                // Recomputed for each node-level block; with the same model and options every call
                // yields the same set.
                HashSet<int> requestedNodes = GetDisplacementNodeNumbers(model, options);
                LiraTabularExportData shapes = RunStage(
                    "чтение форм колебаний",
                    () => LiraVibrationResultsReader.ReadModeShapes(
                        modelPath,
                        requestedNodes));
                LiraExportTable shapesTable = CreateTabularExportTable(
                    "Формы колебаний",
                    shapes);
                report.VibrationModeShapeRowsWritten += shapesTable.Rows.Count;
                foreach (string warning in shapes.Warnings)
                {
                    report.AddWarning(warning);
                }

                exportFiles.Add(new LiraExportFile("Формы колебаний", shapesTable));
            }

            if (options.ExportInertialForces)
            {
                HashSet<int> requestedNodes = GetDisplacementNodeNumbers(model, options);
                LiraTabularExportData forces = RunStage(
                    "чтение инерционных сил",
                    () => LiraVibrationResultsReader.ReadInertialForces(
                        modelPath,
                        requestedNodes));
                LiraExportTable forcesTable = CreateTabularExportTable(
                    "Инерционные силы",
                    forces);
                report.InertialForceRowsWritten += forcesTable.Rows.Count;
                foreach (string warning in forces.Warnings)
                {
                    report.AddWarning(warning);
                }

                exportFiles.Add(new LiraExportFile("Инерционные силы", forcesTable));
            }

            if (options.ExportMassWeightDistribution)
            {
                HashSet<int> requestedNodes = GetDisplacementNodeNumbers(model, options);
                LiraTabularExportData distribution = RunStage(
                    "чтение распределения весов масс",
                    () => LiraVibrationResultsReader.ReadMassWeightDistribution(
                        modelPath,
                        requestedNodes));
                LiraExportTable distributionTable = CreateTabularExportTable(
                    "Распределения весов масс",
                    distribution);
                report.MassWeightDistributionRowsWritten += distributionTable.Rows.Count;
                foreach (string warning in distribution.Warnings)
                {
                    report.AddWarning(warning);
                }

                exportFiles.Add(new LiraExportFile(
                    "Распределения весов масс",
                    distributionTable));
            }

            // Sums rows over every table of every file, so multi-table extrema files count in full
            // here, unlike the per-block counters that use only the first table.
            report.RowsWritten = exportFiles.Sum(
                file => file.Tables.Sum(table => table.Rows.Count));
            return exportFiles;
        }

        /// <summary>
        /// Applies filters in a fixed order: unknown kinds are counted and skipped, excluded kinds
        /// are skipped silently, Other orientations are counted and skipped, excluded orientations
        /// are skipped silently, and the elevation test is last. Other orientations are therefore
        /// counted only for included kinds.
        /// </summary>
        private static List<LiraSelectedElement> GetSelectedElements(
            LiraModelData model,
            LiraCsvExportOptions options,
            LiraCsvExportReport report)
        {
            var selectedElements = new List<LiraSelectedElement>();

            foreach (LiraElementData element in model.Elements)
            {
                LiraElementKind kind = GetElementKind(element);
                if (kind == LiraElementKind.Unknown)
                {
                    report.UnknownElementsSkipped++;
                    continue;
                }

                if (!ShouldInclude(kind, options))
                {
                    continue;
                }

                LiraElementOrientation orientation = GetElementOrientation(
                    element,
                    kind,
                    model.Nodes);
                if (orientation == LiraElementOrientation.Other)
                {
                    report.OtherOrientationElementsSkipped++;
                    continue;
                }

                if (!ShouldIncludeOrientation(orientation, options))
                {
                    continue;
                }

                if (IsElementWithinElevationRange(
                    element,
                    model.Nodes,
                    options))
                {
                    selectedElements.Add(new LiraSelectedElement(element, kind));
                }
            }

            return selectedElements;
        }

        /// <summary>
        /// Collects the nodes of every element of known kind that passes the elevation filter; zero
        /// entries are dropped and the HashSet removes nodes shared by several elements.
        /// </summary>
        private static HashSet<int> GetDisplacementNodeNumbers(
            LiraModelData model,
            LiraCsvExportOptions options)
        {
            var nodes = new HashSet<int>();

            foreach (LiraElementData element in model.Elements)
            {
                if (GetElementKind(element) == LiraElementKind.Unknown)
                {
                    continue;
                }

                if (!IsElementWithinElevationRange(element, model.Nodes, options))
                {
                    continue;
                }

                foreach (int nodeNumber in element.NodeNumbers
                    .Where(number => number != 0))
                {
                    nodes.Add(nodeNumber);
                }
            }

            return nodes;
        }

        /// <summary>
        /// Returns true only if every distinct non-zero node exists and lies within the range plus
        /// tolerance; a missing node, or an element with no non-zero nodes, gives false.
        /// </summary>
        private static bool IsElementWithinElevationRange(
            LiraElementData element,
            IReadOnlyDictionary<int, LiraNodeData> nodes,
            LiraCsvExportOptions options)
        {
            if (!options.FilterByElevation)
            {
                return true;
            }

            bool hasDefinedNode = false;
            foreach (int nodeNumber in element.NodeNumbers
                .Where(number => number != 0)
                .Distinct())
            {
                LiraNodeData node;
                if (!nodes.TryGetValue(nodeNumber, out node))
                {
                    return false;
                }

                // Node points are in feet, the Revit internal length unit, and 0.3048 converts
                // them to metres; for example, Z = 10 ft gives 3.048 m, which passes a range of 0
                // to 3.048 m.
                double zMeters = node.Point.Z * 0.3048;
                if (zMeters < options.MinimumElevationMeters - ElevationToleranceMeters
                    || zMeters > options.MaximumElevationMeters + ElevationToleranceMeters)
                {
                    return false;
                }

                hasDefinedNode = true;
            }

            return hasDefinedNode;
        }

        /// <summary>
        /// Classifies an element by its distinct non-zero node points; a missing node makes the
        /// whole element Other.
        /// </summary>
        private static LiraElementOrientation GetElementOrientation(
            LiraElementData element,
            LiraElementKind kind,
            IReadOnlyDictionary<int, LiraNodeData> nodes)
        {
            var points = new List<XYZ>();
            foreach (int nodeNumber in element.NodeNumbers
                .Where(number => number != 0)
                .Distinct())
            {
                LiraNodeData node;
                if (!nodes.TryGetValue(nodeNumber, out node))
                {
                    return LiraElementOrientation.Other;
                }

                points.Add(node.Point);
            }

            if (kind == LiraElementKind.Bar)
            {
                // A bar needs exactly two distinct nodes; coincident end numbers or extra nodes
                // make it Other.
                if (points.Count != 2)
                {
                    return LiraElementOrientation.Other;
                }

                XYZ direction = points[1].Subtract(points[0]);
                double length = direction.GetLength();
                if (length <= ElevationToleranceMeters)
                {
                    return LiraElementOrientation.Other;
                }

                // The ratio is the sine of the bar's slope; for example, direction (3, 4, 0) gives
                // 0, so Horizontal, and (0, 0, 5) gives a horizontal ratio of 0, so Vertical.
                double verticalRatio = Math.Abs(direction.Z) / length;
                if (verticalRatio <= OrientationTolerance)
                {
                    return LiraElementOrientation.Horizontal;
                }

                // A bar along (3, 0, 4) has a vertical ratio of 0.8 and a horizontal ratio of 0.6,
                // so it passes neither test and becomes Other.
                double horizontalRatio = Math.Sqrt(
                    direction.X * direction.X + direction.Y * direction.Y) / length;
                return horizontalRatio <= OrientationTolerance
                    ? LiraElementOrientation.Vertical
                    : LiraElementOrientation.Other;
            }

            // Plates need at least three distinct points to define a plane; any other kind
            // reaching this point is Other.
            if (kind != LiraElementKind.Plate || points.Count < 3)
            {
                return LiraElementOrientation.Other;
            }

            XYZ normal = GetPlateNormal(points);
            if (normal == null)
            {
                return LiraElementOrientation.Other;
            }

            // A plate whose unit normal is near ±Z lies flat and counts as Horizontal; a normal
            // with almost no Z part means a wall-like plate, which counts as Vertical.
            double normalVerticality = Math.Abs(normal.Z);
            if (Math.Abs(1.0 - normalVerticality) <= OrientationTolerance)
            {
                return LiraElementOrientation.Horizontal;
            }

            return normalVerticality <= OrientationTolerance
                ? LiraElementOrientation.Vertical
                : LiraElementOrientation.Other;
        }

        /// <summary>
        /// Returns the unit normal of the first non-degenerate triangle that uses points[0] as a
        /// vertex, or null when every pair of edges from it is collinear. Only the first three
        /// points are needed for a plane, but the nested loops skip past collinear ones. For
        /// example, with (0,0,0), (1,0,0), (2,0,0), (0,1,0), the pair at indices 1 and 2 gives a
        /// zero cross product and the pair at 1 and 3 gives (0,0,1). The sign of the normal does
        /// not matter because callers use its absolute Z.
        /// </summary>
        private static XYZ GetPlateNormal(IReadOnlyList<XYZ> points)
        {
            XYZ origin = points[0];
            for (int secondIndex = 1; secondIndex < points.Count - 1; secondIndex++)
            {
                XYZ firstEdge = points[secondIndex].Subtract(origin);
                for (int thirdIndex = secondIndex + 1;
                    thirdIndex < points.Count;
                    thirdIndex++)
                {
                    XYZ crossProduct = firstEdge.CrossProduct(
                        points[thirdIndex].Subtract(origin));
                    if (crossProduct.GetLength() > ElevationToleranceMeters)
                    {
                        return crossProduct.Normalize();
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so each orientation is matched only with its own
        /// include flag.
        /// </summary>
        private static bool ShouldIncludeOrientation(
            LiraElementOrientation orientation,
            LiraCsvExportOptions options)
        {
            return orientation == LiraElementOrientation.Horizontal
                && options.IncludeHorizontal
                || orientation == LiraElementOrientation.Vertical
                && options.IncludeVertical;
        }

        /// <summary>
        /// Builds one row per element, sorted by element number, with characteristics looked up by
        /// number; any characteristic that is missing leaves its cell empty.
        /// </summary>
        private static LiraExportTable CreateElementsExportTable(
            IReadOnlyList<LiraSelectedElement> elements,
            LiraElementCharacteristicsData characteristics)
        {
            var columns = new List<string>
            {
                "Элемент",
                "Тип КЭ",
                "Количество сечений",
                "Номер жесткости",
                "Угол м.осей,°",
                "AX1, м",
                "AY1, м",
                "AZ1, м",
                "AX2, м",
                "AY2, м",
                "AZ2, м",
                "Узлы"
            };
            var table = new LiraExportTable("Элементы", columns);

            foreach (LiraSelectedElement selected in elements
                .OrderBy(element => element.Element.Number))
            {
                LiraElementData element = selected.Element;
                int designSectionCount;
                int stiffnessNumber;
                string angle;
                LiraBarOffsetsData offsets;

                // The bool flags keep an absent entry as an empty cell rather than writing the
                // default 0 from TryGetValue.
                bool hasDesignSectionCount = characteristics.DesignSectionCounts
                    .TryGetValue(element.Number, out designSectionCount);
                bool hasStiffnessNumber = characteristics.StiffnessNumbers
                    .TryGetValue(element.Number, out stiffnessNumber);
                // Angle and offsets are kept as the strings the reader stored; a missing entry
                // leaves null, which becomes an empty cell below.
                characteristics.LocalAxisAngles.TryGetValue(element.Number, out angle);
                characteristics.BarOffsets.TryGetValue(element.Number, out offsets);

                // The node list at the end is joined with comma and space from NodeNumbers as
                // stored; unlike the filters, it does not drop zero entries.
                table.Rows.Add(new List<string>
                {
                    element.Number.ToString(CultureInfo.InvariantCulture),
                    element.Type.ToString(CultureInfo.InvariantCulture),
                    hasDesignSectionCount
                        ? designSectionCount.ToString(CultureInfo.InvariantCulture)
                        : string.Empty,
                    hasStiffnessNumber
                        ? stiffnessNumber.ToString(CultureInfo.InvariantCulture)
                        : string.Empty,
                    angle ?? string.Empty,
                    offsets == null ? string.Empty : offsets.Ax1,
                    offsets == null ? string.Empty : offsets.Ay1,
                    offsets == null ? string.Empty : offsets.Az1,
                    offsets == null ? string.Empty : offsets.Ax2,
                    offsets == null ? string.Empty : offsets.Ay2,
                    offsets == null ? string.Empty : offsets.Az2,
                    string.Join(
                        ", ",
                        element.NodeNumbers.Select(number => number
                            .ToString(CultureInfo.InvariantCulture)))
                });
            }

            return table;
        }
    }
}
