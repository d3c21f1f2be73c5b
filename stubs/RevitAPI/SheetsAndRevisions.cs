// Stand-in for the Revit API (Autodesk.Revit.DB view kinds, sheets, revisions, viewports, project information), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewType
    {
        Undefined = 0, FloorPlan = 1, CeilingPlan = 2, Elevation = 3, ThreeD = 4, Schedule = 5, DrawingSheet = 6,
        ProjectBrowser = 7, DraftingView = 10, Legend = 11, SystemBrowser = 12, EngineeringPlan = 115, AreaPlan = 116,
        Section = 117, Detail = 118, Internal = 214,
    }

    public partial class View
    {
        public bool IsTemplate { get; set; }
        public ViewType ViewType { get; set; }
    }

    public partial class ViewSheet
    {
        private List<ElementId> _revisionIds = new List<ElementId>();

        public string SheetNumber { get; set; } = string.Empty;
        /// <summary>The sheet collection the sheet belongs to; InvalidElementId for none.</summary>
        public ElementId SheetCollectionId { get; set; } = ElementId.InvalidElementId;

        public void SetAdditionalRevisionIds(ICollection<ElementId> revisionIds)
        {
            Document?.RequireTransaction();
            _revisionIds = new List<ElementId>(revisionIds);
        }

        /// <summary>The revision on the sheet with the highest sequence number; InvalidElementId for none.</summary>
        public ElementId GetCurrentRevision() =>
            _revisionIds.Select(id => Document?.GetElement(id) as Revision).Where(r => r != null)
                .OrderByDescending(r => r.SequenceNumber).FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
    }

    public partial class Revision
    {
        public int SequenceNumber { get; set; }
    }

    public partial class Viewport
    {
        public ElementId SheetId { get; set; } = ElementId.InvalidElementId;
        public ElementId ViewId { get; set; } = ElementId.InvalidElementId;
    }

    public partial class Element
    {
        public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;
    }

    public partial class Document
    {
        public ProjectInfo ProjectInformation => Elements.OfType<ProjectInfo>().FirstOrDefault();
    }
}

