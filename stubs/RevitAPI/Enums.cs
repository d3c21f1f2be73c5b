// Stand-in for the Revit API (Autodesk.Revit.DB enumerations), written for FenbeVel from its call sites; not Autodesk's code.
// Only the members FenbeVel uses. Names that Revit gives to one parameter share one value.
namespace Autodesk.Revit.DB
{
    public enum BuiltInParameter : long
    {
        INVALID = -1,
        ALL_MODEL_TYPE_MARK = -1002002,
        WINDOW_TYPE_ID = ALL_MODEL_TYPE_MARK,
        ALL_MODEL_TYPE_NAME = -1002052,
        ALL_MODEL_MARK = -1001203,
        ALL_MODEL_INSTANCE_COMMENTS = -1010106,
        FILL_REGION_BOUNDARY_LINE_WEIGHT = -1150010,
        FUNCTION_PARAM = -1001007,
        HOST_VOLUME_COMPUTED = -1012806,
        SHEET_SCHEDULED = -1007326,
        ALL_MODEL_TYPE_FUNCTION = FUNCTION_PARAM,
        LEGEND_COMPONENT = -1150002,
        SYMBOL_NAME_PARAM = -1002001,
    }

    public enum BuiltInCategory : long
    {
        INVALID = -1,
        OST_Walls = -2000011,
        OST_Windows = -2000014,
        OST_DetailComponents = -2002000,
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
        OST_GenericAnnotation = -2000150,
        OST_GenericModel = -2000151,
        OST_LegendComponents = -2000575,
        OST_StructuralColumns = -2001330,
        OST_StructuralFoundation = -2001300,
        OST_StructuralFraming = -2001320,
    }

    public enum MaterialFunctionAssignment { None = 0, Structure = 1, Substrate = 2, Insulation = 3, Finish1 = 4, Finish2 = 5, Membrane = 100, StructuralDeck = 200 }

    public enum WallFunction { Interior = 0, Exterior = 1, Foundation = 2, Retaining = 3, Soffit = 4, CoreShaft = 5 }
}
