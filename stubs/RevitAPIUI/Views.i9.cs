// Stand-in for the Revit API (Autodesk.Revit.UI views and the document's session), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    /// <summary>A view window open on the screen.</summary>
    public partial class UIView
    {
        public UIView(ElementId viewId) { ViewId = viewId; }

        public ElementId ViewId { get; }

        /// <summary>Zooming draws on the screen; the stand-in has none.</summary>
        public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2) =>
            throw new NotSupportedException("UIView.ZoomAndCenterRectangle");
    }

    public partial class UIDocument
    {
        private UIApplication _application;

        /// <summary>The session the document is open in; one whose active document is this one when none was given.</summary>
        public UIApplication Application => _application ??= new UIApplication { ActiveUIDocument = this };

        /// <summary>The view windows open on the document: the stand-in opens one, on the active view.</summary>
        public IList<UIView> GetOpenUIViews()
        {
            var views = new List<UIView>();
            if (Document.ActiveView != null) views.Add(new UIView(Document.ActiveView.Id));
            return views;
        }

        /// <summary>Showing an element opens and zooms a view on the screen; the stand-in has none.</summary>
        public void ShowElements(ElementId elementId) => throw new NotSupportedException("UIDocument.ShowElements");
    }

    public partial class UIApplication
    {
        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;

        /// <summary>Raises SelectionChanged, as Revit does when the user selects (sender: the session).</summary>
        public void RaiseSelectionChanged(SelectionChangedEventArgs e) => SelectionChanged?.Invoke(this, e);
    }
}
