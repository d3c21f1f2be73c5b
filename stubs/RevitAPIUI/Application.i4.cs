// Stand-in for the Revit API (Autodesk.Revit.UI documents and selection events), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public partial class UIApplication
    {
        /// <summary>Raised when the user's selection changes (a test raises it through <see cref="OnSelectionChanged"/>).</summary>
        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;

        public void OnSelectionChanged(SelectionChangedEventArgs args) => SelectionChanged?.Invoke(this, args);
    }

    public partial class UIDocument
    {
        private UIApplication _application;

        /// <summary>The session the document is open in.</summary>
        public UIApplication Application
        {
            get => _application ??= new UIApplication { ActiveUIDocument = this };
            set => _application = value;
        }

        /// <summary>Makes the view the active one (Revit switches once the command ends).</summary>
        public void RequestViewChange(View view)
        {
            if (view == null || view.IsTemplate || view.Document != Document)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot be made active.");
            Document.ActiveView = view;
        }
    }
}
