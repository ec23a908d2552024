// Stand-in of the Revit 2022 API (Autodesk.Revit.*) for running the add-in without Revit.

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Phases = -2000112,
        OST_Levels = -2000240,
        OST_Materials = -2000700,
        OST_StructuralFraming = -2001320,
        OST_StructuralColumns = -2001330,
        OST_ProjectInformation = -2003101,
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        ALL_MODEL_MARK = -1001203,
        FAMILY_BASE_LEVEL_PARAM = -1001350,
        FAMILY_TOP_LEVEL_PARAM = -1001351,
        FAMILY_LEVEL_PARAM = -1001352,
        FAMILY_BASE_LEVEL_OFFSET_PARAM = -1001357,
        FAMILY_TOP_LEVEL_OFFSET_PARAM = -1001358,
        INSTANCE_STRUCT_USAGE_PARAM = -1001381,
        INSTANCE_REFERENCE_LEVEL_PARAM = -1001383,
        STRUCTURAL_NUMBER_OF_STUDS = -1001529,
        STRUCTURAL_CAMBER = -1001530,
        STRUCTURAL_BEND_DIR_ANGLE = -1001586,
        SYMBOL_NAME_PARAM = -1002001,
        SYMBOL_FAMILY_NAME_PARAM = -1002002,
        SCHEDULE_BASE_LEVEL_PARAM = -1002063,
        SCHEDULE_TOP_LEVEL_PARAM = -1002064,
        SCHEDULE_BASE_LEVEL_OFFSET_PARAM = -1002065,
        SCHEDULE_TOP_LEVEL_OFFSET_PARAM = -1002066,
        COLUMN_TOP_ATTACHMENT_OFFSET_PARAM = -1002557,
        COLUMN_BASE_ATTACHMENT_OFFSET_PARAM = -1002558,
        STRUCTURAL_MATERIAL_PARAM = -1005500,
        STRUCTURAL_SECTION_COMMON_WIDTH = -1005502,
        STRUCTURAL_SECTION_COMMON_HEIGHT = -1005503,
        STRUCTURAL_SECTION_COMMON_DIAMETER = -1005504,
        STRUCTURAL_SECTION_PIPESTANDARD_WALLNOMINALTHICKNESS = -1005505,
        STRUCTURAL_SECTION_PIPESTANDARD_WALLDESIGNTHICKNESS = -1005506,
        STRUCTURAL_SECTION_AREA = -1005507,
        STRUCTURAL_SECTION_COMMON_NOMINAL_WEIGHT = -1005512,
        STRUCTURAL_SECTION_ISHAPE_FLANGETHICKNESS = -1005524,
        STRUCTURAL_SECTION_ISHAPE_WEBTHICKNESS = -1005525,
        PROJECT_NUMBER = -1006316,
        PROJECT_NAME = -1006317,
        PROJECT_ADDRESS = -1006318,
        CLIENT_NAME = -1006319,
        PROJECT_STATUS = -1006320,
        PROJECT_ISSUE_DATE = -1006321,
        LEVEL_ELEV = -1007102,
        DATUM_TEXT = -1008000,
        ALL_MODEL_INSTANCE_COMMENTS = -1010106,
        PHASE_CREATED = -1012100,
        YZ_JUSTIFICATION = -1152361,
        Y_JUSTIFICATION = -1152362,
        Y_OFFSET_VALUE = -1152363,
        Z_JUSTIFICATION = -1152364,
        Z_OFFSET_VALUE = -1152365,
        START_Y_JUSTIFICATION = -1152366,
        START_Y_OFFSET_VALUE = -1152367,
        START_Z_JUSTIFICATION = -1152368,
        START_Z_OFFSET_VALUE = -1152369,
        END_Y_JUSTIFICATION = -1152370,
        END_Y_OFFSET_VALUE = -1152371,
        END_Z_JUSTIFICATION = -1152372,
        END_Z_OFFSET_VALUE = -1152373,
        // The three values below could not be checked against a Revit enum listing; no element of
        // the stand-in carries these parameters, so get_Parameter returns null for them.
        STRUCTURAL_BEAM_SYSTEM_ASSEMBLY_MARK = -1190001,
        ELEMENT_IS_CUTTING_ASSEMBLY = -1190002,
        STEEL_ELEM_STRUCTURAL_MATERIAL = -1190003,
    }

    public enum BuiltInParameterGroup
    {
        INVALID = -1,
        PG_DATA = -5000175,
        PG_IDENTITY_DATA = -5000100,
    }

    public enum StorageType
    {
        None = 0,
        Integer = 1,
        Double = 2,
        String = 3,
        ElementId = 4,
    }

    /// <summary>
    /// Revit also defines Pending (4), which this stub does not.
    /// </summary>
    public enum TransactionStatus
    {
        Uninitialized = 0,
        Started = 1,
        RolledBack = 2,
        Committed = 3,
        Error = 5,
    }

    public enum FailureSeverity
    {
        None = 0,
        Warning = 1,
        Error = 2,
    }

    public enum FailureResolutionType
    {
        Invalid = -1,
        DeleteElements = 2,
        DetachElements = 6,
    }

    public enum FailureProcessingResult
    {
        Continue = 0,
        ProceedWithRollBack = 1,
        ProceedWithCommit = 2,
    }

    public enum MaterialAspect
    {
        Structural = 1,
    }

    public enum StructuralAssetClass
    {
        Basic = 0,
        Generic = 1,
        Metal = 2,
    }

    public enum StructuralBehavior
    {
        Isotropic = 0,
    }

    public enum FillPatternTarget
    {
        Drafting = 0,
        Model = 1,
    }

    public enum FamilySource
    {
        Family = 0,
        Project = 1,
    }

    public enum ChangePriority
    {
        Structure = 6,
    }
}
