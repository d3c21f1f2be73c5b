// Stand-in for the Revit API (Autodesk.Revit.UI.Selection and selection events), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    /// <summary>The user's selection.</summary>
    public class Selection
    {
        private List<ElementId> _ids = new List<ElementId>();

        public ICollection<ElementId> GetElementIds() => new List<ElementId>(_ids);
        public void SetElementIds(ICollection<ElementId> elementIds) { _ids = new List<ElementId>(elementIds); }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class SelectionChangedEventArgs : EventArgs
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
