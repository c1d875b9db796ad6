// Замена Revit API (хост недоступен): StructuralType — роль несущего экземпляра семейства
namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural = 0, Beam = 1, Column = 3 }
}
