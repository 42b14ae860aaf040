/*
 * Turns the command type chosen by the assistant's router into an action on the model and reports
 * progress and errors in the chat. A command code comes first from one of two mappers: it is read
 * from the response when its source mentions function calling, and mapped from the command type
 * otherwise. Any non-empty code is run directly and the method ends there. Only when no code comes
 * back does control reach the switch, which pairs each command type with a fixed code and a
 * Spanish label, builds codes from a category parameter, or hands counting, calculations and
 * project queries to dedicated helpers. Types without a case become a code by upper-casing the
 * enum name, and any exception ends as a chat reply rather than leaving the method.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using MelmeBex.Services.Chat;
using Annotations;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;

namespace MelmeBex.UI.Views
{
    public partial class ChatWindow : Window
    {
        /// <summary>
        /// CRÍTICO: Ejecuta comandos de Revit basándose en la respuesta del router
        /// </summary>
        private async Task ExecuteRevitCommand(RouterResponse response)
        {
            // A response without a command type carries no model action, so returning here posts
            // no status message and runs nothing.
            if (!response.CommandType.HasValue)
                return;

            // The status line goes out before any mapping or execution, so the user sees which
            // command type was picked even if a later step throws.
            AddSystemMessage($"? Ejecutando: {response.CommandType}...");

            // The try wraps code mapping, the switch and every awaited execution, so a failure at
            // any of these stages lands in the single catch at the end.
            try
            {
                // 1?? PRIORIDAD: Ejecución directa con código (scripts específicos)
                var commandCode = response.Source?.Contains("Function Calling") == true
                    ? ExtractCommandCodeFromSource(response)
                    : MapCommandTypeToCode(response.CommandType.Value);

                // A non-empty code takes precedence over the whole switch, because of the return
                // below. The fallback cases run only when the chosen mapper yields null or an
                // empty string. For example, if MapCommandTypeToCode returns a code for
                // CreateWall, the CreateWall case is never reached.
                if (!string.IsNullOrEmpty(commandCode))
                {
                    // On this path the label is the enum name of the command type, not one of the
                    // Spanish labels used in the switch.
                    await ExecuteDirectCommand(commandCode, response.CommandType.ToString());
                    return;
                }

                // 2?? FALLBACK: Comandos que NO necesitan scripts específicos
                var category = response.CommandParameters?.GetValueOrDefault("category")?.ToString() ?? "";

                // Each case awaits exactly one execution and then breaks. The first argument
                // selects the action and the second is the label shown to the user.
                switch (response.CommandType.Value)
                {
                    // The element-creation cases map one-to-one onto fixed CREATE_ codes, and most
                    // of these codes use the plural of the element name.
                    case RevitCommandType.CreateWall:
                        await ExecuteDirectCommand("CREATE_WALLS", "Crear Muros");
                        break;

                    case RevitCommandType.CreateDoor:
                        await ExecuteDirectCommand("CREATE_DOORS", "Crear Puertas");
                        break;

                    case RevitCommandType.CreateWindow:
                        await ExecuteDirectCommand("CREATE_WINDOWS", "Crear Ventanas");
                        break;

                    case RevitCommandType.CreateFloor:
                        await ExecuteDirectCommand("CREATE_FLOORS", "Crear Pisos");
                        break;

                    case RevitCommandType.CreateCeiling:
                        await ExecuteDirectCommand("CREATE_CEILINGS", "Crear Cielos");
                        break;

                    case RevitCommandType.CreateColumn:
                        await ExecuteDirectCommand("CREATE_COLUMNS", "Crear Columnas");
                        break;

                    case RevitCommandType.CreateBeam:
                        await ExecuteDirectCommand("CREATE_BEAMS", "Crear Vigas");
                        break;

                    case RevitCommandType.CreateRoom:
                        await ExecuteDirectCommand("CREATE_ROOMS", "Crear Habitaciones");
                        break;

                    case RevitCommandType.CreateLevel:
                        await ExecuteDirectCommand("CREATE_LEVELS", "Crear Niveles");
                        break;

                    case RevitCommandType.CreateGrid:
                        await ExecuteDirectCommand("CREATE_GRIDS", "Crear Ejes");
                        break;

                    case RevitCommandType.CreateRoof:
                        await ExecuteDirectCommand("CREATE_ROOFS", "Crear Techos");
                        break;

                    case RevitCommandType.CreateStairs:
                        await ExecuteDirectCommand("CREATE_STAIRS", "Crear Escaleras");
                        break;

                    case RevitCommandType.CreateRailing:
                        await ExecuteDirectCommand("CREATE_RAILINGS", "Crear Barandillas");
                        break;

                    case RevitCommandType.CreateFoundation:
                        await ExecuteDirectCommand("CREATE_FOUNDATIONS", "Crear Fundaciones");
                        break;

                    case RevitCommandType.CreateRebar:
                        await ExecuteDirectCommand("CREATE_REBAR", "Crear Refuerzo");
                        break;

                    case RevitCommandType.CreatePipe:
                        await ExecuteDirectCommand("CREATE_PIPES", "Crear Tuberías");
                        break;

                    case RevitCommandType.CreateDuct:
                        await ExecuteDirectCommand("CREATE_DUCTS", "Crear Ductos");
                        break;

                    case RevitCommandType.CreateConduit:
                        await ExecuteDirectCommand("CREATE_CONDUITS", "Crear Conduits");
                        break;

                    // Fixture and equipment placement uses PLACE_ codes, while panels and circuits
                    // below use CREATE_ codes.
                    case RevitCommandType.PlaceElectricalFixture:
                        await ExecuteDirectCommand("PLACE_ELECTRICAL_FIXTURES", "Colocar Dispositivos Eléctricos");
                        break;

                    case RevitCommandType.PlaceLightingFixture:
                        await ExecuteDirectCommand("PLACE_LIGHTING_FIXTURES", "Colocar Luminarias");
                        break;

                    case RevitCommandType.PlacePlumbingFixture:
                        await ExecuteDirectCommand("PLACE_PLUMBING_FIXTURES", "Colocar Aparatos Sanitarios");
                        break;

                    case RevitCommandType.PlaceMechanicalEquipment:
                        await ExecuteDirectCommand("PLACE_MECHANICAL_EQUIPMENT", "Colocar Equipos Mecánicos");
                        break;

                    case RevitCommandType.CreateElectricalPanel:
                        await ExecuteDirectCommand("CREATE_ELECTRICAL_PANELS", "Crear Tableros Eléctricos");
                        break;

                    case RevitCommandType.CreateElectricalCircuit:
                        await ExecuteDirectCommand("CREATE_ELECTRICAL_CIRCUITS", "Crear Circuitos Eléctricos");
                        break;

                    // Renumbering and renaming cases also pass fixed codes; no parameter from the
                    // response reaches them here.
                    case RevitCommandType.RenumberDoors:
                        await ExecuteDirectCommand("RENUMBER_DOORS", "Renumerar Puertas");
                        break;

                    case RevitCommandType.RenumberWindows:
                        await ExecuteDirectCommand("RENUMBER_WINDOWS", "Renumerar Ventanas");
                        break;

                    case RevitCommandType.RenumberRooms:
                        await ExecuteDirectCommand("RENUMBER_ROOMS", "Renumerar Habitaciones");
                        break;

                    case RevitCommandType.RenameViews:
                        await ExecuteDirectCommand("RENAME_VIEWS", "Renombrar Vistas");
                        break;

                    case RevitCommandType.RenameSheets:
                        await ExecuteDirectCommand("RENAME_SHEETS", "Renombrar Hojas");
                        break;

                    case RevitCommandType.TagAllElements:
                        {
                            // Mapear categoría en parámetros a código de TAG adecuado
                            var cat = !string.IsNullOrEmpty(category) ? category : "muros";
                            // When the router gives no category, tagging falls back to "muros",
                            // and MapTagToolToCode turns that category into a tag code. The label
                            // reuses the same value. For example, an empty category gives cat
                            // "muros" and the label "Etiquetar muros".
                            var tagCode = MapTagToolToCode(cat);
                            await ExecuteDirectCommand(tagCode, $"Etiquetar {cat}");
                        }
                        break;

                    // These tagging variants use fixed codes and ignore the category parameter,
                    // unlike TagAllElements above.
                    case RevitCommandType.TagAllInView:
                        await ExecuteDirectCommand("TAG_ALL_IN_VIEW", "Etiquetar Todo en Vista");
                        break;

                    case RevitCommandType.TagRoomsWithArea:
                        await ExecuteDirectCommand("TAG_ROOMS_WITH_AREA", "Etiquetar Habitaciones con área");
                        break;

                    case RevitCommandType.TagStructuralElements:
                        await ExecuteDirectCommand("TAG_STRUCTURAL_ELEMENTS", "Etiquetar Estructura");
                        break;

                    case RevitCommandType.TagMepElements:
                        await ExecuteDirectCommand("TAG_MEP_ELEMENTS", "Etiquetar MEP");
                        break;

                    case RevitCommandType.DimensionWalls:
                        {
                            // Dimensioning follows the tagging pattern: the default is "muros",
                            // and MapDimToolToCode chooses the code from the category. The braces
                            // give this cat its own scope, apart from the one in the tagging case.
                            var cat = !string.IsNullOrEmpty(category) ? category : "muros";
                            var dimCode = MapDimToolToCode(cat);
                            await ExecuteDirectCommand(dimCode, $"Acotar {cat}");
                        }
                        break;

                    // Dimensioning walls together with grids has its own fixed code and does not
                    // read the category.
                    case RevitCommandType.DimensionAllWallsAndGrids:
                        await ExecuteDirectCommand("DIMENSION_ALL_WALLS_AND_GRIDS", "Acotar Muros y Ejes");
                        break;

                    case RevitCommandType.CountElements:
                        // The category is passed unchanged, even when it is an empty string, so
                        // the helper decides what counting with no category means.
                        await ExecuteElementCount(category);
                        break;

                    case RevitCommandType.CalculateAreas:
                        // Both calculation cases share one helper and differ only in the mode
                        // string, "areas" or "volumes", sent along with the category.
                        await ExecuteCalculation("areas", category);
                        break;

                    case RevitCommandType.CalculateVolumes:
                        await ExecuteCalculation("volumes", category);
                        break;

                    // Quantity and area reports go through fixed codes; none of them receives the
                    // category.
                    case RevitCommandType.QuantityTakeoff:
                        await ExecuteDirectCommand("QUANTITY_TAKEOFF", "Cubicación");
                        break;

                    case RevitCommandType.RoomAreaReport:
                        await ExecuteDirectCommand("ROOM_AREA_REPORT", "Reporte de áreas");
                        break;

                    case RevitCommandType.WallAreaCalculate:
                        await ExecuteDirectCommand("WALL_AREA_CALCULATE", "Cálculo de Muros");
                        break;

                    case RevitCommandType.FloorAreaReport:
                        await ExecuteDirectCommand("FLOOR_AREA_REPORT", "Reporte de Pisos");
                        break;

                    // The model health check, audit, warnings and clash cases are also fixed
                    // codes. Clash detection's code, DETECT_CLASHES, does not follow the enum
                    // name.
                    case RevitCommandType.ModelHealthCheck:
                        await ExecuteDirectCommand("MODEL_HEALTH_CHECK", "Verificación de Salud");
                        break;

                    case RevitCommandType.AuditModel:
                        await ExecuteDirectCommand("AUDIT_MODEL", "Auditoría de Modelo");
                        break;

                    case RevitCommandType.FindWarnings:
                        await ExecuteDirectCommand("FIND_WARNINGS", "Buscar Warnings");
                        break;

                    case RevitCommandType.ClashDetection:
                        await ExecuteDirectCommand("DETECT_CLASHES", "Detección de Interferencias");
                        break;

                    // SmartScheduler maps to the generic CREATE_SCHEDULE code, while the door,
                    // window and room schedules below each have a dedicated code.
                    case RevitCommandType.SmartScheduler:
                        await ExecuteDirectCommand("CREATE_SCHEDULE", "Crear Tabla");
                        break;

                    case RevitCommandType.CreateDoorSchedule:
                        await ExecuteDirectCommand("CREATE_DOOR_SCHEDULE", "Tabla de Puertas");
                        break;

                    case RevitCommandType.CreateWindowSchedule:
                        await ExecuteDirectCommand("CREATE_WINDOW_SCHEDULE", "Tabla de Ventanas");
                        break;

                    case RevitCommandType.CreateRoomSchedule:
                        await ExecuteDirectCommand("CREATE_ROOM_SCHEDULE", "Tabla de Habitaciones");
                        break;

                    case RevitCommandType.SelectByType:
                        // The code is built from the category: upper-cased with the invariant
                        // culture, or "ALL" when the category is empty. For example, "muros" gives
                        // "SELECT_MUROS" and an empty category gives "SELECT_ALL". The label keeps
                        // the raw category text.
                        await ExecuteDirectCommand("SELECT_" + (string.IsNullOrEmpty(category) ? "ALL" : category.ToUpperInvariant()), $"Seleccionar {category}");
                        break;

                    case RevitCommandType.SelectAllOnLevel:
                        await ExecuteDirectCommand("SELECT_ALL_ON_LEVEL", "Seleccionar en Nivel");
                        break;

                    case RevitCommandType.SelectSimilar:
                        await ExecuteDirectCommand("SELECT_SIMILAR", "Seleccionar Similares");
                        break;

                    case RevitCommandType.HideCategory:
                        // Hiding uses the same construction with a HIDE_ prefix, so "puertas"
                        // becomes "HIDE_PUERTAS" and an empty category becomes "HIDE_ALL".
                        await ExecuteDirectCommand("HIDE_" + (string.IsNullOrEmpty(category) ? "ALL" : category.ToUpperInvariant()), $"Ocultar {category}");
                        break;

                    case RevitCommandType.IsolateCategory:
                        // Isolation uses the same rule with an ISOLATE_ prefix. Only UnhideAll
                        // below uses a fixed visibility code.
                        await ExecuteDirectCommand("ISOLATE_" + (string.IsNullOrEmpty(category) ? "ALL" : category.ToUpperInvariant()), $"Aislar {category}");
                        break;

                    case RevitCommandType.UnhideAll:
                        await ExecuteDirectCommand("UNHIDE_ALL", "Mostrar Todo");
                        break;

                    case RevitCommandType.ViewTemplates:
                        await ExecuteDirectCommand("APPLY_VIEW_TEMPLATE", "Aplicar Plantilla de Vista");
                        break;

                    // Each export and batch print case passes a fixed code. The DWG and PDF codes
                    // leave out the Batch suffix carried by their enum names.
                    case RevitCommandType.ExportDwgBatch:
                        await ExecuteDirectCommand("EXPORT_DWG", "Exportar DWG");
                        break;

                    case RevitCommandType.ExportPdfBatch:
                        await ExecuteDirectCommand("EXPORT_PDF", "Exportar PDF");
                        break;

                    case RevitCommandType.ExportIfc:
                        await ExecuteDirectCommand("EXPORT_IFC", "Exportar IFC");
                        break;

                    case RevitCommandType.ExportNavisworks:
                        await ExecuteDirectCommand("EXPORT_NAVISWORKS", "Exportar Navisworks");
                        break;

                    case RevitCommandType.ExportToExcel:
                        await ExecuteDirectCommand("EXPORT_TO_EXCEL", "Exportar a Excel");
                        break;

                    case RevitCommandType.BatchPrint:
                        await ExecuteDirectCommand("BATCH_PRINT", "Imprimir Lote");
                        break;

                    // The edit cases pass fixed codes and no parameters from the response, so
                    // anything they act on is decided inside ExecuteDirectCommand or beyond it.
                    case RevitCommandType.DeleteSelection:
                        await ExecuteDirectCommand("DELETE_SELECTION", "Eliminar Selección");
                        break;

                    case RevitCommandType.RotateElements:
                        await ExecuteDirectCommand("ROTATE_ELEMENTS", "Rotar Elementos");
                        break;

                    case RevitCommandType.MoveElements:
                        await ExecuteDirectCommand("MOVE_ELEMENTS", "Mover Elementos");
                        break;

                    case RevitCommandType.CopyElements:
                        await ExecuteDirectCommand("COPY_ELEMENTS", "Copiar Elementos");
                        break;

                    case RevitCommandType.MirrorElements:
                        await ExecuteDirectCommand("MIRROR_ELEMENTS", "Espejo Elementos");
                        break;

                    case RevitCommandType.ChangeType:
                        await ExecuteDirectCommand("CHANGE_TYPE", "Cambiar Tipo");
                        break;

                    case RevitCommandType.UpdateParameters:
                        await ExecuteDirectCommand("UPDATE_PARAMETER", "Actualizar Parámetro");
                        break;

                    case RevitCommandType.FlipElements:
                        await ExecuteDirectCommand("FLIP_ELEMENTS", "Voltear Elementos");
                        break;

                    // Purging, sheet creation, level copying, workset assignment and central sync
                    // each have a fixed code. CreateSheets maps to CREATE_SHEETS_BY_LEVEL, a name
                    // longer than its enum.
                    case RevitCommandType.PurgeUnused:
                        await ExecuteDirectCommand("PURGE_UNUSED", "Purgar No Usados");
                        break;

                    case RevitCommandType.CreateSheets:
                        await ExecuteDirectCommand("CREATE_SHEETS_BY_LEVEL", "Crear Hojas");
                        break;

                    case RevitCommandType.CopyToLevels:
                        await ExecuteDirectCommand("COPY_TO_LEVELS", "Copiar a Niveles");
                        break;

                    case RevitCommandType.WorksetAssign:
                        await ExecuteDirectCommand("WORKSET_ASSIGN", "Asignar Workset");
                        break;

                    case RevitCommandType.SyncCentralModel:
                        await ExecuteDirectCommand("SYNC_CENTRAL_MODEL", "Sincronizar Modelo Central");
                        break;

                    // The level check and the view creation cases below are fixed codes as well;
                    // the 3D view code keeps its digit.
                    case RevitCommandType.CheckLevels:
                        await ExecuteDirectCommand("CHECK_LEVELS", "Verificar Niveles");
                        break;

                    case RevitCommandType.CreateSectionView:
                        await ExecuteDirectCommand("CREATE_SECTION_VIEW", "Crear Sección");
                        break;

                    case RevitCommandType.CreateElevationView:
                        await ExecuteDirectCommand("CREATE_ELEVATION_VIEW", "Crear Elevación");
                        break;

                    case RevitCommandType.Create3DView:
                        await ExecuteDirectCommand("CREATE_3D_VIEW", "Crear Vista 3D");
                        break;

                    case RevitCommandType.CreateLegend:
                        await ExecuteDirectCommand("CREATE_LEGEND", "Crear Leyenda");
                        break;

                    case RevitCommandType.GetProjectInfo:
                        // Project info, the model summary and the view list go to their own
                        // helpers instead of ExecuteDirectCommand, and none of them is given the
                        // category.
                        await ExecuteGetProjectInfo();
                        break;

                    case RevitCommandType.ModelSummary:
                        await ExecuteModelSummary();
                        break;

                    case RevitCommandType.ListAllViews:
                        await ExecuteListAllViews();
                        break;

                    // 3?? GENÉRICOS: Tipo directo
                    default:
                        // For command types without a case, the code is the enum name upper-cased
                        // with no separators added. For example, a type named SomeAction becomes
                        // "SOMEACTION", so it can only match a code written without underscores.
                        // The label is the enum name as it stands.
                        var directCode = response.CommandType.Value.ToString().ToUpperInvariant();
                        await ExecuteDirectCommand(directCode, response.CommandType.Value.ToString());
                        break;
                }
            }
            catch (Exception ex)
            {
                // Only the exception message reaches the chat. Nothing is rethrown, so the task
                // this method returns completes normally even when execution failed.
                AddBotResponse($"Error ejecutando comando: {ex.Message}");
            }
        }
    }
}
