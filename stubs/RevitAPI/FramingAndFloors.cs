// Stand-in for the Revit API (Autodesk.Revit.DB.Structure framing, placed instances, floors), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB.Structure
{
    public static partial class StructuralFramingUtils
    {
        public static void DisallowJoinAtEnd(FamilyInstance familyInstance, int end)
        {
            if (end != 0 && end != 1) throw new Autodesk.Revit.Exceptions.ArgumentException("The end must be 0 or 1.");
            familyInstance.Document?.RequireTransaction();
            familyInstance.JoinDisallowed[end] = true;
        }
    }
}

namespace Autodesk.Revit.DB
{
    public enum ShellLayerType { Interior = 0, Exterior = 1 }

    public partial class FamilyInstance
    {
        public StructuralType StructuralType { get; internal set; }
        internal bool[] JoinDisallowed { get; } = new bool[2];
    }

    public partial class Floor
    {
        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId)
        {
            if (!(document.GetElement(floorTypeId) is FloorType))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a floor type.");
            if (!(document.GetElement(levelId) is Level))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a level.");
            // Only the loops' being closed is checked in this stub; Revit also rejects loops that
            // cross each other, are not planar or do not lie parallel to the horizontal plane.
            if (profile == null || profile.Count == 0 || profile.Any(l => l.IsOpen()))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The profile must be closed loops.");
            var floor = document.Add(new Floor
            {
                TypeId = floorTypeId,
                LevelId = levelId,
                Category = Category.GetCategory(document, BuiltInCategory.OST_Floors),
            });
            document.ApplyBindings(floor);
            return floor;
        }
    }

    public static partial class HostObjectUtils
    {
        /// <summary>
        /// Always throws NotSupportedException in this stub, unlike Revit, which returns references
        /// to the interior or exterior side faces of the wall or other host.
        /// </summary>
        public static IList<Reference> GetSideFaces(HostObject hostObject, ShellLayerType shellLayerType) =>
            throw new NotSupportedException("HostObjectUtils.GetSideFaces (Revit's geometry kernel finds a wall's side faces)");
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Document
    {
        /// <summary>An instance at a point, on a level; a column gets its base and top level parameters.</summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            FamilyInstance fi = New(symbol, level, structuralType);
            fi.Location = new LocationPoint(location);
            if (structuralType == StructuralType.Column)
            {
                fi.GiveBuiltIn(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM, StorageType.ElementId);
                fi.GiveBuiltIn(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM, StorageType.ElementId);
                fi.GiveBuiltIn(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM, StorageType.Double);
                fi.GiveBuiltIn(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM, StorageType.Double);
                fi.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM).Set(level.Id);
                fi.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM).Set(level.Id);
                fi.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM).Set(0.0);
                fi.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM).Set(0.0);
            }
            return fi;
        }

        /// <summary>An instance driven by a curve (a beam), on a level.</summary>
        public FamilyInstance NewFamilyInstance(Curve curve, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            FamilyInstance fi = New(symbol, level, structuralType);
            fi.Location = new LocationCurve(curve);
            return fi;
        }

        private FamilyInstance New(FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            _document.RequireTransaction();
            if (symbol == null || _document.GetElement(symbol.Id) != symbol)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not in the document.");
            if (!symbol.IsActive)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not active.");
            var fi = _document.Add(new FamilyInstance
            {
                TypeId = symbol.Id,
                Category = symbol.Category ?? symbol.Family?.FamilyCategory,
                LevelId = level?.Id ?? ElementId.InvalidElementId,
                StructuralType = structuralType,
            });
            _document.ApplyBindings(fi);
            return fi;
        }
    }
}
