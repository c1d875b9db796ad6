// Замена Revit API (хост недоступен): BrowserOrganization, FolderItemInfo, SortingOrder — организация Диспетчера проекта
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum SortingOrder { Ascending = 0, Descending = 1 }

    public partial class FolderItemInfo
    {
        public FolderItemInfo(ElementId elementId, string name) { ElementId = elementId; Name = name; }
        public ElementId ElementId { get; }
        public string Name { get; }
    }

    /// <summary>
    /// Организация браузера видов. По умолчанию — «Все» без папок (как в Revit), по возрастанию;
    /// хост может задать папки вида (SetFolderItems) и порядок.
    /// </summary>
    public partial class BrowserOrganization : Element
    {
        private readonly Dictionary<long, List<FolderItemInfo>> _folders = new Dictionary<long, List<FolderItemInfo>>();

        /// <summary>Организация браузера (сторона хоста).</summary>
        public BrowserOrganization(Document document, string name = "Все")
            : base(document, BuiltInCategory.INVALID, name)
        {
        }

        public SortingOrder SortingOrder { get; set; } = SortingOrder.Ascending;

        public IList<FolderItemInfo> GetFolderItems(ElementId elementId) =>
            _folders.TryGetValue(elementId.Value, out var items) ? new List<FolderItemInfo>(items) : new List<FolderItemInfo>();

        public static BrowserOrganization GetCurrentBrowserOrganizationForViews(Document document)
        {
            foreach (var e in document.AllElements)
                if (e is BrowserOrganization organization) return organization;
            return new BrowserOrganization(document);
        }
    }
}
