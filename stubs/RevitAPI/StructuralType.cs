// Stand-in for the Revit API (Autodesk.Revit.DB.Structure), written for FenbeVel from its call sites; not Autodesk's code.
namespace Autodesk.Revit.DB.Structure
{
    /// <summary>The structural role of a new family instance.</summary>
    public enum StructuralType { NonStructural = 0, Beam = 1, Brace = 2, Column = 3, Footing = 4, UnknownFraming = 5 }
}
