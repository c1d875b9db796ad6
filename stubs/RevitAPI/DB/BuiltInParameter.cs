// Замена Revit API (хост недоступен): BuiltInParameter — встроенные параметры (отрицательные номера, как в Revit)
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>Новое значение добавляйте с его номером из Revit (или любым неиспользованным отрицательным).</summary>
    public enum BuiltInParameter
    {
        INVALID = -1,
        WALL_BASE_CONSTRAINT = -1001107,
        WALL_BASE_OFFSET = -1001108,
        WALL_HEIGHT_TYPE = -1001103,
        WALL_TOP_OFFSET = -1001109,
        WALL_USER_HEIGHT_PARAM = -1001300,
        SYMBOL_NAME_PARAM = -1002002,
        SYMBOL_FAMILY_NAME_PARAM = -1002003,
        SYMBOL_DISPLAY_NUMBER_DEFAULT = -1150473,
        ALL_MODEL_MARK = -1001203,
        ALL_MODEL_INSTANCE_COMMENTS = -1010106,
        LEVEL_ELEV = -1007000,
        REBAR_BAR_DIAMETER = -1018212,
        VIEW_NAME = -1005044,
        VIEW_SCALE = -1005113,
        FLOOR_HEIGHTABOVELEVEL_PARAM = -1001529,
        FLOOR_ATTR_THICKNESS_PARAM = -1001537,
        SHEET_WIDTH = -1007301,
        SHEET_HEIGHT = -1007302,
    }

    /// <summary>Имена встроенных параметров, как их показывает русская версия Revit.</summary>
    internal static class BuiltInParameterNames
    {
        private static readonly Dictionary<BuiltInParameter, string> Names = new Dictionary<BuiltInParameter, string>
        {
            { BuiltInParameter.WALL_BASE_CONSTRAINT, "Зависимость снизу" },
            { BuiltInParameter.WALL_BASE_OFFSET, "Смещение снизу" },
            { BuiltInParameter.WALL_HEIGHT_TYPE, "Зависимость сверху" },
            { BuiltInParameter.WALL_TOP_OFFSET, "Смещение сверху" },
            { BuiltInParameter.WALL_USER_HEIGHT_PARAM, "Неприсоединенная высота" },
            { BuiltInParameter.SYMBOL_NAME_PARAM, "Имя типа" },
            { BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM, "Имя семейства" },
            { BuiltInParameter.ALL_MODEL_MARK, "Марка" },
            { BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, "Комментарии" },
            { BuiltInParameter.LEVEL_ELEV, "Отметка" },
            { BuiltInParameter.VIEW_NAME, "Имя вида" },
            { BuiltInParameter.VIEW_SCALE, "Масштаб вида" },
            { BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, "Смещение от уровня" },
            { BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM, "Толщина" },
            { BuiltInParameter.SHEET_WIDTH, "Ширина листа" },
            { BuiltInParameter.SHEET_HEIGHT, "Высота листа" },
        };

        public static string Get(BuiltInParameter p) => Names.TryGetValue(p, out var n) ? n : p.ToString();
    }
}
