// Замена Revit API (хост недоступен): BuiltInCategory — встроенные категории (числа как в Revit)
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Значения — настоящие идентификаторы категорий Revit (ElementId категории = число значения).
    /// Новое значение добавляйте с его номером из Revit (или любым неиспользованным отрицательным), чтобы номера не совпали.
    /// </summary>
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Walls = -2000011,
        OST_Floors = -2000032,
        OST_Roofs = -2000035,
        OST_Columns = -2000100,
        OST_GenericModel = -2000151,
        OST_Levels = -2000240,
        OST_Grids = -2000220,
        OST_Dimensions = -2000260,
        OST_Views = -2000279,
        OST_TitleBlocks = -2000280,
        OST_TextNotes = -2000300,
        OST_Viewports = -2000510,
        OST_Schedules = -2000573,
        OST_StructuralFoundation = -2001300,
        OST_StructuralFraming = -2001320,
        OST_StructuralColumns = -2001330,
        OST_Entourage = -2001370,
        OST_ProjectInformation = -2003101,
        OST_IOSModelGroups = -2000095,
        OST_Sheets = -2003100,
        OST_Rebar = -2009000,
        OST_Sections = -2000200,
        OST_ScheduleGraphics = -2000570,
        OST_RebarTags = -2009009,
        OST_SpotElevations = -2000263,
        OST_DetailComponents = -2002000,
    }
}
