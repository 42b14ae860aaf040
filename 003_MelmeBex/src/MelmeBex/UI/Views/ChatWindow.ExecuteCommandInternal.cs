/*
 * Maps a text command code to a model action and returns a uniform result tuple: a success flag, a
 * message, and counts of walls, doors and windows created. ExecuteCommandInternal is a single
 * switch that forwards the document, the UI document and the parameter dictionary to one handler
 * per code, and passes that handler's tuple back unchanged. A few codes are answered directly with
 * a failure message instead of an action. The rest of the class handles two window events: keeping
 * the rounded screen panel clipped as it resizes, and minimising the window.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace MelmeBex.UI.Views
{
    public partial class ChatWindow
    {
        // ═══════════════════════════════════════════════════════════
        // Internal command dispatch
        // ═══════════════════════════════════════════════════════════
        private (bool success, string message, int wallsCreated, int doorsCreated, int windowsCreated) ExecuteCommandInternal(Document doc, UIDocument uidoc, string commandCode, Dictionary<string, object> parameters)
        {
            // A C# switch on a string compares codes exactly and is case-sensitive, so
            // "create_wall" or a code with stray spaces matches no case. A null commandCode also
            // matches no case and falls through to the default branch. Each case passes only the
            // arguments its handler's signature takes, so doc, uidoc or parameters may go unused
            // for a given code.
            switch (commandCode)
            {
                // === Create ===
                case "CREATE_WALL": return CreateWallInternal(doc, parameters);
                // Door and window creation also receive uidoc, unlike wall creation, so their
                // handlers can draw on the active UI document as well as the parameters.
                case "CREATE_DOOR": return CreateDoorInternal(doc, uidoc, parameters);
                case "CREATE_WINDOW": return CreateWindowInternal(doc, uidoc, parameters);
                case "CREATE_COLUMN": return CreateColumnInternal(doc, parameters);
                case "CREATE_FLOOR": return CreateFloorInternal(doc, parameters);
                case "CREATE_CEILING": return CreateCeilingInternal(doc, parameters);
                // No parameters reach this handler, so nothing from the request can shape the 3D
                // view it creates.
                case "CREATE_3D_VIEW": return Create3DViewInternal(doc);
                case "CREATE_FLOOR_PLAN_BY_LEVEL": return CreateFloorPlanInternal(doc, parameters);
                case "CREATE_SECTION": return CreateSectionInternal(doc, parameters);
                case "CREATE_SHEETS": return CreateSheetsInternal(doc, parameters);
                case "CREATE_SHEET_SET": return CreateSheetSetInternal(doc, parameters);
                case "CREATE_LEGEND": return CreateLegendInternal(doc);
                case "CREATE_FILLED_REGION": return CreateFilledRegionInternal(doc, uidoc);
                case "CREATE_ROOM_SEPARATION": return CreateRoomSeparationInternal(doc, uidoc);
                case "CREATE_VIEW_FILTER": return CreateViewFilterInternal(doc, parameters);
                // These bulk-creation handlers take only the document, so any parameters sent with
                // these codes are dropped at this point.
                case "CREATE_ALL_FLOOR_PLANS": return CreateAllFloorPlansInternal(doc);
                case "CREATE_WALLS_ON_GRIDS": return CreateWallsOnGridsInternal(doc);
                case "CREATE_EXTERIOR_WALLS_ON_GRIDS": return CreateExteriorWallsOnGridsInternal(doc);

                // === Modify ===
                case "MOVE_ELEMENT": return MoveElementInternal(doc, uidoc, parameters);
                case "ROTATE_ELEMENT": return RotateElementInternal(doc, uidoc, parameters);
                case "COPY_ELEMENT": return CopyElementInternal(doc, uidoc, parameters);
                case "DELETE_ELEMENT": return DeleteElementInternal(doc, uidoc);
                case "MIRROR_ELEMENTS": return MirrorElementsInternal(doc, uidoc);
                case "FLIP_ELEMENTS": return FlipElementsInternal(doc, uidoc);
                case "ARRAY_ELEMENTS": return ArrayElementsInternal(doc, uidoc, parameters);
                case "ALIGN_ELEMENTS": return AlignElementsInternal(doc, uidoc);
                case "DISTRIBUTE_ELEMENTS": return DistributeElementsInternal(doc, uidoc);
                // Nothing is done to the model for this code: it always reports failure with a
                // Spanish hint pointing the user to the equivalent manual command, and all three
                // counts are zero.
                case "SPLIT_WALLS": return (false, "Use Modificar > Dividir elemento en Revit", 0, 0, 0);
                case "JOIN_GEOMETRY": return JoinGeometryInternal(doc, uidoc);
                case "UNJOIN_GEOMETRY": return UnjoinGeometryInternal(doc, uidoc);
                case "MODIFY_ELEMENT_PROPERTIES": return ModifyElementPropertiesInternal(doc, uidoc, parameters);
                case "MODIFY_ELEMENTS_BATCH": return ModifyElementsBatchInternal(doc, uidoc, parameters);
                case "NUMBER_ELEMENTS_BATCH": return NumberElementsBatchInternal(doc, uidoc, parameters);
                case "RENUMBER_GRIDS": return RenumberGridsInternal(doc);
                case "CENTER_ROOM_TAGS": return CenterRoomTagsInternal(doc);
                // Like SPLIT_WALLS, this code is answered here with a fixed failure and a
                // manual-command hint, and no handler is called.
                case "SET_WORK_PLANE": return (false, "Use Vista > Plano de trabajo en Revit", 0, 0, 0);

                // === Tags ===
                case "TAG_ELEMENTS": return TagElementsInternal(doc, uidoc);
                // TAG_ALL_ELEMENTS takes no uidoc, while TAG_ELEMENTS above does, so only the
                // latter can use the current UI state such as the selection.
                case "TAG_ALL_ELEMENTS": return TagAllElementsInternal(doc);
                case "PLACE_DIMENSIONS": return PlaceDimensionsInternal(doc, uidoc);
                case "DIMENSION_WALLS": return DimensionWallsInternal(doc);
                case "ALIGN_TAGS": return AlignTagsInternal(doc, uidoc);

                // === Sheets ===
                case "PLACE_VIEWS_ON_SHEETS": return PlaceViewsOnSheetsInternal(doc, parameters);
                case "DUPLICATE_SHEETS": return DuplicateSheetsInternal(doc, uidoc);
                case "RENAME_VIEWS_BATCH": return RenameViewsBatchInternal(doc, parameters);
                case "COPY_VIEW_SETTINGS": return CopyViewSettingsInternal(doc, uidoc);
                case "MATCH_CROP_REGIONS": return MatchCropRegionsInternal(doc, uidoc);
                case "VIEWPORT_ALIGN": return ViewportAlignInternal(doc, uidoc);
                // These export codes go to different handlers than EXPORT_PDF_BATCH and
                // EXPORT_DWG_BATCH further down, so the single and batch forms of a format can
                // behave differently.
                case "EXPORT_SCHEDULES": return ExportSchedulesInternal(doc);
                case "EXPORT_TO_PDF": return ExportToPdfInternal(doc);
                case "EXPORT_TO_DWG": return ExportToDwgInternal(doc);
                case "BATCH_PRINT": return BatchPrintInternal(doc);

                // === Coordination ===
                case "CLASH_DETECTION": return ClashDetectionInternal(doc);
                case "QUANTITY_TAKEOFF": return QuantityTakeoffInternal(doc);
                case "RULE_VALIDATION": return RuleValidationInternal(doc);
                case "ANALYZE_MODEL": return AnalyzeModelInternal(doc);
                case "MODEL_HEALTH_CHECK": return ModelHealthCheckInternal(doc);
                // CHECK_WARNINGS and FIND_WARNINGS are separate codes with separate handlers, so a
                // change to one does not carry over to the other.
                case "CHECK_WARNINGS": return CheckWarningsInternal(doc);
                case "FIND_WARNINGS": return FindWarningsInternal(doc);
                case "PURGE_UNUSED_FAMILIES": return PurgeUnusedFamiliesInternal(doc);
                case "DELETE_BACKUP_VIEWS": return DeleteBackupViewsInternal(doc);
                case "OPTIMIZE_MODEL": return OptimizeModelInternal(doc);
                case "CLEAN_MODEL_LINES": return CleanModelLinesInternal(doc);
                case "EXPORT_DWG_BATCH": return ExportDwgBatchInternal(doc);
                case "EXPORT_PDF_BATCH": return ExportPdfBatchInternal(doc);
                case "LOAD_FAMILIES_FROM_FOLDER": return LoadFamiliesFromFolderInternal(doc, parameters);
                case "TRANSFER_STANDARDS": return TransferStandardsInternal(doc);
                case "MATCH_TYPE_PROPERTIES": return MatchTypePropertiesInternal(doc, uidoc);
                case "MATCH_LINE_STYLES": return MatchLineStylesInternal(doc, uidoc);
                case "DUPLICATE_TYPE": return DuplicateTypeInternal(doc, uidoc);
                case "CONVERT_LINES": return ConvertLinesInternal(doc, uidoc);
                case "IMPORT_EXCEL_DATA": return ImportExcelDataInternal(doc, parameters);
                case "LINK_ELEMENT_TO_EXCEL": return LinkElementToExcelInternal(doc, parameters);

                // === Selection & Batch ===
                case "SELECT_BY_TYPE": return SelectByTypeInternal(doc, uidoc, parameters);
                case "SELECT_BY_PARAMETER": return SelectByParameterInternal(doc, uidoc, parameters);
                case "FIND_ELEMENTS": return FindElementsInternal(doc, parameters);
                case "ISOLATE_CATEGORY": return IsolateCategoryInternal(doc, uidoc, parameters);
                case "ISOLATE_BY_PARAMETER": return IsolateByParameterInternal(doc, uidoc, parameters);
                case "HIDE_CATEGORY": return HideCategoryInternal(doc, uidoc, parameters);
                case "APPLY_VIEW_TEMPLATE": return ApplyViewTemplateInternal(doc, parameters);
                // The code name does not follow the handler name here: VIEW_TEMPLATES calls
                // ListViewTemplatesInternal, while APPLY_VIEW_TEMPLATE above does the applying.
                case "VIEW_TEMPLATES": return ListViewTemplatesInternal(doc);
                case "OVERRIDE_GRAPHICS": return OverrideGraphicsInternal(doc, uidoc, parameters);
                case "RESET_GRAPHICS": return ResetGraphicsInternal(doc, uidoc);
                case "PAINT_SURFACES": return PaintSurfacesInternal(doc, uidoc, parameters);
                case "COUNT_ELEMENTS_BY_CATEGORY": return CountElementsByCategoryInternal(doc, parameters);
                case "ROOM_AREA_REPORT": return RoomAreaReportInternal(doc);
                case "DOOR_WINDOW_SCHEDULE": return DoorWindowScheduleInternal(doc);
                case "WALL_AREA_CALCULATE": return WallAreaCalculateInternal(doc);
                case "FLOOR_FINISH_SCHEDULE": return FloorFinishScheduleInternal(doc);
                case "ELEMENT_COUNT_REPORT": return ElementCountReportInternal(doc);
                case "CALCULATE_FORMWORK": return CalculateFormworkInternal(doc);
                // Reinforcement generation takes only the document, with no parameters or
                // selection, even though the Structure namespace is imported for this class.
                case "GENERATE_REINFORCEMENT": return GenerateReinforcementInternal(doc);

                // === Parameters ===
                case "LIST_PARAMETERS": return ListParametersInternal(doc, uidoc);
                case "BATCH_PARAMETERS": return BatchParametersInternal(doc, uidoc, parameters);
                case "SYNC_PARAMETERS": return SyncParametersInternal(doc, uidoc);
                case "SHARED_PARAMETER_ADD": return SharedParameterAddInternal(doc, parameters);
                case "WORKSET_ASSIGN": return WorksetAssignInternal(doc, uidoc, parameters);
                case "PHASE_CHANGE_BATCH": return PhaseChangeBatchInternal(doc, uidoc, parameters);
                case "DESIGN_OPTION_SWITCH": return DesignOptionSwitchInternal(doc);
                case "SMART_SCHEDULER": return SmartSchedulerInternal(doc, parameters);
                // COPY_TO_LEVELS receives uidoc as well as parameters, so its handler can combine
                // elements from the UI document with target levels from the request.
                case "COPY_TO_LEVELS": return CopyToLevelsInternal(doc, uidoc, parameters);
                case "FIND_UNHOSTED_ELEMENTS": return FindUnhostedElementsInternal(doc);
                case "FIND_UNPLACED_ROOMS": return FindUnplacedRoomsInternal(doc);

                // Any code without a case ends here as a failure message quoting the code. For
                // example, "CREATE_STAIR" yields "Comando 'CREATE_STAIR' no implementado" with
                // zero counts, and a null code yields empty quotes. Every new command needs its
                // own case above.
                default: return (false, $"Comando '{commandCode}' no implementado", 0, 0, 0);
            }
        }

        // ═══════════════════════════════════════════════════════════
        // UI Events
        // ═══════════════════════════════════════════════════════════

        private void Pantalla_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The pattern match both checks and casts the sender, so this handler does nothing
            // when it is attached to anything other than a Border.
            if (!(sender is Border pantalla)) return;
            // The clip is rebuilt from the current ActualWidth and ActualHeight on every resize so
            // the rounded corners track the new size. For example, a 400 by 300 panel gets the
            // rectangle (0, 0, 400, 300) with corner radii of 13 on both axes. Without this, child
            // content would draw square over the border's rounded corners.
            pantalla.Clip = new RectangleGeometry(new Rect(0, 0, pantalla.ActualWidth, pantalla.ActualHeight), 13, 13);
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            // Marking the routed event handled stops it from bubbling further, so handlers on
            // parent elements do not also react to this click.
            e.Handled = true;
            // Only the window state changes here; the window stays open with its content intact
            // and comes back as it was when restored.
            this.WindowState = WindowState.Minimized;
        }
    }
}
