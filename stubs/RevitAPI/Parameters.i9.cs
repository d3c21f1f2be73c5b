// Stand-in for the Revit API (Autodesk.Revit.DB parameter data types), written for FenbeVel from its call sites; not Autodesk's code.
namespace Autodesk.Revit.DB
{
    public abstract partial class Definition
    {
        private ForgeTypeId _dataType = new ForgeTypeId();

        /// <summary>The kind of value the parameter holds (a spec id).</summary>
        public ForgeTypeId GetDataType() => _dataType;

        /// <summary>Sets the kind of value (the stand-in's way of defining the parameter).</summary>
        public void SetDataType(ForgeTypeId dataType) => _dataType = dataType ?? new ForgeTypeId();
    }

    /// <summary>Spec ids: the kinds of value a parameter can hold.</summary>
    public static partial class SpecTypeId
    {
        public static partial class Reference
        {
            public static ForgeTypeId Material { get; } = new ForgeTypeId("autodesk.spec.reference:material");
        }
    }
}
