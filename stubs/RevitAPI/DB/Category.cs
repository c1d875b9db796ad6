// Замена Revit API (хост недоступен): Category — категория элементов (одна на документ и BuiltInCategory)
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum CategoryType { Invalid = 0, Model = 1, Annotation = 2, Internal = 3 }

    public partial class Category
    {
        /// <summary>Имена категорий русской версии Revit.</summary>
        private static readonly Dictionary<BuiltInCategory, string> Names = new Dictionary<BuiltInCategory, string>
        {
            { BuiltInCategory.OST_Walls, "Стены" },
            { BuiltInCategory.OST_Floors, "Перекрытия" },
            { BuiltInCategory.OST_Roofs, "Крыши" },
            { BuiltInCategory.OST_Columns, "Колонны" },
            { BuiltInCategory.OST_GenericModel, "Обобщенные модели" },
            { BuiltInCategory.OST_Levels, "Уровни" },
            { BuiltInCategory.OST_Grids, "Оси" },
            { BuiltInCategory.OST_Dimensions, "Размеры" },
            { BuiltInCategory.OST_Views, "Виды" },
            { BuiltInCategory.OST_TitleBlocks, "Основные надписи" },
            { BuiltInCategory.OST_TextNotes, "Текстовые примечания" },
            { BuiltInCategory.OST_Viewports, "Видовые экраны" },
            { BuiltInCategory.OST_Schedules, "Спецификации" },
            { BuiltInCategory.OST_StructuralFoundation, "Фундамент несущей конструкции" },
            { BuiltInCategory.OST_StructuralFraming, "Каркас несущий" },
            { BuiltInCategory.OST_StructuralColumns, "Несущие колонны" },
            { BuiltInCategory.OST_Entourage, "Антураж" },
            { BuiltInCategory.OST_Sheets, "Листы" },
            { BuiltInCategory.OST_Rebar, "Несущая арматура" },
            { BuiltInCategory.OST_Sections, "Разрезы" },
            { BuiltInCategory.OST_RebarTags, "Марки несущей арматуры" },
            { BuiltInCategory.OST_SpotElevations, "Высотные отметки" },
            { BuiltInCategory.OST_DetailComponents, "Элементы узлов" },
        };

        private static readonly HashSet<BuiltInCategory> Annotation = new HashSet<BuiltInCategory>
        {
            BuiltInCategory.OST_Dimensions, BuiltInCategory.OST_TextNotes, BuiltInCategory.OST_Viewports,
            BuiltInCategory.OST_TitleBlocks, BuiltInCategory.OST_Sections, BuiltInCategory.OST_Levels, BuiltInCategory.OST_Grids,
            BuiltInCategory.OST_RebarTags, BuiltInCategory.OST_SpotElevations, BuiltInCategory.OST_DetailComponents,
        };

        internal Category(BuiltInCategory builtInCategory)
        {
            BuiltInCategory = builtInCategory;
            Id = new ElementId(builtInCategory);
            // In Revit every category carries its localized name; this stub knows names only for
            // the listed categories and otherwise uses the enum name without its prefix.
            Name = Names.TryGetValue(builtInCategory, out var n) ? n : builtInCategory.ToString().Replace("OST_", string.Empty);
            CategoryType = Annotation.Contains(builtInCategory) ? CategoryType.Annotation
                : builtInCategory == BuiltInCategory.OST_Views || builtInCategory == BuiltInCategory.OST_Sheets || builtInCategory == BuiltInCategory.OST_Schedules ? CategoryType.Internal
                : CategoryType.Model;
        }

        public ElementId Id { get; }
        public string Name { get; }
        public BuiltInCategory BuiltInCategory { get; }
        public CategoryType CategoryType { get; }

        public static Category GetCategory(Document document, BuiltInCategory categoryId) => document.GetCategoryObject(categoryId);
        /// <summary>
        /// Here the id is read only as a BuiltInCategory value, whereas Revit also resolves ids of
        /// categories that are not built in, such as subcategories.
        /// </summary>
        public static Category GetCategory(Document document, ElementId categoryId) =>
            categoryId == null || categoryId == ElementId.InvalidElementId ? null : document.GetCategoryObject((BuiltInCategory)categoryId.Value);

        public override string ToString() => Name;
    }
}
