/*
 * Persists the exporter's user choices as an XML file under the user's roaming application data
 * folder. LiraCsvExportSettings holds the values and their defaults. The store's Load starts from
 * those defaults, reads the current file or else the legacy one, and lays each element that is
 * present and parses over the defaults, then migrates older keys. Both public save methods first
 * call Load and write a complete settings object back, so either can change part of the data
 * without losing the rest. Writing always targets the current file, so once it has been saved the
 * legacy file is no longer read.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace CreateDirectShapes
{
    /// <summary>
    /// Plain holder for every persisted export choice; the store fills it element by element, and
    /// any property it cannot read keeps its value from Default.
    /// </summary>
    internal sealed class LiraCsvExportSettings
    {
        public string ModelDirectory { get; set; }
        public string OutputDirectory { get; set; }
        public string OutputExtension { get; set; }

        public bool IncludeBars { get; set; }
        public bool IncludePlates { get; set; }
        public bool IncludeHorizontal { get; set; }
        public bool IncludeVertical { get; set; }

        public bool ExportElements { get; set; }
        public bool ExportNodes { get; set; }
        public bool ExportSections { get; set; }
        public bool ExportDisplacements { get; set; }
        public bool ExportVibrationPeriods { get; set; }
        public bool ExportVibrationModeShapes { get; set; }
        public bool ExportInertialForces { get; set; }
        public bool ExportMassWeightDistribution { get; set; }
        public bool ExportReinforcement { get; set; }
        public bool ExportForces { get; set; }
        public bool ExportForceExtrema { get; set; }
        public bool ExportRsu { get; set; }
        public bool ExportRsuExtrema { get; set; }
        public bool ExportRsn { get; set; }
        public bool ExportRsnExtrema { get; set; }
        /// <summary>
        /// Always positive once loaded, because ReadDecimal rejects zero and negative values and
        /// keeps the default instead.
        /// </summary>
        public decimal RoundingStep { get; set; }

        /// <summary>
        /// Baseline for a first run and for any missing or unreadable element: bars in both
        /// horizontal and vertical orientation, nodes only, a .csv extension and a rounding step of
        /// 0.01. Load also returns a fresh instance of this when reading throws.
        /// </summary>
        public static LiraCsvExportSettings Default()
            => new LiraCsvExportSettings
            {
                ModelDirectory = string.Empty,
                OutputDirectory = string.Empty,
                OutputExtension = ".csv",
                IncludeBars = true,
                IncludePlates = false,
                IncludeHorizontal = true,
                IncludeVertical = true,
                ExportElements = false,
                ExportNodes = true,
                ExportSections = false,
                ExportDisplacements = false,
                ExportVibrationPeriods = false,
                ExportVibrationModeShapes = false,
                ExportInertialForces = false,
                ExportMassWeightDistribution = false,
                ExportReinforcement = false,
                ExportForces = false,
                ExportForceExtrema = false,
                ExportRsu = false,
                ExportRsuExtrema = false,
                ExportRsn = false,
                ExportRsnExtrema = false,
                RoundingStep = 0.01m
            };
    }

    internal static class LiraCsvExportSettingsStore
    {
        /// <summary>
        /// Folder of the current settings file; private Save creates it before writing.
        /// </summary>
        private static readonly string SettingsDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "QuaviBex_Data",
            "CreateDirectShapes");

        private static readonly string SettingsPath = Path.Combine(
            SettingsDirectory,
            "export-settings.xml");

        /// <summary>
        /// Only read, as a fallback when the current file does not exist; nothing here writes to
        /// this path.
        /// </summary>
        private static readonly string LegacySettingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "TestPlugins",
            "LiraCsvExport",
            "settings.xml");

        /// <summary>
        /// Returns settings with defaults for anything missing; any exception during loading
        /// discards the values read so far and yields fresh defaults.
        /// </summary>
        public static LiraCsvExportSettings Load()
        {
            var settings = LiraCsvExportSettings.Default();
            // Prefers the current file; the legacy path is used only when the current one is
            // absent.
            var path = File.Exists(SettingsPath) ? SettingsPath : LegacySettingsPath;
            if (!File.Exists(path))
                return settings;

            try
            {
                var root = XDocument.Load(path).Root;
                if (root == null)
                    return settings;

                // Each read passes the default as its fallback, so an absent element or a value
                // that does not parse leaves the default in place rather than failing the whole
                // load.
                settings.OutputDirectory = ReadString(root, "OutputDirectory", settings.OutputDirectory);
                settings.ModelDirectory = ReadString(root, "ModelDirectory", settings.ModelDirectory);
                settings.OutputExtension = ReadString(root, nameof(LiraCsvExportSettings.OutputExtension), settings.OutputExtension);
                settings.IncludeBars = ReadBool(root, nameof(LiraCsvExportSettings.IncludeBars), settings.IncludeBars);
                settings.IncludePlates = ReadBool(root, nameof(LiraCsvExportSettings.IncludePlates), settings.IncludePlates);
                settings.IncludeHorizontal = ReadBool(root, nameof(LiraCsvExportSettings.IncludeHorizontal), settings.IncludeHorizontal);
                settings.IncludeVertical = ReadBool(root, nameof(LiraCsvExportSettings.IncludeVertical), settings.IncludeVertical);
                settings.ExportElements = ReadBool(root, nameof(LiraCsvExportSettings.ExportElements), settings.ExportElements);
                settings.ExportNodes = ReadBool(root, nameof(LiraCsvExportSettings.ExportNodes), settings.ExportNodes);
                settings.ExportSections = ReadBool(root, nameof(LiraCsvExportSettings.ExportSections), settings.ExportSections);
                settings.ExportDisplacements = ReadBool(root, nameof(LiraCsvExportSettings.ExportDisplacements), settings.ExportDisplacements);
                settings.ExportVibrationPeriods = ReadBool(root, nameof(LiraCsvExportSettings.ExportVibrationPeriods), settings.ExportVibrationPeriods);
                settings.ExportVibrationModeShapes = ReadBool(root, nameof(LiraCsvExportSettings.ExportVibrationModeShapes), settings.ExportVibrationModeShapes);
                settings.ExportInertialForces = ReadBool(root, nameof(LiraCsvExportSettings.ExportInertialForces), settings.ExportInertialForces);
                settings.ExportMassWeightDistribution = ReadBool(root, nameof(LiraCsvExportSettings.ExportMassWeightDistribution), settings.ExportMassWeightDistribution);
                settings.ExportReinforcement = ReadBool(root, nameof(LiraCsvExportSettings.ExportReinforcement), settings.ExportReinforcement);
                settings.ExportForces = ReadBool(root, nameof(LiraCsvExportSettings.ExportForces), settings.ExportForces);
                settings.ExportForceExtrema = ReadBool(root, nameof(LiraCsvExportSettings.ExportForceExtrema), settings.ExportForceExtrema);
                settings.ExportRsu = ReadBool(root, nameof(LiraCsvExportSettings.ExportRsu), settings.ExportRsu);
                settings.ExportRsuExtrema = ReadBool(root, nameof(LiraCsvExportSettings.ExportRsuExtrema), settings.ExportRsuExtrema);
                settings.ExportRsn = ReadBool(root, nameof(LiraCsvExportSettings.ExportRsn), settings.ExportRsn);
                settings.ExportRsnExtrema = ReadBool(root, nameof(LiraCsvExportSettings.ExportRsnExtrema), settings.ExportRsnExtrema);
                settings.RoundingStep = ReadDecimal(root, nameof(LiraCsvExportSettings.RoundingStep), settings.RoundingStep);

                // Files written before the two separate flags existed lack one or both of them;
                // this block fills them from older data.
                if (root.Element(nameof(LiraCsvExportSettings.IncludeBars)) == null
                    || root.Element(nameof(LiraCsvExportSettings.IncludePlates)) == null)
                {
                    // Поддержка старой настройки ElementKind (Bars/Plates).
                    if (root.Element("ElementKind") != null)
                    {
                        // The old single choice maps to exactly one kind: "Plates" in any letter
                        // case selects plates only, and any other value, including empty text,
                        // selects bars only.
                        var oldElementKind = ReadString(root, "ElementKind", "Bars");
                        settings.IncludeBars = !string.Equals(oldElementKind, "Plates", StringComparison.OrdinalIgnoreCase);
                        settings.IncludePlates = !settings.IncludeBars;
                    }
                    else
                    {
                        // Neither both new flags nor ElementKind exist: a flag that is present
                        // keeps its parsed value, and a missing one gets bars true and plates
                        // false, matching Default.
                        settings.IncludeBars = ReadBool(root, nameof(LiraCsvExportSettings.IncludeBars), true);
                        settings.IncludePlates = ReadBool(root, nameof(LiraCsvExportSettings.IncludePlates), false);
                    }
                }

                // Поддержка старой настройки с раздельными армированиями балок и пластин.
                if (root.Element(nameof(LiraCsvExportSettings.ExportReinforcement)) == null)
                {
                    // Older files stored reinforcement separately for bars and plates; either one
                    // being true turns the combined flag on, and with neither present it stays
                    // false.
                    settings.ExportReinforcement =
                        ReadBool(root, "ExportBarReinforcement", false)
                        || ReadBool(root, "ExportPlateReinforcement", false);
                }
            }
            catch
            {
                // Fresh defaults rather than the partly filled object, so a read that throws part
                // way never returns a mix of file values and defaults.
                return LiraCsvExportSettings.Default();
            }

            return settings;
        }

        /// <summary>
        /// Stores the choices from an export run; null options change nothing, and any failure to
        /// read or write is swallowed so that the export itself goes on.
        /// </summary>
        public static void Save(LiraCsvExportOptions options)
        {
            if (options == null)
                return;

            try
            {
                // ModelDirectory is not carried by options, so it is taken from what is stored
                // now; without this the stored folder would be written as empty.
                var current = Load();
                // The two reinforcement choices in options collapse into the single stored flag,
                // so after saving and reloading, ExportReinforcement is true if either of them was
                // on.
                Save(new LiraCsvExportSettings
                {
                    // Папку модели здесь не перетираем.
                    ModelDirectory = current.ModelDirectory,
                    OutputDirectory = options.OutputDirectory,
                    OutputExtension = options.OutputExtension,
                    IncludeBars = options.IncludeBars,
                    IncludePlates = options.IncludePlates,
                    IncludeHorizontal = options.IncludeHorizontal,
                    IncludeVertical = options.IncludeVertical,
                    ExportElements = options.ExportElements,
                    ExportNodes = options.ExportNodes,
                    ExportSections = options.ExportSections,
                    ExportDisplacements = options.ExportDisplacements,
                    ExportVibrationPeriods = options.ExportVibrationPeriods,
                    ExportVibrationModeShapes = options.ExportVibrationModeShapes,
                    ExportInertialForces = options.ExportInertialForces,
                    ExportMassWeightDistribution = options.ExportMassWeightDistribution,
                    ExportReinforcement = options.ExportBarReinforcement || options.ExportPlateReinforcement,
                    ExportForces = options.ExportForces,
                    ExportForceExtrema = options.ExportForceExtrema,
                    ExportRsu = options.ExportRsu,
                    ExportRsuExtrema = options.ExportRsuExtrema,
                    ExportRsn = options.ExportRsn,
                    ExportRsnExtrema = options.ExportRsnExtrema,
                    RoundingStep = options.RoundingStep
                });
            }
            catch
            {
                // Сохранение выбранных пользователем настроек не должно ломать экспорт.
            }
        }

        /// <summary>
        /// Remembers the folder of the given model file and keeps every other stored setting as
        /// Load returns it; a null, empty or whitespace path changes nothing.
        /// </summary>
        public static void SaveModelDirectory(string modelPath)
        {
            if (string.IsNullOrWhiteSpace(modelPath))
                return;

            try
            {
                var settings = Load();
                // For "D:\Models\a.lir" this stores "D:\Models"; a root path such as "C:\" gives
                // null, which is stored as an empty folder.
                settings.ModelDirectory = Path.GetDirectoryName(modelPath) ?? string.Empty;
                Save(settings);
            }
            catch
            {
                // Сохранение папки модели не должно блокировать экспорт.
            }
        }

        /// <summary>
        /// Writes every property as its own child element of the root and overwrites the current
        /// settings file; exceptions propagate to the public callers, which swallow them.
        /// </summary>
        private static void Save(LiraCsvExportSettings settings)
        {
            // Needed on a first save, when the folder does not exist yet; CreateDirectory does
            // nothing if it already exists.
            Directory.CreateDirectory(SettingsDirectory);

            // XElement writes bools as "true" or "false", which ReadBool parses back; null strings
            // become empty text, or ".csv" for the extension; RoundingStep uses the invariant
            // culture so ReadDecimal, which parses with the same culture, reads it back under any
            // system locale.
            var document = new XDocument(
                new XElement("LiraCsvExportSettings",
                    new XElement("ModelDirectory", settings.ModelDirectory ?? string.Empty),
                    new XElement("OutputDirectory", settings.OutputDirectory ?? string.Empty),
                    new XElement("OutputExtension", settings.OutputExtension ?? ".csv"),
                    new XElement("IncludeBars", settings.IncludeBars),
                    new XElement("IncludePlates", settings.IncludePlates),
                    new XElement("IncludeHorizontal", settings.IncludeHorizontal),
                    new XElement("IncludeVertical", settings.IncludeVertical),
                    new XElement("ExportElements", settings.ExportElements),
                    new XElement("ExportNodes", settings.ExportNodes),
                    new XElement("ExportSections", settings.ExportSections),
                    new XElement("ExportDisplacements", settings.ExportDisplacements),
                    new XElement("ExportVibrationPeriods", settings.ExportVibrationPeriods),
                    new XElement("ExportVibrationModeShapes", settings.ExportVibrationModeShapes),
                    new XElement("ExportInertialForces", settings.ExportInertialForces),
                    new XElement("ExportMassWeightDistribution", settings.ExportMassWeightDistribution),
                    new XElement("ExportReinforcement", settings.ExportReinforcement),
                    new XElement("ExportForces", settings.ExportForces),
                    new XElement("ExportForceExtrema", settings.ExportForceExtrema),
                    new XElement("ExportRsu", settings.ExportRsu),
                    new XElement("ExportRsuExtrema", settings.ExportRsuExtrema),
                    new XElement("ExportRsn", settings.ExportRsn),
                    new XElement("ExportRsnExtrema", settings.ExportRsnExtrema),
                    new XElement("RoundingStep", settings.RoundingStep.ToString(CultureInfo.InvariantCulture))));

            // Always the current path, never the legacy one, so after the first save Load stops
            // falling back.
            document.Save(SettingsPath);
        }

        /// <summary>
        /// An element that is present but empty yields an empty string, not the fallback.
        /// </summary>
        private static string ReadString(XElement root, string name, string fallback)
        {
            var element = root.Element(name);
            return element != null ? element.Value : fallback;
        }

        /// <summary>
        /// A missing element, or text that bool.TryParse rejects such as "1" or "yes", gives the
        /// fallback; letter case does not matter, so "True" and "false" both parse.
        /// </summary>
        private static bool ReadBool(XElement root, string name, bool fallback)
        {
            var element = root.Element(name);
            if (element == null)
                return fallback;

            return bool.TryParse(element.Value, out var value) ? value : fallback;
        }

        /// <summary>
        /// Parses with the invariant culture and NumberStyles.Float, so "0.05" reads as 0.05 while
        /// "0,05" is rejected; zero, negative values and unparsable text all return the fallback,
        /// which keeps RoundingStep positive.
        /// </summary>
        private static decimal ReadDecimal(XElement root, string name, decimal fallback)
        {
            var element = root.Element(name);
            if (element == null)
                return fallback;

            return decimal.TryParse(element.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value > 0
                ? value
                : fallback;
        }
    }
}
