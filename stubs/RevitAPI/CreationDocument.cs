// Stand-in for the Revit API (Autodesk.Revit.Creation.Document), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation
{
    /// <summary>Creates elements in a document.</summary>
    public partial class Document
    {
        /// <summary>An instance of the type at the point.</summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType)
        {
            _document.RequireTransaction();
            if (symbol == null || !symbol.IsActive) throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not active.");
            return _document.Add(new FamilyInstance { TypeId = symbol.Id, Category = symbol.Category ?? symbol.Family?.FamilyCategory, Location = new LocationPoint(location) });
        }

        /// <summary>A face-based instance on the face the reference names, turned so its X runs along referenceDirection.</summary>
        public FamilyInstance NewFamilyInstance(Reference reference, XYZ location, XYZ referenceDirection, FamilySymbol symbol)
        {
            _document.RequireTransaction();
            if (symbol == null || !symbol.IsActive) throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not active.");
            Element host = _document.GetElement(reference) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The reference names no element.");
            var instance = new FamilyInstance
            {
                TypeId = symbol.Id,
                Category = symbol.Category ?? symbol.Family?.FamilyCategory,
                Host = host,
                HostFace = reference,
                Location = new LocationPoint(location, Math.Atan2(referenceDirection.Y, referenceDirection.X))
            };
            instance.AddParameter(new InternalDefinition { Name = "Comments", BuiltInParameter = BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS }, StorageType.String);
            foreach (Parameter p in symbol.InstanceParameterTemplates)
                instance.AddParameter(p.Definition, p.StorageType);
            return _document.Add(instance);
        }

        public ReferencePlane NewReferencePlane2(XYZ bubbleEnd, XYZ freeEnd, XYZ thirdPnt, View dBView)
        {
            _document.RequireTransaction();
            Plane.CreateByThreePoints(bubbleEnd, freeEnd, thirdPnt);
            return _document.Add(new ReferencePlane { BubbleEnd = bubbleEnd, FreeEnd = freeEnd, ThirdPoint = thirdPnt });
        }

        /// <summary>Fittings are family instances sized and joined by Revit's MEP engine.</summary>
        public FamilyInstance NewTeeFitting(Connector connector1, Connector connector2, Connector connector3) =>
            throw new NotSupportedException("Document.NewTeeFitting (Revit's MEP engine)");

        public FamilyInstance NewElbowFitting(Connector connector1, Connector connector2) =>
            throw new NotSupportedException("Document.NewElbowFitting (Revit's MEP engine)");
    }
}

namespace Autodesk.Revit.DB
{
    public partial class ReferencePlane
    {
        public XYZ BubbleEnd { get; internal set; }
        public XYZ FreeEnd { get; internal set; }
        internal XYZ ThirdPoint { get; set; }
    }

    public partial class FamilySymbol
    {
        /// <summary>The instance parameters the family gives each instance (set by a test).</summary>
        public System.Collections.Generic.List<Parameter> InstanceParameterTemplates { get; } = new System.Collections.Generic.List<Parameter>();
    }

    public partial class FamilyInstance
    {
        /// <summary>The face a face-based instance stands on.</summary>
        public Reference HostFace { get; set; }
        public FamilyInstance SuperComponent { get; set; }
        public bool FacingFlipped { get; private set; }
        public bool CanFlipFacing => true;
        public bool flipFacing() { Document?.RequireTransaction(); FacingFlipped = !FacingFlipped; return true; }
    }
}
