/*
 * Names the commands the chat assistant tells apart, in fourteen groups, with Unknown as the
 * catch-all. The values are implicit and follow declaration order: CreateWall is 0,
 * DesignOptionSwitch is 169 and Unknown is 170. Because CreateWall is 0, default(RevitCommandType)
 * and any field never set read as CreateWall, not as Unknown.
 */
namespace MelmeBex.Services.Chat
{
    /// <summary>
    /// Comandos verbales reconocidos por Project Chiru,
    /// agrupados por categorías lógicas para navegabilidad.
    /// </summary>
    public enum RevitCommandType
    {
        // --- 1. CREATE ELEMENTS ---
        CreateWall,
        /// <summary>
        /// The first group runs from 0 (CreateWall) to 30 (CreateElectricalCircuit). The Place
        /// members sit inside it at 24 to 28.
        /// </summary>
        CreateDoor,
        CreateWindow,
        CreateFloor,
        CreateCeiling,
        CreateColumn,
        CreateRoof,
        CreateStairs,
        CreateRailing,
        CreateRamp,
        CreateCurtainWall,
        CreateRoom,
        CreateArea,
        CreateLevel,
        CreateGrid,
        CreateBeam,
        CreateFoundation,
        CreateStructuralSlab,
        CreateBracing,
        CreateRebar,
        CreatePipe,
        CreateDuct,
        CreateConduit,
        CreateCableTray,
        PlaceElectricalFixture,
        PlaceLightingFixture,
        PlacePlumbingFixture,
        PlaceMechanicalEquipment,
        PlaceFireProtection,
        CreateElectricalPanel,
        CreateElectricalCircuit,

        // --- 2. MODIFY ELEMENTS ---
        RenumberDoors,
        /// <summary>
        /// The modify group runs from 31 (RenumberDoors) to 49 (RenameSheets). Inserting a member
        /// anywhere shifts every value after it, including Unknown, so only the names stay stable
        /// across such a change.
        /// </summary>
        RenumberWindows,
        RenumberRooms,
        RenumberColumns,
        UpdateParameters,
        BatchUpdateParameters,
        RotateElements,
        MoveElements,
        CopyElements,
        MirrorElements,
        AlignElements,
        ChangeType,
        SplitWalls,
        JoinElements,
        UnjoinElements,
        ChangeWallHeight,
        FlipElements,
        RenameViews,
        RenameSheets,

        // --- 3. DOCUMENT COMANDOS ---
        GenerateSchedule,
        /// <summary>
        /// The document group runs from 50 (GenerateSchedule) to 73. The schedule members
        /// CreateDoorSchedule to CreateKeySchedule, 66 to 73, are separate values from
        /// GenerateSchedule.
        /// </summary>
        ExportViews,
        CreateSheets,
        PlaceDimensions,
        CreateSectionView,
        CreateElevationView,
        Create3DView,
        CreateCallout,
        CreateDraftingView,
        CreateLegend,
        CreateTitleBlock,
        PlaceTextNote,
        CreateKeynote,
        CreateRevisionCloud,
        CreateFilledRegion,
        CreateDetailLines,
        CreateDoorSchedule,
        CreateWindowSchedule,
        CreateRoomSchedule,
        CreateWallSchedule,
        CreateColumnSchedule,
        CreateFixtureSchedule,
        CreateElectricalPanelSchedule,
        CreateKeySchedule,

        // --- 4. SELECT & FILTER COMANDOS ---
        CountElements,
        /// <summary>
        /// This group runs from 74 (CountElements) to 81 (FindElements).
        /// </summary>
        SelectByType,
        SelectAllOnLevel,
        SelectSimilar,
        SelectByWorkset,
        FilterSelection,
        InvertSelection,
        FindElements,

        // --- 5. INSPECT COMANDOS ---
        ListParameters,
        /// <summary>
        /// This group runs from 82 (ListParameters) to 90 (CompareVersions).
        /// </summary>
        ListTypes,
        ListAllViews,
        ListAllSheets,
        ListLinkedFiles,
        GetProjectInfo,
        SetProjectInfo,
        ModelSummary,
        CompareVersions,

        // --- 6. ANALYZE COMANDOS ---
        CalculateAreas,
        /// <summary>
        /// This group runs from 91 (CalculateAreas) to 99 (StructuralAnalysisCheck).
        /// </summary>
        CalculateVolumes,
        QuantityTakeoff,
        MaterialTakeoff,
        FloorAreaReport,
        StructuralQuantityReport,
        MepQuantityReport,
        EnergyAnalysis,
        StructuralAnalysisCheck,

        // --- 7. VIS & GRAPHICS COMANDOS ---
        DeleteSelection,
        /// <summary>
        /// This group runs from 100 (DeleteSelection) to 110 (AdjustCropRegion).
        /// </summary>
        IsolateCategory,
        HideCategory,
        UnhideAll,
        ApplyFilter,
        CreateViewFilter,
        OverrideGraphics,
        SetDetailLevel,
        SetVisualStyle,
        SetViewScale,
        AdjustCropRegion,

        // --- 8. EXPORT COMANDOS ---
        ExportToExcel,
        /// <summary>
        /// This group runs from 111 (ExportToExcel) to 115.
        /// </summary>
        ExportIfc,
        ExportNavisworks,
        ExportFbx,
        ExportImages,

        // --- 9. IMPORT COMANDOS ---
        ImportCad,
        /// <summary>
        /// ImportCad is 116 and ImportIfc is 117.
        /// </summary>
        ImportIfc,

        // --- 10. COLLABORATION COMANDOS ---
        CreateWorkset,
        /// <summary>
        /// This group runs from 118 (CreateWorkset) to 122.
        /// </summary>
        CreatePhase,
        SetPhase,
        CreateDesignOption,
        CreateScopeBox,

        // --- 11. SYNCHRONIZE & MODEL COMANDOS ---
        SyncCentralModel,
        /// <summary>
        /// SyncCentralModel is 123, CompactModel 124 and TransferProjectStandards 125.
        /// TransferStandards, at 149, is a separate member, so matching one name does not catch the
        /// other.
        /// </summary>
        CompactModel,
        TransferProjectStandards,

        // --- 12. HERRAMIENTAS AVANZADAS & ANALYTICS COMANDOS ---
        ClashDetection,
        /// <summary>
        /// This group runs from 126 (ClashDetection) to 131 (TagAllElements). BatchParameters (129)
        /// is a separate value from BatchUpdateParameters (36).
        /// </summary>
        SmartScheduler,
        RuleValidation,
        BatchParameters,
        ViewTemplates,
        TagAllElements,

        // --- 13. NUEVAS HERRAMIENTAS PLUGIN REVIT COMANDOS ---
        TagAllInView,
        /// <summary>
        /// TagAllInView to TagMepElements take 132 to 135, apart from TagAllElements at 131.
        /// </summary>
        TagRoomsWithArea,
        TagStructuralElements,
        TagMepElements,

        /// <summary>
        /// Blank lines do not affect numbering. The group continues 136 to 138, then 139 to 142,
        /// then 143 to 146.
        /// </summary>
        DimensionAllWallsAndGrids,
        CreateSpotElevations,
        CreateSpotCoordinates,

        PurgeUnused,
        BatchPrint,
        /// <summary>
        /// ExportDwgBatch is 141, a separate value from ExportViews at 51.
        /// </summary>
        ExportDwgBatch,
        ExportPdfBatch,

        DimensionWalls,
        DeleteBackupViews,
        FindWarnings,
        ViewportAlign,

        // --- 14. NEW ADVANCED REVIT PLUGIN TOOLS COMANDOS ---
        ModelHealthCheck,
        /// <summary>
        /// The last group runs from 147 (ModelHealthCheck) to 169. DoorWindowSchedule (161) is
        /// separate from CreateDoorSchedule (66) and CreateWindowSchedule (67).
        /// </summary>
        AuditModel,
        TransferStandards,
        FindUnplacedRooms,
        MatchTypeProperties,
        CreateSheetSet,
        DuplicateSheets,
        MatchCropRegions,
        FindUnhostedElements,
        CheckLevels,
        CopyToLevels,
        IsolateByParameter,
        SelectByParameter,
        RoomAreaReport,
        DoorWindowSchedule,
        WallAreaCalculate,
        FloorFinishSchedule,
        CeilingHeightsCheck,
        ElementCountReport,
        SharedParameterAdd,
        WorksetAssign,
        PhaseChangeBatch,
        /// <summary>
        /// DesignOptionSwitch is 169, so Unknown below is 170, the highest value. A check such as
        /// value &lt; Unknown accepts every member before it.
        /// </summary>
        DesignOptionSwitch,

        // ── Fallback ─────────────────────────────────────────────────────────
        Unknown
    }
}
