// Замена Revit API (хост недоступен): лента — UIControlledApplication, RibbonPanel, PushButton; всё записывается для хоста
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.UI
{
    public enum RibbonItemType { PushButton = 0, ToggleButton = 3, ComboBox = 4, TextBox = 5 }

    /// <summary>
    /// Лента Revit одна на процесс: вкладки и панели, созданные через любой UIControlledApplication, видны хосту
    /// (GetRibbonTabNames, GetRibbonPanels).
    /// </summary>
    public partial class UIControlledApplication
    {
        private static readonly List<string> Tabs = new List<string>();
        private static readonly Dictionary<string, List<RibbonPanel>> Panels = new Dictionary<string, List<RibbonPanel>>();
        private const string AddInsTab = "Надстройки";

        /// <summary>Сторона хоста.</summary>
        public UIControlledApplication(ControlledApplication controlledApplication = null)
        {
            ControlledApplication = controlledApplication ?? new ControlledApplication();
        }

        public ControlledApplication ControlledApplication { get; }

        /// <summary>Созданные вкладки по порядку (для хоста; в Revit такого метода нет).</summary>
        public static IList<string> GetRibbonTabNames() { lock (Tabs) return Tabs.ToList(); }

        /// <summary>Очистка ленты (для хоста и тестов).</summary>
        public static void ResetRibbon() { lock (Tabs) { Tabs.Clear(); Panels.Clear(); } }

        public void CreateRibbonTab(string tabName)
        {
            if (string.IsNullOrWhiteSpace(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The tab name is empty.", nameof(tabName));
            lock (Tabs)
            {
                if (Tabs.Contains(tabName) || tabName == AddInsTab) throw new Autodesk.Revit.Exceptions.ArgumentException("Tab with the same name already exists.", nameof(tabName));
                if (Tabs.Count >= 20) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The maximum number of custom tabs has been exceeded.");
                Tabs.Add(tabName);
                Panels[tabName] = new List<RibbonPanel>();
            }
        }

        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider) => DockablePane.Register(id, title, provider);

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            lock (Tabs)
            {
                if (!Panels.ContainsKey(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The tab does not exist.", nameof(tabName));
            }
            return CreatePanel(tabName, panelName);
        }

        private static RibbonPanel CreatePanel(string tabName, string panelName)
        {
            if (string.IsNullOrWhiteSpace(panelName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The panel name is empty.", nameof(panelName));
            lock (Tabs)
            {
                if (!Panels.TryGetValue(tabName, out var list)) Panels[tabName] = list = new List<RibbonPanel>();
                if (list.Any(p => p.Name == panelName)) throw new Autodesk.Revit.Exceptions.ArgumentException("Panel with the same name already exists.", nameof(panelName));
                var panel = new RibbonPanel(tabName, panelName);
                list.Add(panel);
                return panel;
            }
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName)
        {
            lock (Tabs)
            {
                if (!Panels.ContainsKey(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The tab does not exist.", nameof(tabName));
            }
            return GetPanels(tabName);
        }

        private static List<RibbonPanel> GetPanels(string tabName)
        {
            lock (Tabs) return Panels.TryGetValue(tabName, out var list) ? list.ToList() : new List<RibbonPanel>();
        }
    }

    public partial class RibbonPanel
    {
        private readonly List<RibbonItem> _items = new List<RibbonItem>();

        internal RibbonPanel(string tabName, string name) { TabName = tabName; Name = name; Title = name; }

        /// <summary>Вкладка панели (для хоста).</summary>
        public string TabName { get; }
        public string Name { get; set; }
        public string Title { get; set; }

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            if (itemData == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(itemData));
            if (_items.Any(i => i.Name == itemData.Name)) throw new Autodesk.Revit.Exceptions.ArgumentException("Item with the same name already exists in the panel.", nameof(itemData));
            var item = itemData.CreateItem(this);
            _items.Add(item);
            return item;
        }

        public IList<RibbonItem> GetItems() => _items.ToList();
    }

    public abstract partial class RibbonItemData
    {
        protected RibbonItemData(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The name is empty.", nameof(name));
            Name = name;
        }

        public string Name { get; }
        public string ToolTip { get; set; } = string.Empty;
        public object ToolTipImage { get; set; }
        public string LongDescription { get; set; } = string.Empty;

        internal abstract RibbonItem CreateItem(RibbonPanel panel);
    }

    public abstract partial class ButtonData : RibbonItemData
    {
        protected ButtonData(string name, string text) : base(name) { Text = text; }
        public string Text { get; set; }
        public object Image { get; set; }
        public object LargeImage { get; set; }
    }

    public partial class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public string AvailabilityClassName { get; set; } = string.Empty;

        internal override RibbonItem CreateItem(RibbonPanel panel) => new PushButton(this, panel);
    }

    public abstract partial class RibbonItem
    {
        protected RibbonItem(RibbonItemData data, RibbonPanel panel)
        {
            Name = data.Name;
            ToolTip = data.ToolTip;
            ToolTipImage = data.ToolTipImage;
            LongDescription = data.LongDescription;
            Panel = panel;
        }

        public string Name { get; }
        public string ToolTip { get; set; }
        public object ToolTipImage { get; set; }
        public string LongDescription { get; set; }
        public string ItemText { get; set; }
        public abstract RibbonItemType ItemType { get; }

        /// <summary>Панель кнопки (для хоста).</summary>
        public RibbonPanel Panel { get; }
    }

    public partial class RibbonButton : RibbonItem
    {
        protected RibbonButton(ButtonData data, RibbonPanel panel) : base(data, panel)
        {
            ItemText = data.Text;
            Image = data.Image;
            LargeImage = data.LargeImage;
        }

        public object Image { get; set; }
        public object LargeImage { get; set; }
        public override RibbonItemType ItemType => RibbonItemType.PushButton;
    }

    public partial class PushButton : RibbonButton
    {
        internal PushButton(PushButtonData data, RibbonPanel panel) : base(data, panel)
        {
            AssemblyName = data.AssemblyName;
            ClassName = data.ClassName;
            AvailabilityClassName = data.AvailabilityClassName;
        }

        public string AssemblyName { get; set; }
        public string ClassName { get; }
        public string AvailabilityClassName { get; set; }
    }
}
