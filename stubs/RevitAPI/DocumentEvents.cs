// Stand-in for the Revit API (Autodesk.Revit.DB.Events and application events), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Events
{
    public partial class DocumentChangedEventArgs : EventArgs
    {
        private readonly Document _document;
        public DocumentChangedEventArgs(Document document) { _document = document; }
        public Document GetDocument() => _document;
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public event EventHandler<Autodesk.Revit.DB.Events.DocumentChangedEventArgs> DocumentChanged;

        /// <summary>Raises DocumentChanged, as Revit does after a transaction changes a document.</summary>
        public void RaiseDocumentChanged(Autodesk.Revit.DB.Events.DocumentChangedEventArgs e) => DocumentChanged?.Invoke(this, e);
    }
}
