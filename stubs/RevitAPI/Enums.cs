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
        FAMILY_BASE_LEVEL_PARAM = -1001360,
        FAMILY_LEVEL_PARAM = -1001352,
        FLOOR_PARAM_IS_STRUCTURAL = -1001218,
        FUNCTION_PARAM = -1001007,
        ALL_MODEL_TYPE_FUNCTION = FUNCTION_PARAM,
        RBS_PIPE_DIAMETER_PARAM = -1140202,
        RBS_PIPING_SYSTEM_TYPE_PARAM = -1140259,
        SKETCH_PLAN_LEVEL_PARAM = -1000521,
        SWEEP_LEVEL = -1013412,
        SWEEP_OFFSET_VALUE = -1013413,
        WALL_BASE_CONSTRAINT = -1001107,
        WALL_BASE_OFFSET = -1001108,
        WALL_BOTTOM_IS_ATTACHED = -1001114,
        WALL_HEIGHT_TYPE = -1001103,
        WALL_KEY_REF_PARAM = -1001110,
        WALL_STRUCTURAL_SIGNIFICANT = -1001111,
        WALL_TOP_IS_ATTACHED = -1001113,
        WALL_TOP_OFFSET = -1001109,
        WALL_USER_HEIGHT_PARAM = -1001105,
    }

    public enum BuiltInCategory : long
    {
        INVALID = -1,
        OST_CableTray = -2008130,
        OST_Conduit = -2008132,
        OST_Cornices = -2000181,
        OST_DuctCurves = -2008000,
        OST_Levels = -2000240,
        OST_Parts = -2002000,
        OST_PipeCurves = -2008044,
        OST_Ramps = -2000180,
        OST_Stairs = -2000120,
        OST_StructuralFoundation = -2001300,
        OST_Toposolid = -2001079,
        OST_Walls = -2000011,
        OST_Windows = -2000014,
        OST_Doors = -2000023,
        OST_Floors = -2000032,
        OST_Roofs = -2000035,
        OST_Ceilings = -2000038,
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
