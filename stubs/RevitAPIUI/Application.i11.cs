// Stand-in for the Revit API (Autodesk.Revit.UI application events), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public partial class UIApplication
    {
        /// <summary>Raised when the user's selection changes.</summary>
        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;

        /// <summary>Raises SelectionChanged, as Revit does after the user selects.</summary>
        public void RaiseSelectionChanged(SelectionChangedEventArgs e) => SelectionChanged?.Invoke(this, e);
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
    }
}
