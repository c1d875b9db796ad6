// Замена Revit API (хост недоступен): ElementTypeGroup — группы типов для Document.GetDefaultElementTypeId
namespace Autodesk.Revit.DB
{
    public enum ElementTypeGroup
    {
        TextNoteType,
    }
}
