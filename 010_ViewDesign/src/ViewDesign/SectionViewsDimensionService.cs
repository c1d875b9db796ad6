using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using QuaviBex.RevitCommon;

namespace QuaviBex.Dimensions
{
    /// <summary>
    /// Настройки для копирования видов разрезов: какие размеры ставить.
    /// </summary>
    [Serializable]
    public class SectionViewsSettings
    {
        /// <summary>
        /// Сменить тип размера (по полному имени типа).
        /// </summary>
        public string DimensionTypeName { get; set; }

        /// <summary>
        /// Мин. длина выбранной пары (мм); меньшие отсекаются. null = без ограничения.
        /// </summary>
        public double? MinLengthMm { get; set; }

        /// <summary>
        /// Добавлять цепочной размер по всему разрезу.
        /// </summary>
        public bool AddSetDimensions { get; set; }

        /// <summary>
        /// Тип для цепочного размера.
        /// </summary>
        public string SetDimensionTypeName { get; set; }

        /// <summary>
        /// Теги арматуры (из элементов разреза).
        /// </summary>
        public bool AddRebarTags { get; set; }

        /// <summary>
        /// Тип тегов арматуры.
        /// </summary>
        public string RebarTagTypeName { get; set; }

        /// <summary>
        /// Линии обрыва по углам.
        /// </summary>
        public bool AddBreakLines { get; set; }

        /// <summary>
        /// Семейство линии обрыва (по имени).
        /// </summary>
        public string BreakLineFamilyName { get; set; }

        /// <summary>
        /// Текст для пропуска форм арматуры.
        /// </summary>
        public string RebarShapeIgnoreText { get; set; }

        /// <summary>
        /// Выставлять высотные отметки на перекрытиях.
        /// </summary>
        public bool AddHeightMarkers { get; set; }

        /// <summary>
        /// Тип отметки высоты (имя типа отметок).
        /// </summary>
        public string HeightMarkerTypeName { get; set; }

        /// <summary>
        /// Включить суммирование размеров на одной линии.
        /// </summary>
        public bool MergeLines { get; set; }

        /// <summary>
        /// Максимальное расстояние между смежными размерами (мм).
        /// </summary>
        public double? MergeDistanceMm { get; set; }

        /// <summary>Категории Мультивыбор.</summary>
        public List<string> SelectedCategoryTags { get; set; } = new List<string>();

        private static string SettingsFilePath
        {
            get
            {
                return System.IO.Path.Combine(System.Environment.GetFolderPath(
                        System.Environment.SpecialFolder.ApplicationData),
                    "QuaviBex_Data", "ViewDesign", "settings.xml");
            }
        }

        public static SectionViewsSettings Load()
        {
            string path = SettingsFilePath;
            if (!System.IO.File.Exists(path)) return null;
            try
            {
                using (var fs = System.IO.File.OpenRead(path))
                {
                    var ser = new System.Xml.Serialization.XmlSerializer(typeof(SectionViewsSettings));
                    return ser.Deserialize(fs) as SectionViewsSettings;
                }
            }
            catch { return null; }
        }

        public void Save()
        {
            string path = SettingsFilePath;
            string dir = System.IO.Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
                System.IO.Directory.CreateDirectory(dir);
            using (var fs = System.IO.File.Create(path))
            {
                var ser = new System.Xml.Serialization.XmlSerializer(typeof(SectionViewsSettings));
                ser.Serialize(fs, this);
            }
        }
    }
}
