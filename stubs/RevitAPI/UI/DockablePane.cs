// Замена Revit API (хост недоступен): докируемые панели — DockablePaneId, DockablePane, IDockablePaneProvider; регистрация одна на процесс
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.UI
{
    public enum DockPosition { Top, Left, Right, Bottom, Floating, Tabbed }

    public partial class DockablePaneId : IEquatable<DockablePaneId>
    {
        public DockablePaneId(Guid value) { Guid = value; }

        public Guid Guid { get; }

        public bool Equals(DockablePaneId other) => !(other is null) && other.Guid == Guid;
        public override bool Equals(object obj) => Equals(obj as DockablePaneId);
        public override int GetHashCode() => Guid.GetHashCode();
    }

    public partial class DockablePaneState
    {
        public DockablePaneState() { }

        public DockPosition DockPosition { get; set; } = DockPosition.Tabbed;
    }

    public partial class DockablePaneProviderData
    {
        /// <summary>Содержимое панели (в Revit — WPF FrameworkElement).</summary>
        public object FrameworkElement { get; set; }
        public bool VisibleByDefault { get; set; } = true;
        public DockablePaneState InitialState { get; set; } = new DockablePaneState();
    }

    public interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }

    /// <summary>Панель, зарегистрированная через UIControlledApplication.RegisterDockablePane; видимость хранится на процесс.</summary>
    public partial class DockablePane
    {
        private static readonly Dictionary<DockablePaneId, DockablePane> Registered = new Dictionary<DockablePaneId, DockablePane>();

        private readonly string _title;
        private bool _shown;

        private DockablePane(DockablePaneId id, string title, DockablePaneProviderData data)
        {
            Id = id;
            _title = title ?? string.Empty;
            Data = data;
            _shown = data.VisibleByDefault;
        }

        public DockablePane(DockablePaneId id) : this(Find(id)) { }

        private DockablePane(DockablePane registered) : this(registered.Id, registered._title, registered.Data) { }

        public DockablePaneId Id { get; }

        /// <summary>Данные, заданные поставщиком (для хоста).</summary>
        public DockablePaneProviderData Data { get; }
        public bool IsShown() => Find(Id)._shown;
        public void Show() { Find(Id)._shown = true; }
        public void Hide() { Find(Id)._shown = false; }

        internal static void Register(DockablePaneId id, string title, IDockablePaneProvider provider)
        {
            if (id == null || provider == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(id == null ? nameof(id) : nameof(provider));
            lock (Registered)
            {
                if (Registered.ContainsKey(id)) throw new Autodesk.Revit.Exceptions.ArgumentException("A dockable pane with this id has already been registered.", nameof(id));
                var data = new DockablePaneProviderData();
                provider.SetupDockablePane(data);
                Registered[id] = new DockablePane(id, title, data);
            }
        }

        internal static DockablePane Find(DockablePaneId id)
        {
            if (id == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(id));
            lock (Registered)
            {
                if (!Registered.TryGetValue(id, out var pane)) throw new Autodesk.Revit.Exceptions.ArgumentException("No dockable pane has been registered with this id.", nameof(id));
                return pane;
            }
        }
    }
}
