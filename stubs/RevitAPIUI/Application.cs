// Stand-in for the Revit API (Autodesk.Revit.UI application and commands), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    /// <summary>The running Revit session, with the document the user works in.</summary>
    public partial class UIApplication
    {
        public UIApplication() : this(new Autodesk.Revit.ApplicationServices.Application()) { }
        public UIApplication(Autodesk.Revit.ApplicationServices.Application application) { _application = application; }

        private readonly Autodesk.Revit.ApplicationServices.Application _application;
        /// <summary>One application for the session and its documents: the active document's, else the session's own.</summary>
        public Autodesk.Revit.ApplicationServices.Application Application => ActiveUIDocument?.Document.Application ?? _application;
        public UIDocument ActiveUIDocument { get; set; }
        /// <summary>Handle of Revit's main window; zero when there is none.</summary>
        public IntPtr MainWindowHandle { get; set; }

        private static readonly Dictionary<DockablePaneId, DockablePane> _panes = new Dictionary<DockablePaneId, DockablePane>();

        internal static void RegisterPane(DockablePane pane)
        {
            lock (_panes)
            {
                if (_panes.ContainsKey(pane.Id))
                    throw new Autodesk.Revit.Exceptions.InvalidOperationException("The pane is already registered.");
                _panes[pane.Id] = pane;
            }
        }

        /// <summary>A pane registered in this session; throws when none has that id.</summary>
        public DockablePane GetDockablePane(DockablePaneId id)
        {
            lock (_panes)
                return _panes.TryGetValue(id, out DockablePane pane) ? pane : throw new Autodesk.Revit.Exceptions.InvalidOperationException("No dockable pane is registered with that id.");
        }
    }

    public partial class UIDocument
    {
        public UIDocument(Document document) { Document = document; Selection = new Autodesk.Revit.UI.Selection.Selection(); }
        public Document Document { get; }
        public Autodesk.Revit.UI.Selection.Selection Selection { get; }

        public View ActiveView
        {
            get => Document.ActiveView;
            set => Document.ActiveView = value;
        }

        public View ActiveGraphicalView => Document.ActiveView;
        public void RefreshActiveView() { }
    }

    public partial class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
        public IDictionary<string, string> JournalData { get; } = new Dictionary<string, string>();
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { Accepted = 0, Pending = 1, Denied = 2, TimedOut = 3 }

    /// <summary>
    /// A request to run a handler in Revit's API context. Revit runs raised handlers when it is
    /// idle; the stand-in runs them when <see cref="RunPending"/> is called.
    /// </summary>
    public partial class ExternalEvent : IDisposable
    {
        private static readonly List<ExternalEvent> _raised = new List<ExternalEvent>();
        private readonly IExternalEventHandler _handler;
        private bool _disposed;

        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) =>
            new ExternalEvent(handler ?? throw new ArgumentNullException(nameof(handler)));

        public bool IsPending { get; private set; }

        public ExternalEventRequest Raise()
        {
            if (_disposed) return ExternalEventRequest.Denied;
            if (IsPending) return ExternalEventRequest.Pending;
            IsPending = true;
            lock (_raised) _raised.Add(this);
            return ExternalEventRequest.Accepted;
        }

        /// <summary>Runs every raised handler once, as Revit does when it next becomes idle.</summary>
        public static void RunPending(UIApplication app)
        {
            List<ExternalEvent> due;
            lock (_raised) { due = new List<ExternalEvent>(_raised); _raised.Clear(); }
            foreach (ExternalEvent e in due)
            {
                e.IsPending = false;
                if (!e._disposed) e._handler.Execute(app);
            }
        }

        public void Dispose() { _disposed = true; }
    }
}
