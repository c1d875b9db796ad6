// Замена Revit API (хост недоступен): ProjectInfo — элемент «Сведения о проекте» (Document.ProjectInformation)
namespace Autodesk.Revit.DB
{
    public partial class ProjectInfo : Element
    {
        internal ProjectInfo(Document document)
            : base(document, BuiltInCategory.OST_ProjectInformation, "Сведения о проекте")
        {
        }
    }
}
