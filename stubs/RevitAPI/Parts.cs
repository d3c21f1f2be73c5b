// Stand-in for the Revit API (Autodesk.Revit.DB parts), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>An element of the host model or of a link.</summary>
    public partial class LinkElementId
    {
        public LinkElementId(ElementId hostElementId) { HostElementId = hostElementId; }
        public LinkElementId(ElementId linkInstanceId, ElementId linkedElementId) { LinkInstanceId = linkInstanceId; LinkedElementId = linkedElementId; }
        public ElementId HostElementId { get; } = ElementId.InvalidElementId;
        public ElementId LinkInstanceId { get; } = ElementId.InvalidElementId;
        public ElementId LinkedElementId { get; } = ElementId.InvalidElementId;
    }

    public enum PartsVisibility { ShowPartsOnly = 0, ShowOriginalOnly = 1, ShowPartsAndOriginal = 2 }

    /// <summary>A part of a host's layer (or of a divided part): its sources are set when it is made.</summary>
    public partial class Part
    {
        public List<LinkElementId> SourceElementIds { get; } = new List<LinkElementId>();
        public List<ElementId> OriginalCategoryIds { get; } = new List<ElementId>();
        public ICollection<LinkElementId> GetSourceElementIds() => SourceElementIds.ToList();
        public ICollection<ElementId> GetSourceElementOriginalCategoryIds() => OriginalCategoryIds.ToList();
    }

    public partial class PartMaker : Element
    {
        internal PartMakerMethodToDivideVolumes Method { get; set; }
    }

    public partial class PartMakerMethodToDivideVolumes
    {
        /// <summary>Whether a family can shape division edges; only profile families can.</summary>
        public static bool CanBeDivisionProfile(ElementId familyId, Document document) =>
            document.GetElement(familyId) is Family family && family.FamilyCategory?.Name == "Profiles";

        public double DivisionGap { get; set; }
        public ElementId ProfileFamilyId { get; set; } = ElementId.InvalidElementId;
        public ElementId ProfileType { get; set; } = ElementId.InvalidElementId;
        public double ProfileOffset { get; set; }
        public bool ProfileFlipAcross { get; set; }
        public bool ProfileFlipAlong { get; set; }
        public void SetProfileType(ElementId profileType) => ProfileType = profileType;
    }

    public static partial class PartUtils
    {
        private static IEnumerable<Part> Children(Document document, ElementId sourceId) =>
            document.Elements.OfType<Part>().Where(p => p.SourceElementIds.Any(s => s.HostElementId == sourceId));

        public static bool HasAssociatedParts(Document document, ElementId elementId) => Children(document, elementId).Any();

        /// <summary>The parts made from the element; with includeAllChildren, their parts too.</summary>
        public static ICollection<ElementId> GetAssociatedParts(Document document, ElementId elementId, bool includePartsWithAssociatedParts, bool includeAllChildren)
        {
            var found = new List<ElementId>();
            var todo = new Queue<ElementId>(new[] { elementId });
            while (todo.Count > 0)
            {
                foreach (Part part in Children(document, todo.Dequeue()))
                {
                    bool divided = HasAssociatedParts(document, part.Id);
                    if (!divided || includePartsWithAssociatedParts) found.Add(part.Id);
                    if (includeAllChildren && divided) todo.Enqueue(part.Id);
                }
            }
            return found;
        }

        public static bool AreElementsValidForCreateParts(Document document, ICollection<ElementId> elementIds) =>
            elementIds.All(id => document.GetElement(id) is HostObject && !HasAssociatedParts(document, id));

        /// <summary>Parts that have not been divided already.</summary>
        public static bool ArePartsValidForDivide(Document document, ICollection<ElementId> elementIds) =>
            elementIds.Count > 0 && elementIds.All(id => document.GetElement(id) is Part && !HasAssociatedParts(document, id));

        /// <summary>Parts take their shapes from the host's layers in Revit's geometry kernel.</summary>
        public static void CreateParts(Document document, ICollection<ElementId> hostIds) =>
            throw new NotSupportedException("PartUtils.CreateParts (Revit's geometry kernel)");

        public static PartMaker DivideParts(Document document, ICollection<ElementId> elementIdsToDivide, ICollection<ElementId> intersectingReferenceIds, IList<Curve> curveArray, ElementId sketchPlaneId) =>
            throw new NotSupportedException("PartUtils.DivideParts (Revit's geometry kernel)");

        /// <summary>The gap and profile settings of a divide.</summary>
        public static PartMakerMethodToDivideVolumes GetPartMakerMethodToDivideVolumeFW(PartMaker partMaker) =>
            partMaker.Method ??= new PartMakerMethodToDivideVolumes();
    }
}
