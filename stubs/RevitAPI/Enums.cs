// Stand-in for the Revit API's enumerations (Revit is a CAD host that can't be had here): the
// members the add-in names, with numbers of the stand-in's own.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// This enum is backed by long in this stub, whereas Revit's BuiltInCategory is int-based, so
    /// casts and arithmetic on its values behave as long here.
    /// </summary>
    public enum BuiltInCategory : long
    {
        INVALID = -1,
        OST_Analytical = -2000001,
        OST_AreaSchemeLines = -2000079,
        OST_Areas = -2003200,
        OST_CLines = -2000530,
        OST_Cameras = -2000500,
        OST_Ceilings = -2000038,
        OST_Columns = -2000100,
        OST_DoorTags = -2000460,
        OST_Doors = -2000023,
        OST_DuctCurves = -2008000,
        OST_FlexDuctCurves = -2008020,
        OST_Floors = -2000032,
        OST_FurnitureSystems = -2001100,
        OST_Grids = -2000220,
        OST_Levels = -2000240,
        OST_LightingFixtures = -2001120,
        OST_Lines = -2000051,
        OST_MEPSpaces = -2003600,
        OST_Mass = -2003400,
        OST_PatternGrid = -2000020,
        OST_PipeCurves = -2008044,
        OST_ProjectBasePoint = -2001271,
        OST_RoomSeparationLines = -2000066,
        OST_RoomTags = -2000480,
        OST_Rooms = -2000160,
        OST_RvtLinks = -2001352,
        OST_SectionBox = -2000301,
        OST_Sheets = -2003100,
        OST_Stairs = -2000120,
        OST_StructuralColumnTags = -2005018,
        OST_TitleBlocks = -2000280,
        OST_Viewports = -2000510,
        OST_Views = -2000279,
        OST_Walls = -2000011,
        OST_WindowTags = -2000450,
        OST_Windows = -2000014,
        OST_Dimensions = -2000260,
        OST_TextNotes = -2000300,
        OST_DetailComponents = -2002000,
        OST_SpotElevations = -2000263,
        OST_GenericAnnotation = -2000150,
        OST_FilledRegion = -2000190,
        OST_ProjectInformation = -2003101,
        OST_GenericModel = -2000151,
        OST_Furniture = -2000080,
        OST_Roofs = -2000035,
        OST_StructuralFraming = -2001320,
        OST_StructuralColumns = -2001330,
        OST_CableTray = -2008130,
        OST_Materials = -2000700,
        OST_WallTags = -2005011,
        OST_FloorTags = -2005026,
        OST_CeilingTags = -2005002,
        OST_FurnitureTags = -2005006,
        OST_GenericModelTags = -2005013,
        OST_MultiCategoryTags = -2005022,
        OST_Schedules = -2000573,
        OST_Site = -2001260,
        OST_Topography = -2001340,
        OST_Parking = -2001180,
        OST_Planting = -2001360,
        OST_Entourage = -2001370,
        OST_CurtainWallPanels = -2000170,
        OST_CurtainWallMullions = -2000171,
        OST_Railings = -2000175,
        OST_Casework = -2001000,
        OST_PlumbingFixtures = -2001160,
        OST_MechanicalEquipment = -2001140,
        OST_ElectricalFixtures = -2001060,
        OST_ElectricalEquipment = -2001040,
        OST_SpecialityEquipment = -2001350,
        OST_Parts = -2000269,
        OST_ReferencePoints = -2000710,
        OST_MassForm = -2003404,
        OST_Elev = -2000535,
        OST_Sections = -2000200,
        OST_Tags = -2005000,
        OST_ScheduleGraphics = -2000570,
        OST_MaterialTags = -2005027,
    }

    public enum BuiltInParameter : long
    {
        INVALID = -1,
        /// <summary>
        /// The members after ALL_MODEL_DESCRIPTION up to SYMBOL_ID_PARAM take consecutive implicit
        /// values counting upward from it. Any integer stored, compared or cast from these members
        /// therefore will not match Revit's BuiltInParameter values.
        /// </summary>
        ALL_MODEL_DESCRIPTION = -1001000, ALL_MODEL_INSTANCE_COMMENTS, ALL_MODEL_TYPE_MARK, ALL_MODEL_MARK, ALL_MODEL_TYPE_NAME,
        DOOR_WIDTH, WINDOW_WIDTH, FAMILY_ALWAYS_VERTICAL, FLOOR_PARAM_STRUCTURE_THICKNESS,
        KEYNOTE_PARAM, LEADER_ARROWHEAD, LEADER_LINE_WEIGHT, LEADER_OFFSET_SHEET, MATERIAL_ID_PARAM, REF_PLANE_PARAM_OFFSET,
        SHEET_CURRENT_REVISION, SHEET_HEIGHT, SHEET_WIDTH, TEXT_SIZE, VIEWER_BOUND_OFFSET_FAR, VIEW_SCALE, VIEW_NAME, SHEET_NAME, TEXT_FONT, TEXT_STYLE_BOLD, TEXT_STYLE_ITALIC,
        ELEM_TYPE_PARAM, ELEM_FAMILY_AND_TYPE_PARAM, ELEM_FAMILY_PARAM, ELEM_CATEGORY_PARAM, SYMBOL_ID_PARAM, SYMBOL_NAME_PARAM = -1002001,
        WALL_USER_HEIGHT_PARAM = -1001001,
        WALL_BASE_OFFSET = -1001002,
        SHEET_NUMBER = -1001003,
        ROOM_NUMBER = -1001004,
        LEVEL_PARAM = -1001005,
        FLOOR_PARAM_IS_STRUCTURAL = -1001006,
        WALL_STRUCTURAL_SIGNIFICANT = -1001007,
        WALL_KEY_REF_PARAM = -1001008,
        WALL_BASE_CONSTRAINT = -1001009,
        ROOF_SLOPE = -1001010,
        RBS_PIPING_SYSTEM_TYPE_PARAM = -1001011,
        INSTANCE_SILL_HEIGHT_PARAM = -1001012,
        FLOOR_HEIGHTABOVELEVEL_PARAM = -1001013,
        FAMILY_ALLOW_CUT_WITH_VOIDS = -1001014,
        EXTRUSION_END_PARAM = -1001015,
        POINT_ELEMENT_NORMALIZED_CURVE_PARAMATER = -1001016,
        CEILING_HEIGHTABOVELEVEL_PARAM = -1002300,
        RBS_CURVE_WIDTH_PARAM = -1114101,
        RBS_CURVE_HEIGHT_PARAM = -1114102,
        RBS_CURVE_DIAMETER_PARAM = -1114103,
        RBS_PIPE_DIAMETER_PARAM = -1140225,
        RBS_PIPE_OUTER_DIAMETER = -1140238,
    }

    /// <summary>
    /// These members are numbered by declaration order in this stub, whereas Revit gives several
    /// view types their own explicit values, so integer values of ViewType differ from Revit's.
    /// </summary>
    public enum ViewType { Undefined, FloorPlan, CeilingPlan, Elevation, ThreeD, Schedule, DrawingSheet, ProjectBrowser, Report, DraftingView, Legend, SystemBrowser, EngineeringPlan, AreaPlan, Section, Detail, CostReport, LoadsReport, PresureLossReport, ColumnSchedule, PanelSchedule, Walkthrough, Rendering, Internal }
    public enum ViewFamily { Invalid, ThreeDimensional, Walkthrough, ImageView, Schedule, CostReport, LoadsReport, PressureLossReport, PanelSchedule, GraphicalColumnSchedule, StructuralPlan, Elevation, Section, Detail, FloorPlan, CeilingPlan, AreaPlan, Drafting, Sheet, Legend }
    public enum MaterialFunctionAssignment { None, Structure, Substrate, Insulation, Finish1, Finish2, Membrane, StructuralDeck }
    public enum ShellLayerType { Exterior, Interior }
    public enum WallKind { Unknown = -1, Basic, Curtain, Stacked }
    public enum DisplayStyle { Undefined, Wireframe, HLR, Shading, ShadingWithEdges, Rendering, Realistic, FlatColors, RealisticWithEdges }
    public enum FillPatternTarget { Drafting, Model }
    public enum HorizontalTextAlignment { Left, Center, Right }
    public enum VerticalTextAlignment { Top, Middle, Bottom }
    public enum TagMode { TM_ADDBY_CATEGORY, TM_ADDBY_MULTICATEGORY, TM_ADDBY_MATERIAL }
    public enum TagOrientation { Horizontal, Vertical, AnyModelDirection }
    public enum ViewDuplicateOption { Duplicate, AsDependent, WithDetailing }
    public enum SpatialElementBoundaryLocation { Finish, Center, CoreBoundary, CoreCenter }
    public enum ImageFileType { BMP, JPEGLossless, JPEGMedium, JPEGSmallest, PNG, TARGA, TIFF }
    public enum ImageResolution { DPI_72, DPI_150, DPI_300, DPI_600 }
    public enum ExportRange { VisibleRegionOfCurrentView, CurrentView, SetOfViews }
    public enum ZoomFitType { FitToPage, Zoom }
    public enum ZoomType { FitToPage, Zoom }
    public enum ColorDepthType { BlackLine, GrayScale, Color }
    public enum PageOrientationType { Portrait, Landscape, Auto }
    public enum PaperPlacementType { Center, LowerLeft, Margins }
    public enum RasterQualityType { Low, Medium, High, Presentation }
    public enum PrintRange { Current, Visible, Select }
    public enum ChangePriority { Annotations, DetailComponents, FloorsRoofsStructuralWalls, FreeStandingComponents, GridsLevelsReferencePlanes, MEPAccessoriesFittingsSegmentsWires, MEPFixtures, MEPSystems, Massing, Rebar, RoomsSpacesZones, Structure, Views }
    public enum RenderNodeAction { Proceed, Skip }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural, Beam, Brace, Column, Footing, UnknownFraming }
}

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public, Vendor, Application }
}

namespace Autodesk.Revit.DB.Visual
{
    public enum AssetType { Appearance = 4, Structural, Thermal, Content }
}
