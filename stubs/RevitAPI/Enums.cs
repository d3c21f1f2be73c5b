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
        END_EXTENSION = -1001377,
        FAMILY_BASE_LEVEL_OFFSET_PARAM = -1001108,
        FAMILY_BASE_LEVEL_PARAM = -1001107,
        FAMILY_TOP_LEVEL_OFFSET_PARAM = -1001110,
        FAMILY_TOP_LEVEL_PARAM = -1001109,
        FLOOR_HEIGHTABOVELEVEL_PARAM = -1001101,
        FUNCTION_PARAM = -1001007,
        HOST_VOLUME_COMPUTED = -1012806,
        INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM = -1001360,
        ROOM_HEIGHT = -1006902,
        ROOM_LOWER_OFFSET = -1006914,
        SHEET_SCHEDULED = -1007326,
        START_EXTENSION = -1001376,
        STRUCTURAL_BEAM_END0_ELEVATION = -1001378,
        STRUCTURAL_BEAM_END1_ELEVATION = -1001379,
        STRUCTURAL_BEND_DIR_ANGLE = -1001374,
        Y_JUSTIFICATION = -1001371,
        Y_OFFSET_VALUE = -1001372,
        YZ_JUSTIFICATION = -1001370,
        Z_JUSTIFICATION = -1001373,
        Z_OFFSET_VALUE = -1001375,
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
        OST_Materials = -2000700,
        OST_FloorOpening = -2000898,
        OST_ShaftOpening = -2000996,
        OST_Sheets = -2003100,
        OST_TitleBlocks = -2000280,
        OST_Views = -2000279,
        OST_GenericModel = -2000151,
        OST_StructuralColumns = -2001330,
        OST_StructuralFoundation = -2001300,
        OST_StructuralFraming = -2001320,
    }

    public enum MaterialFunctionAssignment { None = 0, Structure = 1, Substrate = 2, Insulation = 3, Finish1 = 4, Finish2 = 5, Membrane = 100, StructuralDeck = 200 }

    public enum WallFunction { Interior = 0, Exterior = 1, Foundation = 2, Retaining = 3, Soffit = 4, CoreShaft = 5 }
}
