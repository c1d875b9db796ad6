// Замена Revit API (хост недоступен): StorageType — тип хранения значения параметра
namespace Autodesk.Revit.DB
{
    public enum StorageType { None = 0, Integer = 1, Double = 2, String = 3, ElementId = 4 }
}
