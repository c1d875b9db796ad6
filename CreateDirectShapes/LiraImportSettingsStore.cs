/*
 * Remembers the last folder path and data source chosen for a LIRA import in a small XML file
 * under the user's roaming application data folder. Load starts from defaults (empty folder,
 * LiraScheme) and overlays whatever it can read. It reads the primary file, or the second path
 * when the primary file is absent. Save always writes the primary path, creating its directory
 * first, and ignores every failure.
 */
using System;
using System.IO;
using System.Xml.Linq;

namespace CreateDirectShapes
{
    internal sealed class LiraImportSettings
    {
        public string LastFolderPath { get; set; }

        public LiraImportDataSource DataSource { get; set; }
    }

    internal static class LiraImportSettingsStore
    {
        private static readonly string SettingsDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "QuaviBex_Data",
                "CreateDirectShapes");

        private static readonly string SettingsPath = Path.Combine(
                SettingsDirectory,
                "import-settings.xml");

        private static readonly string LegacySettingsPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "TestPlugins",
                "CreateDirectShapes",
                "import-settings.xml");

        public static LiraImportSettings Load()
        {
            LiraImportSettings settings = new LiraImportSettings
            {
                LastFolderPath = string.Empty,
                DataSource = LiraImportDataSource.LiraScheme
            };

            // Save only ever writes SettingsPath, so once a save succeeds the second path is no
            // longer read.
            string settingsPath = File.Exists(SettingsPath) ? SettingsPath : LegacySettingsPath;
            if (!File.Exists(settingsPath))
                return settings;

            try
            {
                XDocument document = XDocument.Load(settingsPath);
                XElement root = document.Root;
                if (root == null)
                    return settings;

                // A missing element casts to null, which falls back to an empty folder path.
                settings.LastFolderPath = (string)root.Element("LastFolderPath") ?? string.Empty;
                string dataSourceText = (string)root.Element("DataSource");
                LiraImportDataSource dataSource;
                // Parsing ignores case, so "lirascheme" is accepted; missing or unknown text
                // leaves the LiraScheme default in place.
                if (Enum.TryParse(dataSourceText, true, out dataSource))
                    settings.DataSource = dataSource;
            }
            catch
            {
                // Any read or parse error yields fresh defaults, discarding a LastFolderPath
                // already read in the same attempt.
                return new LiraImportSettings
                {
                    LastFolderPath = string.Empty,
                    DataSource = LiraImportDataSource.LiraScheme
                };
            }

            return settings;
        }

        public static void Save(LiraImportSettings settings)
        {
            if (settings == null)
                return;

            try
            {
                Directory.CreateDirectory(SettingsDirectory);

                XDocument document = new XDocument(
                    new XElement(
                        "LiraImportSettings",
                        new XElement("LastFolderPath", settings.LastFolderPath ?? string.Empty),
                        new XElement("DataSource", settings.DataSource.ToString())));

                // Overwrites the whole file with both values, so a save with a null folder path
                // stores an empty element.
                document.Save(SettingsPath);
            }
            catch
            {
                // Remembering the folder must never prevent a successful LIRA import.
            }
        }
    }
}
