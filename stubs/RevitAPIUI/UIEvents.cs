// Stand-in for the Revit API (Autodesk.Revit.UI events, views and documents), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI.Events
{
    public partial class ViewActivatedEventArgs : EventArgs
    {
        public ViewActivatedEventArgs(View previousActiveView, View currentActiveView)
        {
            PreviousActiveView = previousActiveView;
            CurrentActiveView = currentActiveView;
        }

        public View PreviousActiveView { get; }
        public View CurrentActiveView { get; }
    }

    public partial class IdlingEventArgs : EventArgs { }
}

namespace Autodesk.Revit.UI
{
    public partial class UIApplication
    {
        public event EventHandler<ViewActivatedEventArgs> ViewActivated;
        public event EventHandler<IdlingEventArgs> Idling;

        /// <summary>Raises ViewActivated, as Revit does when the user switches views.</summary>
        public void RaiseViewActivated(ViewActivatedEventArgs e) => ViewActivated?.Invoke(this, e);
        /// <summary>Raises Idling, as Revit does when it has nothing to do.</summary>
        public void RaiseIdling() => Idling?.Invoke(this, new IdlingEventArgs());
    }

    /// <summary>A view window open in the session; its on-screen extent exists only in Revit.</summary>
    public partial class UIView
    {
        public UIView(ElementId viewId) { ViewId = viewId; }
        public ElementId ViewId { get; }
        public Rectangle GetWindowRectangle() => throw new NotSupportedException("UIView.GetWindowRectangle (Revit's window)");
        public IList<XYZ> GetZoomCorners() => throw new NotSupportedException("UIView.GetZoomCorners (Revit's window)");
    }

    public partial class UIDocument
    {
        /// <summary>The open view windows: the active view's only.</summary>
        public IList<UIView> GetOpenUIViews() =>
            Document.ActiveView == null ? new List<UIView>() : new List<UIView> { new UIView(Document.ActiveView.Id) };
    }
}

namespace Autodesk.Revit.UI
{
    public partial class UIView
    {
        /// <summary>The last rectangle zoomed to (the stand-in keeps it; Revit redraws the view).</summary>
        public (XYZ Min, XYZ Max)? ZoomedTo { get; private set; }
        public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2) => ZoomedTo = (viewCorner1, viewCorner2);
    }
}

namespace Autodesk.Revit.UI.Selection
{
    [Flags]
    public enum ObjectSnapTypes { None = 0, Endpoints = 1, Midpoints = 2, Nearest = 4, WorkPlaneGrid = 8, Intersections = 16, Centers = 32, Perpendicular = 64, Tangents = 128, Quadrants = 256, Points = 512, CodePoints = 1024 }

    public partial class Selection
    {
        public XYZ PickPoint(ObjectSnapTypes snapSettings, string statusPrompt) => throw new Autodesk.Revit.Exceptions.OperationCanceledException();

        private List<Reference> _references = new List<Reference>();
        public void SetReferences(IList<Reference> references) => _references = new List<Reference>(references);
        public IList<Reference> GetReferences() => new List<Reference>(_references);
    }
}
