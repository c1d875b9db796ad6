using System;
using System.IO;
using System.Runtime.Serialization.Json;

namespace DirectShapeResultText
{
    /// <summary>
    /// Последний выбор DirectShapeResultText, записываемый на диск.
    /// </summary>
    internal static class ReinforcementTextWindowSettingsStore
    {
        /// <summary>
        /// Путь к каталогу файлов плагина в AppData.
        /// </summary>
        private static readonly string DirectoryPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "QuaviBex_Data",
            "DirectShapeReinforcementText");

        /// <summary>
        /// Путь к файлу последнего выбора DirectShapeResultText.
        /// </summary>
        private static readonly string FilePath = Path.Combine(
            DirectoryPath,
            "settings.json");

        /// <summary>
        /// Загружает последний выбор. Ошибки чтения не мешают запуску окна.
        /// </summary>
        /// <returns>Последний выбор или пустые настройки.</returns>
        public static ReinforcementTextWindowSettings Load()
        {
            // Any failure, such as no access, malformed JSON or the wrong type, falls back to
            // default settings, so a broken file never stops the window from opening.
            try
            {
                if (!File.Exists(FilePath))
                {
                    return new ReinforcementTextWindowSettings();
                }

                var serializer = new DataContractJsonSerializer(typeof(ReinforcementTextWindowSettings));
                using (var stream = File.OpenRead(FilePath))
                {
                    // The as-cast and ?? keep the result non-null even when the file holds JSON
                    // null or another object.
                    return serializer.ReadObject(stream) as ReinforcementTextWindowSettings
                        ?? new ReinforcementTextWindowSettings();
                }
            }
            catch
            {
                return new ReinforcementTextWindowSettings();
            }
        }

        /// <summary>
        /// Сохраняет последний выбор.
        /// </summary>
        /// <param name="settings">Текущий выбор окна.</param>
        public static void Save(ReinforcementTextWindowSettings settings)
        {
            // Null settings write nothing and leave the previous file as it was.
            if (settings == null)
            {
                return;
            }

            try
            {
                Directory.CreateDirectory(DirectoryPath);
                // Serializing to a temporary file first means a failed write leaves the existing
                // settings.json untouched.
                var temporaryPath = FilePath + ".tmp";
                var serializer = new DataContractJsonSerializer(typeof(ReinforcementTextWindowSettings));
                using (var stream = File.Create(temporaryPath))
                {
                    serializer.WriteObject(stream, settings);
                }

                // File.Move throws when the target exists, so the old file is removed first. If
                // the process stops between the delete and the move, Load returns default
                // settings.
                if (File.Exists(FilePath))
                {
                    File.Delete(FilePath);
                }

                File.Move(temporaryPath, FilePath);
            }
            catch
            {
                // Настройка является удобством; ошибка её записи не должна блокировать Revit.
            }
        }
    }
}
