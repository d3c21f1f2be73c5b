// Stand-in for the Revit API (Autodesk.Revit.DB enumerations), written for FenbeVel from its call sites; not Autodesk's code.
// Only the members FenbeVel uses. Names that Revit gives to one parameter share one value.
namespace Autodesk.Revit.DB
{
    public enum BuiltInParameter : long
    {
        INVALID = -1,
        ALL_MODEL_TYPE_MARK = -1002002,
        WINDOW_TYPE_ID = ALL_MODEL_TYPE_MARK,
        ALL_MODEL_MARK = -1001203,
        ALL_MODEL_INSTANCE_COMMENTS = -1010106,
        FLOOR_HEIGHTABOVELEVEL_PARAM = -1001504,
        FUNCTION_PARAM = -1001007,
        ALL_MODEL_TYPE_FUNCTION = FUNCTION_PARAM,
    }

    public enum BuiltInCategory : long
    {
        INVALID = -1,
        OST_Walls = -2000011,
        OST_Windows = -2000014,
        OST_Doors = -2000023,
        OST_Floors = -2000032,
        OST_Roofs = -2000035,
        OST_Ceilings = -2000038,
        OST_CurtainWallPanels = -2000170,
        OST_Materials = -2000700,
        OST_FloorOpening = -2000898,
        OST_ShaftOpening = -2000996,
        OST_GenericModel = -2000151,
        OST_StructuralColumns = -2001330,
        OST_StructuralFraming = -2001320,
    }

    public enum MaterialFunctionAssignment { None = 0, Structure = 1, Substrate = 2, Insulation = 3, Finish1 = 4, Finish2 = 5, Membrane = 100, StructuralDeck = 200 }

    public enum WallFunction { Interior = 0, Exterior = 1, Foundation = 2, Retaining = 3, Soffit = 4, CoreShaft = 5 }
}
