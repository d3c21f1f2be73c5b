// Stand-in for the Revit API (Autodesk.Revit.UI start-up application and ribbon), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    /// <summary>The Revit session as an add-in sees it at start-up and shut-down.</summary>
    public partial class UIControlledApplication
    {
        private readonly Dictionary<string, List<RibbonPanel>> _tabs = new Dictionary<string, List<RibbonPanel>>();

        public UIControlledApplication() : this(new Autodesk.Revit.ApplicationServices.ControlledApplication()) { }
        public UIControlledApplication(Autodesk.Revit.ApplicationServices.ControlledApplication application) { ControlledApplication = application; }

        public Autodesk.Revit.ApplicationServices.ControlledApplication ControlledApplication { get; }

        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;

        /// <summary>Raises SelectionChanged, as Revit does when the user selects (sender: the session).</summary>
        public void RaiseSelectionChanged(UIApplication sender, SelectionChangedEventArgs e) => SelectionChanged?.Invoke(sender, e);

        public void CreateRibbonTab(string tabName)
        {
            if (_tabs.ContainsKey(tabName))
                throw new Autodesk.Revit.Exceptions.ArgumentException("Tab " + tabName + " already exists.");
            _tabs[tabName] = new List<RibbonPanel>();
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!_tabs.TryGetValue(tabName, out List<RibbonPanel> panels))
                throw new Autodesk.Revit.Exceptions.ArgumentException("No tab " + tabName + ".");
            if (panels.Any(p => p.Name == panelName))
                throw new Autodesk.Revit.Exceptions.ArgumentException("Panel " + panelName + " already exists.");
            var panel = new RibbonPanel(panelName);
            panels.Add(panel);
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName) =>
            _tabs.TryGetValue(tabName, out List<RibbonPanel> panels) ? new List<RibbonPanel>(panels) : throw new Autodesk.Revit.Exceptions.ArgumentException("No tab " + tabName + ".");

        /// <summary>Registers a pane; the provider sets it up at once.</summary>
        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
        {
            var data = new DockablePaneProviderData();
            provider.SetupDockablePane(data);
            UIApplication.RegisterPane(new DockablePane(id, title, data));
        }
    }

    public enum ContextualHelpType { Url = 1, ChmFile = 2, ContextId = 3 }

    public partial class ContextualHelp
    {
        public ContextualHelp(ContextualHelpType type, string path) { HelpType = type; HelpPath = path; }
        public ContextualHelpType HelpType { get; }
        public string HelpPath { get; }
    }

    public abstract partial class RibbonItemData
    {
        protected RibbonItemData(string name, string text) { Name = name; Text = text; }
        public string Name { get; }
        public string Text { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        public ImageSource ToolTipImage { get; set; }
        internal ContextualHelp Help { get; private set; }
        public void SetContextualHelp(ContextualHelp help) { Help = help; }
    }

    public abstract partial class ButtonData : RibbonItemData
    {
        protected ButtonData(string name, string text) : base(name, text) { }
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
    }

    public partial class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName; ClassName = className;
        }
        public string AssemblyName { get; }
        public string ClassName { get; }
    }

    public partial class PulldownButtonData : ButtonData
    {
        public PulldownButtonData(string name, string text) : base(name, text) { }
    }

    public partial class RibbonItem
    {
        internal RibbonItem(RibbonItemData data)
        {
            Name = data.Name; ItemText = data.Text; ToolTip = data.ToolTip; LongDescription = data.LongDescription;
        }
        public string Name { get; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
    }

    public partial class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData data) : base(data)
        {
            AssemblyName = data.AssemblyName; ClassName = data.ClassName; Image = data.Image; LargeImage = data.LargeImage;
        }
        public string AssemblyName { get; }
        public string ClassName { get; }
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
    }

    public partial class PulldownButton : RibbonItem
    {
        private readonly List<PushButton> _items = new List<PushButton>();
        internal PulldownButton(PulldownButtonData data) : base(data) { }
        public PushButton AddPushButton(PushButtonData data)
        {
            var button = new PushButton(data);
            _items.Add(button);
            return button;
        }
        public IList<PushButton> GetItems() => new List<PushButton>(_items);
    }

    public partial class RibbonPanel
    {
        private readonly List<RibbonItem> _items = new List<RibbonItem>();
        internal RibbonPanel(string name) { Name = name; }
        public string Name { get; }
        /// <summary>
        /// Title is read-only and always equals the panel's name in this stub, unlike Revit, where
        /// a panel's title can be set apart from its name.
        /// </summary>
        public string Title { get => Name; }

        public RibbonItem AddItem(RibbonItemData data)
        {
            // Only push button and pulldown button data are accepted here; other kinds that
            // Revit's AddItem takes, such as split buttons, combo boxes or text boxes, throw in
            // this stub.
            RibbonItem item = data switch
            {
                PushButtonData push => new PushButton(push),
                PulldownButtonData pull => new PulldownButton(pull),
                _ => throw new Autodesk.Revit.Exceptions.ArgumentException("Unsupported ribbon item.")
            };
            if (_items.Any(i => i.Name == item.Name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("Item " + item.Name + " already exists in the panel.");
            _items.Add(item);
            return item;
        }

        /// <summary>
        /// Adds each item in turn through AddItem as ordinary panel items, with no record that they
        /// form a stack, unlike Revit, which shows them stacked in one column.
        /// </summary>
        public IList<RibbonItem> AddStackedItems(RibbonItemData item1, RibbonItemData item2) => new List<RibbonItem> { AddItem(item1), AddItem(item2) };
        public IList<RibbonItem> AddStackedItems(RibbonItemData item1, RibbonItemData item2, RibbonItemData item3) =>
            new List<RibbonItem> { AddItem(item1), AddItem(item2), AddItem(item3) };

        public IList<RibbonItem> GetItems() => new List<RibbonItem>(_items);
    }
}
