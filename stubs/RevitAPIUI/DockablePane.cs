// Stand-in for the Revit API (Autodesk.Revit.UI dockable panes), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Windows;

namespace Autodesk.Revit.UI
{
    public partial class DockablePaneId
    {
        public DockablePaneId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
        public override bool Equals(object obj) => obj is DockablePaneId other && other.Guid == Guid;
        public override int GetHashCode() => Guid.GetHashCode();
    }

    public enum DockPosition { Top = 56, Left = 57, Right = 58, Bottom = 59, Tabbed = 60, Floating = 61 }

    public partial class DockablePaneState
    {
        public DockPosition DockPosition { get; set; } = DockPosition.Floating;
        public DockablePaneId TabBehind { get; set; }
    }

    public partial class DockablePaneProviderData
    {
        public FrameworkElement FrameworkElement { get; set; }
        public bool VisibleByDefault { get; set; } = true;
        public DockablePaneState InitialState { get; set; }
    }

    public interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }

    /// <summary>Revit's own panes.</summary>
    public static partial class DockablePanes
    {
        public static partial class BuiltInDockablePanes
        {
            public static DockablePaneId PropertiesPalette { get; } = new DockablePaneId(new Guid("B0D6A9F2-6B3C-4C1F-9E54-2B8C9F1D3A10"));
            public static DockablePaneId ProjectBrowser { get; } = new DockablePaneId(new Guid("B0D6A9F2-6B3C-4C1F-9E54-2B8C9F1D3A11"));
        }
    }

    /// <summary>A registered pane: its title and whether it is shown.</summary>
    public partial class DockablePane
    {
        internal DockablePane(DockablePaneId id, string title, DockablePaneProviderData data)
        {
            Id = id; _title = title; Data = data; _shown = data.VisibleByDefault;
        }

        private string _title;
        private bool _shown;

        public DockablePaneId Id { get; }
        internal DockablePaneProviderData Data { get; }

        public void SetTitle(string title) { _title = title; }
        public string GetTitle() => _title;
        public bool IsShown() => _shown;
        /// <summary>
        /// Show and Hide only change a flag in this stub and display nothing, unlike Revit, where
        /// they show or hide the pane's window.
        /// </summary>
        public void Show() { _shown = true; }
        public void Hide() { _shown = false; }
        public bool IsValidObject => true;
    }
}
