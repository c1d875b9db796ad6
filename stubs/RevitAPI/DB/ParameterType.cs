// Замена Revit API (хост недоступен): ParameterType и BuiltInParameterGroup — типы и группы параметров в API до 2022
namespace Autodesk.Revit.DB
{
    /// <summary>Тип данных параметра (прежний API; в Revit 2022+ — SpecTypeId).</summary>
    public enum ParameterType
    {
        Invalid = 0,
        Text = 1,
        Integer = 2,
        Number = 3,
        Length = 4,
        Area = 5,
        Volume = 6,
        Angle = 7,
        YesNo = 10
    }

    /// <summary>Группа параметра в свойствах (прежний API; в Revit 2022+ — GroupTypeId).</summary>
    public enum BuiltInParameterGroup
    {
    }

    public static partial class GroupTypeId
    {
        public static ForgeTypeId Data => new ForgeTypeId("autodesk.parameter.group:data-1.0.0");
    }
}
