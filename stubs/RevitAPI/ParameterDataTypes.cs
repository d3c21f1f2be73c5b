// Stand-in for the Revit API (Autodesk.Revit.DB parameter data types), written for FenbeVel from its call sites; not Autodesk's code.
namespace Autodesk.Revit.DB
{
    /// <summary>Spec ids: the kinds of value a parameter can hold.</summary>
    public static partial class SpecTypeId
    {
        public static partial class Reference
        {
        }
    }
}
