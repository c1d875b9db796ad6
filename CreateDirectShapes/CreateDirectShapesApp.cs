/*
 * Registers a Revit ribbon entry point for LIRA model exchange and defines the data objects used
 * by its CSV export. On startup, CreateDirectShapesApp checks the host context for plugin access.
 * If access is granted, it adds two buttons to a shared tab and panel: one for import and one for
 * CSV export. Each button launches a command class by its full name from this assembly.
 * LiraCsvExportOptions is an immutable snapshot of the user's export choices. LiraCsvExportReport
 * collects counters, output paths and a capped list of warnings. LiraExportStageException wraps a
 * failure together with the name of the stage where it happened.
 */
using System;
using QuaviBex.Abstractions;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.UI;
using System.Windows.Media.Imaging;
using QuaviBex.RevitCommon;

namespace CreateDirectShapes
{
    /// <summary>
    /// Plugin entry class that the host calls with a UIControlledApplication and an
    /// IPluginRuntimeContext. Startup succeeds only after the access check passes and the ribbon is
    /// built.
    /// </summary>
    public sealed class CreateDirectShapesApp
    {
        /// <summary>
        /// This identifier is exposed through PluginId and passed to HasPluginAccess, so it must
        /// match the key the host grants access under.
        /// </summary>
        public const string PluginIdValue = "create-direct-shapes";
        private const string RibbonTabName = "QuaviBex";
        private const string RibbonPanelName = "Армирование и анализ";

        public string PluginId => PluginIdValue;
        public string DisplayName => "LIRA Model Exchange";

        public Result OnStartup(UIControlledApplication application, IPluginRuntimeContext context)
        {
            // A null context, a null Host, or denied access all return Failed before CreateRibbon
            // runs, so no tab, panel or buttons appear in those cases.
            if (context == null || context.Host == null || !context.Host.HasPluginAccess(PluginId))
            {
                return Result.Failed;
            }

            CreateRibbon(application);
            return Result.Succeeded;
        }

        /// <summary>
        /// Holds no resources, so shutdown has nothing to release and always reports success.
        /// </summary>
        public Result OnShutdown(UIControlledApplication application, IPluginRuntimeContext context)
        {
            return Result.Succeeded;
        }

        private static void CreateRibbon(UIControlledApplication application)
        {
            // Revit throws its ArgumentException when a tab with this name already exists.
            // Swallowing only that type lets the code reuse the existing tab, while any other
            // exception still propagates out of OnStartup.
            try
            {
                application.CreateRibbonTab(RibbonTabName);
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
            }

            // The panel is looked up before any buttons are added, so repeated startups in the
            // same tab reuse one panel instead of failing on a duplicate panel name.
            RibbonPanel panel = GetOrCreateRibbonPanel(application);
            // Revit loads each button's command from this file path, using the class full name
            // given as the fourth argument. Renaming or moving a command class changes what the
            // button resolves to.
            string assemblyPath = Assembly.GetExecutingAssembly().Location;
            string displayVersion = PluginVersionInfo.GetDisplayVersion(typeof(CreateDirectShapesApp).Assembly);
            PushButtonData importButtonData = new PushButtonData(
                "ImportLiraModel",
                "Импорт\nЛИРА",
                assemblyPath,
                typeof(ImportLiraModelCommand).FullName)
            {
                ToolTip = "Импортирует расчетную модель ЛИРА в DirectShape и записывает расчетные результаты.",
                LongDescription = "QuaviBex CreateDirectShapes v" + displayVersion
            };

            // AddItem returns a general RibbonItem. Icons are set only when it is actually a
            // PushButton, and otherwise the button stays without images.
            if (panel.AddItem(importButtonData) is PushButton importButton)
            {
                // The resource base name gets size suffixes: "ImportLiraData" becomes
                // Resources/ImportLiraData16.png for the small image and
                // Resources/ImportLiraData32.png for the large one.
                TrySetButtonImages(importButton, "ImportLiraData");
            }

            PushButtonData exportButtonData = new PushButtonData(
                "ExportLiraCsv",
                "Экспорт\nЛИРА CSV",
                assemblyPath,
                typeof(ExportLiraResultsCommand).FullName)
            {
                ToolTip = "Выгружает выбранные данные стержней и пластин из файла ЛИРА в CSV.",
                LongDescription = "QuaviBex CreateDirectShapes v" + displayVersion
            };

            if (panel.AddItem(exportButtonData) is PushButton exportButton)
            {
                TrySetButtonImages(exportButton, "ExportLiraData");
            }
        }

        /// <summary>
        /// The bare catch absorbs any failure, including a missing resource or WPF load problems.
        /// The button then remains usable, just without icons.
        /// </summary>
        private static void TrySetButtonImages(PushButton pushButton, string resourceName)
        {
            try
            {
                SetButtonImages(pushButton, resourceName);
            }
            catch
            {
            }
        }

        // Отдельный метод: сбой загрузки WPF (его типов) ловится в TrySetButtonImages и не мешает создать кнопки.
        private static void SetButtonImages(PushButton pushButton, string resourceName)
        {
            pushButton.Image = LoadImage("Resources/" + resourceName + "16.png");
            pushButton.LargeImage = LoadImage("Resources/" + resourceName + "32.png");
        }

        private static BitmapImage LoadImage(string resourcePath)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string assemblyName = assembly.GetName().Name;
            return new BitmapImage(new Uri("pack://application:,,,/" + assemblyName + ";component/" + resourcePath, UriKind.Absolute));
        }
        /// <summary>
        /// Matches the panel name with ordinal, case-sensitive comparison among the panels of this
        /// tab, and creates the panel only when none matches.
        /// </summary>
        private static RibbonPanel GetOrCreateRibbonPanel(UIControlledApplication application)
        {
            return application.GetRibbonPanels(RibbonTabName)
                .FirstOrDefault(panel => string.Equals(panel.Name, RibbonPanelName, System.StringComparison.Ordinal))
                ?? application.CreateRibbonPanel(RibbonTabName, RibbonPanelName);
        }
    }

    /// <summary>
    /// Immutable bag of export settings that is filled entirely through the constructor, with
    /// get-only properties.
    /// </summary>
    internal sealed class LiraCsvExportOptions
    {
        /// <summary>
        /// Stores every argument as given with no checks. Null paths, a zero RoundingStep, or a
        /// minimum elevation above the maximum are all kept unchanged.
        /// </summary>
        public LiraCsvExportOptions(
            string modelPath,
            string outputDirectory,
            string outputExtension,
            bool includeBars,
            bool includePlates,
            bool includeHorizontal,
            bool includeVertical,
            bool exportElements,
            bool exportNodes,
            bool exportSections,
            bool exportDisplacements,
            bool exportVibrationPeriods,
            bool exportVibrationModeShapes,
            bool exportInertialForces,
            bool exportMassWeightDistribution,
            bool exportForces,
            bool exportForceExtrema,
            bool exportRsu,
            bool exportRsuExtrema,
            bool exportRsn,
            bool exportRsnExtrema,
            bool exportBarReinforcement,
            bool exportPlateReinforcement,
            decimal roundingStep,
            bool filterByElevation,
            double minimumElevationMeters,
            double maximumElevationMeters)
        {
            ModelPath = modelPath;
            OutputDirectory = outputDirectory;
            OutputExtension = outputExtension;
            IncludeBars = includeBars;
            IncludePlates = includePlates;
            IncludeHorizontal = includeHorizontal;
            IncludeVertical = includeVertical;
            ExportElements = exportElements;
            ExportNodes = exportNodes;
            ExportSections = exportSections;
            ExportDisplacements = exportDisplacements;
            ExportVibrationPeriods = exportVibrationPeriods;
            ExportVibrationModeShapes = exportVibrationModeShapes;
            ExportInertialForces = exportInertialForces;
            ExportMassWeightDistribution = exportMassWeightDistribution;
            ExportForces = exportForces;
            ExportForceExtrema = exportForceExtrema;
            ExportRsu = exportRsu;
            ExportRsuExtrema = exportRsuExtrema;
            ExportRsn = exportRsn;
            ExportRsnExtrema = exportRsnExtrema;
            ExportBarReinforcement = exportBarReinforcement;
            ExportPlateReinforcement = exportPlateReinforcement;
            RoundingStep = roundingStep;
            FilterByElevation = filterByElevation;
            MinimumElevationMeters = minimumElevationMeters;
            MaximumElevationMeters = maximumElevationMeters;
            // The timestamp is local time, read once here, so every later read of ExportTimestamp
            // on this instance returns the same moment.
            ExportTimestamp = DateTime.Now;
        }

        public string ModelPath { get; }
        public string OutputDirectory { get; }
        public string OutputExtension { get; }
        public bool IncludeBars { get; }
        public bool IncludePlates { get; }
        public bool IncludeHorizontal { get; }
        public bool IncludeVertical { get; }
        public bool ExportElements { get; }
        public bool ExportNodes { get; }
        public bool ExportSections { get; }
        public bool ExportDisplacements { get; }
        public bool ExportVibrationPeriods { get; }
        public bool ExportVibrationModeShapes { get; }
        public bool ExportInertialForces { get; }
        public bool ExportMassWeightDistribution { get; }
        public bool ExportForces { get; }
        public bool ExportForceExtrema { get; }
        public bool ExportRsu { get; }
        public bool ExportRsuExtrema { get; }
        public bool ExportRsn { get; }
        public bool ExportRsnExtrema { get; }
        public bool ExportBarReinforcement { get; }
        public bool ExportPlateReinforcement { get; }
        public decimal RoundingStep { get; }
        public bool FilterByElevation { get; }
        public double MinimumElevationMeters { get; }
        public double MaximumElevationMeters { get; }
        public DateTime ExportTimestamp { get; }
    }

    /// <summary>
    /// Mutable result of one export. Callers increment the public counters directly, while warnings
    /// and output paths grow only through the two Add methods.
    /// </summary>
    internal sealed class LiraCsvExportReport
    {
        /// <summary>
        /// At most this many warnings are kept. From the 21st onward they are dropped silently, and
        /// no count of discarded warnings is recorded.
        /// </summary>
        private const int WarningLimit = 20;

        private readonly System.Collections.Generic.List<string> _warnings = new System.Collections.Generic.List<string>();
        private readonly System.Collections.Generic.List<string> _outputPaths = new System.Collections.Generic.List<string>();

        public LiraCsvExportReport(string modelPath)
        {
            ModelPath = modelPath;
        }

        public string ModelPath { get; }
        /// <summary>
        /// Exposes the internal list through a read-only interface, so callers can read it but can
        /// only add through AddOutputPath.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<string> OutputPaths => _outputPaths;
        public int ElementsRead { get; set; }
        public int RowsWritten { get; set; }
        public int BarRowsWritten { get; set; }
        public int PlateRowsWritten { get; set; }
        public int UnknownElementsSkipped { get; set; }
        public int OtherOrientationElementsSkipped { get; set; }
        public int ElementCharacteristicRowsWritten { get; set; }
        public int SectionRowsWritten { get; set; }
        public int DisplacementRowsWritten { get; set; }
        public int VibrationPeriodRowsWritten { get; set; }
        public int VibrationModeShapeRowsWritten { get; set; }
        public int InertialForceRowsWritten { get; set; }
        public int MassWeightDistributionRowsWritten { get; set; }
        public int BarReinforcementRowsWritten { get; set; }
        public int PlateReinforcementRowsWritten { get; set; }
        public int ForceRowsWritten { get; set; }
        public int ForceExtremaRowsWritten { get; set; }
        public int RsuRowsWritten { get; set; }
        public int RsuExtremaRowsWritten { get; set; }
        public int RsnRowsWritten { get; set; }
        public int RsnExtremaRowsWritten { get; set; }
        public int LoadCasesRead { get; set; }
        public System.Collections.Generic.IReadOnlyList<string> Warnings => _warnings;

        /// <summary>
        /// With 20 warnings already stored, a further call leaves Warnings unchanged. The first 20
        /// in call order are the ones reported.
        /// </summary>
        public void AddWarning(string warning)
        {
            if (_warnings.Count < WarningLimit)
                _warnings.Add(warning);
        }

        /// <summary>
        /// Unlike warnings, output paths have no limit, and duplicates or null values are stored as
        /// passed.
        /// </summary>
        public void AddOutputPath(string outputPath)
        {
            _outputPaths.Add(outputPath);
        }
    }

    /// <summary>
    /// Wraps a failure with the stage name in front of the inner message, for example stage "S" and
    /// inner message "M" give "Сбой на этапе «S»: M". innerException must not be null, because its
    /// Message is read while the base message is built.
    /// </summary>
    internal sealed class LiraExportStageException : InvalidOperationException
    {
        public LiraExportStageException(string stage, Exception innerException)
            : base("Сбой на этапе «" + stage + "»: " + innerException.Message, innerException)
        {
            Stage = stage;
        }

        /// <summary>
        /// Keeps the stage name separately from the composed message, so callers can read it
        /// without parsing Message.
        /// </summary>
        public string Stage { get; }
    }
}
