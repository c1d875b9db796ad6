// Замена Revit API (хост недоступен): UIApplication и UIDocument — приложение и открытый документ
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public partial class UIApplication : IDisposable
    {
        /// <summary>Приложение (сторона хоста); ActiveUIDocument задаёт хост.</summary>
        public UIApplication(Application application) { Application = application ?? new Application(); }

        public Application Application { get; }
        public UIDocument ActiveUIDocument { get; set; }
        public IntPtr MainWindowHandle { get; set; } = IntPtr.Zero;
        public bool IsValidObject => true;
        public DockablePane GetDockablePane(DockablePaneId id) => new DockablePane(id);
        public void Dispose() { }
    }

    public partial class UIDocument : IDisposable
    {
        public UIDocument(Document document)
        {
            Document = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(document));
            Selection = new Autodesk.Revit.UI.Selection.Selection(document);
        }

        public Document Document { get; }
        public Autodesk.Revit.UI.Selection.Selection Selection { get; }
        public bool IsValidObject => true;

        public View ActiveView
        {
            get => Document.ActiveView;
            set
            {
                if (value == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(value));
                if (Document.IsModifiable) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Cannot change the active view during a transaction.");
                Document.ActiveView = value;
            }
        }

        /// <summary>Активный графический вид (не спецификация и не браузер).</summary>
        public View ActiveGraphicalView
        {
            get
            {
                var v = Document.ActiveView;
                return v == null || v.ViewType == ViewType.Schedule || v.ViewType == ViewType.ProjectBrowser || v.ViewType == ViewType.SystemBrowser ? null : v;
            }
        }

        /// <summary>Сколько раз обновлялся активный вид (для хоста).</summary>
        public int RefreshCount { get; private set; }

        /// <summary>Элементы, последними показанные ShowElements (для хоста).</summary>
        public IList<ElementId> LastShownElementIds { get; private set; } = new List<ElementId>();

        public void RefreshActiveView() { RefreshCount++; }

        public void ShowElements(ElementId elementId) => ShowElements(new List<ElementId> { elementId });
        public void ShowElements(Element element) => ShowElements(element.Id);

        public void ShowElements(ICollection<ElementId> elementIds)
        {
            if (elementIds == null || elementIds.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("No elements to show.", nameof(elementIds));
            LastShownElementIds = elementIds.ToList();
        }

        public void Dispose() { }
    }
}
