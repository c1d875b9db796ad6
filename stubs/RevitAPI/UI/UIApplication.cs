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
        /// <summary>
        /// In this stub the handle is settable and zero by default. In Revit it is read-only and
        /// gives the main window's handle.
        /// </summary>
        public IntPtr MainWindowHandle { get; set; } = IntPtr.Zero;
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

        public void Dispose() { }
    }
}
