// Stand-in for the Revit API (Autodesk.Revit.UI.Selection and selection events), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing = 0, Element = 1, PointOnElement = 2, Edge = 3, Face = 4, LinkedElement = 5, Subelement = 6 }

    public enum PickBoxStyle { Crossing = 0, Enclosing = 1, Directional = 2 }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    public partial class PickedBox
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
    }

    /// <summary>
    /// The user's selection. Picking needs a user at the screen: every Pick* here acts as if the
    /// user pressed Esc and throws OperationCanceledException.
    /// </summary>
    public partial class Selection
    {
        private List<ElementId> _ids = new List<ElementId>();

        public ICollection<ElementId> GetElementIds() => new List<ElementId>(_ids);
        /// <summary>
        /// Only keeps a copy of the ids; with no views here nothing is highlighted, whereas Revit
        /// shows the new selection on screen.
        /// </summary>
        public void SetElementIds(ICollection<ElementId> elementIds) { _ids = new List<ElementId>(elementIds); }

        private static Exception Cancelled() => new Autodesk.Revit.Exceptions.OperationCanceledException();

        public Reference PickObject(ObjectType objectType) => throw Cancelled();
        public Reference PickObject(ObjectType objectType, string statusPrompt) => throw Cancelled();
        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter) => throw Cancelled();
        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt) => throw Cancelled();
        public IList<Reference> PickObjects(ObjectType objectType) => throw Cancelled();
        public IList<Reference> PickObjects(ObjectType objectType, string statusPrompt) => throw Cancelled();
        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter) => throw Cancelled();
        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt) => throw Cancelled();
        public IList<Element> PickElementsByRectangle() => throw Cancelled();
        public IList<Element> PickElementsByRectangle(string statusPrompt) => throw Cancelled();
        public IList<Element> PickElementsByRectangle(ISelectionFilter selectionFilter, string statusPrompt) => throw Cancelled();
        public XYZ PickPoint() => throw Cancelled();
        public XYZ PickPoint(string statusPrompt) => throw Cancelled();
        public PickedBox PickBox(PickBoxStyle style) => throw Cancelled();
        public PickedBox PickBox(PickBoxStyle style, string statusPrompt) => throw Cancelled();
    }
}

namespace Autodesk.Revit.UI.Events
{
    public partial class SelectionChangedEventArgs : EventArgs
    {
        private readonly Document _document;
        private readonly ICollection<ElementId> _selected;

        public SelectionChangedEventArgs(Document document, ICollection<ElementId> selected)
        {
            _document = document;
            _selected = selected;
        }

        public Document GetDocument() => _document;
        public ICollection<ElementId> GetSelectedElements() => new List<ElementId>(_selected);
    }
}
