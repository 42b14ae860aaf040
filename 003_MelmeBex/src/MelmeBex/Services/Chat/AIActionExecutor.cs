/*
 * Turns a lowercased chat request into a named model command by running a fixed, ordered list of
 * keyword matchers; the first matcher that claims the text decides the command. Most matchers call
 * ExecuteCommand, which stores a lambda on the shared event handler, raises the external event and
 * awaits the tuple the lambda posts back. Inside that lambda a switch picks one of the Internal
 * builders and wraps it in a single transaction that is committed only when the builder reports
 * success. Tagging takes a separate route with its own lambda, completion source and transaction.
 * Every step returns a flag plus a message that is meant for the user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using MelmeBex.Helpers.Chat;

namespace MelmeBex.Services.Chat
{
    /// <summary>
    /// Holds no model state of its own. Everything it touches in the model happens inside lambdas
    /// handed to the event pair, which all commands from one instance share.
    /// </summary>
    public class AIActionExecutor
    {
        /// <summary>
        /// Raised so the host runs whatever action _externalEventHandler holds at that moment. It
        /// may be null; ExecuteCommand and ExecuteTagCommand then answer with a message and never
        /// touch the model.
        /// </summary>
        private readonly ExternalEvent _externalEvent;
        /// <summary>
        /// Single hand-off slot shared by every command: each call writes its lambda to
        /// RevitAction, and the lambda reports back through SetRevitActionResult or, for tagging, a
        /// local TaskCompletionSource. A second assignment made before the first lambda has run
        /// replaces it.
        /// </summary>
        private readonly RevitExternalEventHandler _externalEventHandler;

        /// <summary>
        /// Both event arguments default to null, which still gives a working instance whose
        /// commands only report that no execution channel exists.
        /// </summary>
        public AIActionExecutor(UIApplication uiApp, ExternalEvent externalEvent = null, RevitExternalEventHandler externalEventHandler = null)
        {
            _externalEvent = externalEvent;
            _externalEventHandler = externalEventHandler;
        }

        /// <summary>
        /// Returns IsAction false when no matcher claims the text, so the caller can treat the
        /// input as ordinary chat. Once a matcher claims it, IsAction stays true even when the
        /// command fails, and Message then carries the reason.
        /// </summary>
        public async Task<(bool IsAction, string Message)> TryExecuteAsync(string input)
        {
            // Null, empty or blank input is never a command.
            if (string.IsNullOrWhiteSpace(input))
                return (false, string.Empty);

            // Every keyword list is lowercase and ContainsAny compares literally, so lowering here
            // is what lets "Crear Muros" match "muros". The invariant culture keeps the result the
            // same whatever the user's locale.
            input = input.ToLowerInvariant();

            try
            {
                // Order is priority, because the first matcher that returns IsAction true ends the
                // loop. For example, "borrar familias sin usar" is not taken by TryDeleteElements,
                // which also needs a selection word, so it falls through to TryPurgeFamilies.
                // Moving an entry can change which command a sentence triggers.
                var handlers = new Func<string, Task<(bool IsAction, string Message)>>[]
                {
                    TryCreateWallsOnGrids,
                    TryCreateViews,
                    TryCreateSection,
                    TryCreateSheets,
                    TryApplyViewTemplate,
                    TryExportPDF,
                    TryExportDWG,
                    TryCountElements,
                    TryQuantityTakeoff,
                    TryMoveElement,
                    TryDeleteElements,
                    TryModifyProperties,
                    TryBatchParameters,
                    TrySelectElements,
                    TryToggleVisibility,
                    TryLoadFamilies,
                    TryPurgeFamilies,
                    TryClashDetection,
                    TrySmartScheduler,
                    TryRuleValidation,
                    TryCalculateFormwork,
                    TryGenerateReinforcement,
                    TryNumberElements,
                    TryNavigate,
                    TryTagElements,
                    TryDimensionElements
                };

                // Each matcher is awaited before the next one runs, so a claimed command has
                // already finished, or its wait has ended, by the time its result is returned.
                foreach (var handler in handlers)
                {
                    var result = await handler(input);
                    if (result.IsAction)
                        return result;
                }

                return (false, string.Empty);
            }
            catch (Exception ex)
            {
                // Any unexpected exception is logged and reported as no action, so the chat
                // carries on and treats the text as ordinary input.
                Diagnostics2.ErrorLogger.LogException("Chat", "AIActionExecutor.TryExecuteAsync", $"Error en AIActionExecutor: {ex.Message}", ex);
                return (false, string.Empty);
            }
        }

        /// <summary>
        /// Shared path for the matchers that reach the model. A missing parameters argument becomes
        /// an empty dictionary, so the switch in ExecuteWithExternalEvent can probe keys without
        /// null checks.
        /// </summary>
        private async Task<(bool IsAction, string Message)> ExecuteCommand(string commandType, string actionMessage, Dictionary<string, object> parameters = null)
        {
            try
            {
                // Without both event pieces nothing can run in the host context. The result still
                // has IsAction true, so the user sees why the request did nothing and no later
                // matcher runs.
                if (_externalEvent == null || _externalEventHandler == null)
                    return (true, "No pude ejecutar la acción: falta el canal de ejecución de Revit. Vuelve a abrir el asistente e inténtalo de nuevo.");

                return await ExecuteWithExternalEvent(commandType, parameters ?? new Dictionary<string, object>());
            }
            catch (Exception ex)
            {
                // Errors are reported as handled actions instead of being rethrown, so
                // TryExecuteAsync stops at this matcher rather than trying the rest.
                Diagnostics2.ErrorLogger.LogException("Chat", "AIActionExecutor.ExecuteCommand", $"Error ejecutando {commandType}: {ex.Message}", ex);
                return (true, $"Hubo un error: {ex.Message}");
            }
        }

        /// <summary>
        /// Needs both a wall word and a grid word. An exterior or perimeter word switches to the
        /// variant that uses only the outermost grids; for example, "crear muros exteriores en los
        /// ejes" gives CREATE_EXTERIOR_WALLS_ON_GRIDS.
        /// </summary>
        private async Task<(bool IsAction, string Message)> TryCreateWallsOnGrids(string input)
        {
            if (!ContainsAny(input, "muro", "muros", "wall", "walls")) return (false, string.Empty);
            if (!ContainsAny(input, "rejilla", "rejillas", "grid", "grids", "eje", "ejes")) return (false, string.Empty);

            bool isExterior = ContainsAny(input, "exterior", "exteriores", "perimetro", "perimetral");
            string commandType = isExterior ? "CREATE_EXTERIOR_WALLS_ON_GRIDS" : "CREATE_WALLS_ON_GRIDS";

            return await ExecuteCommand(commandType, "Creando muros en las rejillas...");
        }

        /// <summary>
        /// Claims the text only when a creation verb and a view or plan word both appear. A level
        /// word picks a single plan and passes the word after it as levelName; otherwise every
        /// level gets a plan. For example, "crear planta del nivel 2" sends levelName "2".
        /// </summary>
        private async Task<(bool IsAction, string Message)> TryCreateViews(string input)
        {
            if (!ContainsAny(input, "crear", "generar", "hacer")) return (false, string.Empty);

            if (ContainsAny(input, "vista", "vistas", "planta", "plantas", "floor plan"))
            {
                if (ContainsAny(input, "nivel", "level", "piso"))
                {
                    // ExtractAfterKeyword can return an empty string, for instance when the level
                    // word ends the sentence. CreateFloorPlanByLevelInternal then falls back to
                    // the lowest level.
                    string levelName = ExtractAfterKeyword(input, new[] { "nivel", "level", "piso" });
                    var parameters = new Dictionary<string, object> { { "levelName", levelName } };
                    return await ExecuteCommand("CREATE_FLOOR_PLAN_BY_LEVEL", "Creando vista de planta...", parameters);
                }
                else
                {
                    return await ExecuteCommand("CREATE_ALL_FLOOR_PLANS", "Creando todas las vistas de planta...");
                }
            }

            return (false, string.Empty);
        }

        /// <summary>
        /// A verb and a section word are both required. "cortar" satisfies only the verb list,
        /// because it does not contain "corte", so "cortar el modelo" is not claimed while "cortar
        /// una seccion" is.
        /// </summary>
        private async Task<(bool IsAction, string Message)> TryCreateSection(string input)
        {
            if (!ContainsAny(input, "crear", "generar", "hacer", "cortar")) return (false, string.Empty);
            if (!ContainsAny(input, "seccion", "secciones", "section", "corte", "cortes")) return (false, string.Empty);

            return await ExecuteCommand("CREATE_SECTION", "Creando seccion...");
        }

        /// <summary>
        /// Runs after TryCreateViews, so text that has both a view word and a sheet word is claimed
        /// there first.
        /// </summary>
        private async Task<(bool IsAction, string Message)> TryCreateSheets(string input)
        {
            if (!ContainsAny(input, "crear", "generar", "hacer", "agregar")) return (false, string.Empty);
            if (!ContainsAny(input, "hoja", "hojas", "plano", "planos", "sheet", "sheets", "lamina", "laminas")) return (false, string.Empty);

            // Reads the first run of digits and defaults to 1; for example, "crear 3 hojas" gives
            // count 3.
            int count = ExtractNumber(input, 1);
            var parameters = new Dictionary<string, object> { { "count", count } };
            return await ExecuteCommand("CREATE_SHEETS", $"Creando {count} hojas...", parameters);
        }

        /// <summary>
        /// Needs a verb and a template word. No template name is read from the text.
        /// </summary>
        private async Task<(bool IsAction, string Message)> TryApplyViewTemplate(string input)
        {
            if (!ContainsAny(input, "aplicar", "asignar", "poner", "usar")) return (false, string.Empty);
            if (!ContainsAny(input, "plantilla", "template", "formato")) return (false, string.Empty);

            return await ExecuteCommand("APPLY_VIEW_TEMPLATE", "Aplicando plantilla de vista...");
        }

        /// <summary>
        /// "documento" also counts as a PDF word, and this matcher runs before TryExportDWG, so
        /// "exportar documento dwg" is claimed as a PDF export.
        /// </summary>
        private async Task<(bool IsAction, string Message)> TryExportPDF(string input)
        {
            if (!ContainsAny(input, "exportar", "generar", "crear", "imprimir", "guardar")) return (false, string.Empty);
            if (!ContainsAny(input, "pdf", "documento")) return (false, string.Empty);

            return await ExecuteCommand("EXPORT_TO_PDF", "Exportando a PDF...");
        }

        /// <summary>
        /// Same verb list as the PDF matcher minus "imprimir", so a print request naming a CAD
        /// format is not claimed here.
        /// </summary>
        private async Task<(bool IsAction, string Message)> TryExportDWG(string input)
        {
            if (!ContainsAny(input, "exportar", "generar", "crear", "guardar")) return (false, string.Empty);
            if (!ContainsAny(input, "dwg", "autocad", "cad", "dxf")) return (false, string.Empty);

            return await ExecuteCommand("EXPORT_TO_DWG", "Exportando a DWG...");
        }

        /// <summary>
        /// One trigger word is enough. The category comes from DetectCategory and defaults to
        /// walls; for example, "cuantas puertas hay" sends category "puertas".
        /// </summary>
        private async Task<(bool IsAction, string Message)> TryCountElements(string input)
        {
            if (!ContainsAny(input, "cuantos", "cuantas", "contar", "cuenta", "cantidad", "numero de", "total de", "hay")) return (false, string.Empty);

            string category = DetectCategory(input);
            var parameters = new Dictionary<string, object> { { "category", category } };
            return await ExecuteCommand("COUNT_ELEMENTS_BY_CATEGORY", $"Contando {category}...", parameters);
        }

        /// <summary>
        /// A single keyword list with no verb required.
        /// </summary>
        private async Task<(bool IsAction, string Message)> TryQuantityTakeoff(string input)
        {
            if (!ContainsAny(input, "cubicacion", "cubicar", "cantidades", "volumenes", "areas", "quantities", "takeoff", "metrado")) return (false, string.Empty);

            return await ExecuteCommand("QUANTITY_TAKEOFF", "Extrayendo cantidades del modelo...");
        }

        /// <summary>
        /// Any move word claims the text; no element, direction or distance is read from it.
        /// "mover" and "move" must start a word, so "remover" is not taken as a move.
        /// </summary>
        private async Task<(bool IsAction, string Message)> TryMoveElement(string input)
        {
            if (!ContainsAny(" " + input, " mover", "desplazar", " move", "trasladar")) return (false, string.Empty);

            return await ExecuteCommand("MOVE_ELEMENT", "Moviendo elemento...");
        }

        /// <summary>
        /// Also requires a word that refers to the current selection. A delete request without one
        /// falls through to later matchers such as TryPurgeFamilies.
        /// </summary>
        private async Task<(bool IsAction, string Message)> TryDeleteElements(string input)
        {
            if (!ContainsAny(input, "eliminar", "borrar", "delete", "quitar", "remover")) return (false, string.Empty);
            if (!ContainsAny(input, "seleccionado", "seleccionados", "selected", "actual")) return (false, string.Empty);

            return await ExecuteCommand("DELETE_ELEMENT", "Eliminando elementos seleccionados...");
        }

        private async Task<(bool IsAction, string Message)> TryModifyProperties(string input)
        {
            if (!ContainsAny(input, "modificar", "cambiar", "editar", "actualizar")) return (false, string.Empty);
            if (!ContainsAny(input, "propiedad", "propiedades", "parametro", "parametros", "valor")) return (false, string.Empty);

            return await ExecuteCommand("MODIFY_ELEMENT_PROPERTIES", "Modificando propiedades...");
        }

        private async Task<(bool IsAction, string Message)> TryBatchParameters(string input)
        {
            if (!ContainsAny(input, "actualizar", "modificar", "cambiar")) return (false, string.Empty);
            if (!ContainsAny(input, "masivo", "lote", "batch", "todos", "multiples")) return (false, string.Empty);

            return await ExecuteCommand("BATCH_PARAMETERS", "Actualizando parametros en lote...");
        }

        /// <summary>
        /// The category again comes from DetectCategory, so a select request without a category
        /// word selects walls.
        /// </summary>
        private async Task<(bool IsAction, string Message)> TrySelectElements(string input)
        {
            if (!ContainsAny(input, "seleccionar", "selecciona", "select", "elegir", "marca")) return (false, string.Empty);

            string category = DetectCategory(input);
            var parameters = new Dictionary<string, object> { { "category", category } };
            return await ExecuteCommand("SELECT_ELEMENTS_BY_CATEGORY", $"Seleccionando {category}...", parameters);
        }

        /// <summary>
        /// When both a hide word and a show word appear, hide wins. For example, "ocultar ventanas"
        /// gives HIDE_CATEGORY with category "ventanas"; text with neither kind of word is not
        /// claimed.
        /// </summary>
        private async Task<(bool IsAction, string Message)> TryToggleVisibility(string input)
        {
            bool hide = ContainsAny(input, "ocultar", "oculta", "esconder", "hide");
            bool show = ContainsAny(input, "mostrar", "muestra", "show", "revelar", "visible");

            if (!hide && !show) return (false, string.Empty);

            string category = DetectCategory(input);
            string command = hide ? "HIDE_CATEGORY" : "SHOW_CATEGORY";
            string action = hide ? "Ocultando" : "Mostrando";
            var parameters = new Dictionary<string, object> { { "category", category } };

            return await ExecuteCommand(command, $"{action} {category}...", parameters);
        }

        /// <summary>
        /// "agregar" is shared with TryCreateSheets, which runs earlier, so "agregar familia"
        /// reaches this matcher only because it lacks a sheet word.
        /// </summary>
        private async Task<(bool IsAction, string Message)> TryLoadFamilies(string input)
        {
            if (!ContainsAny(input, "cargar", "importar", "load", "agregar")) return (false, string.Empty);
            if (!ContainsAny(input, "familia", "familias", "family", "families", "componente", "componentes")) return (false, string.Empty);

            return await ExecuteCommand("LOAD_FAMILIES_FROM_FOLDER", "Cargando familias...");
        }

        /// <summary>
        /// Also catches delete wording that TryDeleteElements turned down for lacking a selection
        /// word, as long as it mentions families or unused items.
        /// </summary>
        private async Task<(bool IsAction, string Message)> TryPurgeFamilies(string input)
        {
            if (!ContainsAny(input, "purgar", "limpiar", "eliminar", "borrar", "purge")) return (false, string.Empty);
            if (!ContainsAny(input, "familia", "familias", "no usada", "sin usar", "unused")) return (false, string.Empty);

            return await ExecuteCommand("PURGE_UNUSED_FAMILIES", "Purgando familias no usadas...");
        }

        /// <summary>
        /// Any clash word on its own claims the text.
        /// </summary>
        private async Task<(bool IsAction, string Message)> TryClashDetection(string input)
        {
            if (!ContainsAny(input, "interferencia", "interferencias", "clash", "colision", "colisiones", "conflicto", "choque")) return (false, string.Empty);

            return await ExecuteCommand("CLASH_DETECTION", "Detectando interferencias...");
        }

        /// <summary>
        /// A creation verb plus a schedule word. TryCreateViews and TryCreateSheets run first, so
        /// text that also contains a view or sheet word is taken by them instead.
        /// </summary>
        private async Task<(bool IsAction, string Message)> TrySmartScheduler(string input)
        {
            if (!ContainsAny(input, "crear", "generar", "hacer")) return (false, string.Empty);
            if (!ContainsAny(input, "tabla", "tablas", "schedule", "schedules", "planilla", "listado")) return (false, string.Empty);

            return await ExecuteCommand("SMART_SCHEDULER", "Creando tablas inteligentes...");
        }

        /// <summary>
        /// A verb plus a target word such as "modelo" or "norma"; nothing else is read from the
        /// text.
        /// </summary>
        private async Task<(bool IsAction, string Message)> TryRuleValidation(string input)
        {
            if (!ContainsAny(input, "validar", "verificar", "revisar", "chequear", "comprobar")) return (false, string.Empty);
            if (!ContainsAny(input, "modelo", "regla", "norma", "estandar", "calidad")) return (false, string.Empty);

            return await ExecuteCommand("RULE_VALIDATION", "Validando modelo contra reglas...");
        }

        /// <summary>
        /// A calculation verb plus a formwork word. This runs before TryGenerateReinforcement,
        /// which shares the verb "calcular".
        /// </summary>
        private async Task<(bool IsAction, string Message)> TryCalculateFormwork(string input)
        {
            if (!ContainsAny(input, "calcular", "obtener", "sacar")) return (false, string.Empty);
            if (!ContainsAny(input, "encofrado", "formaleta", "formwork", "moldaje")) return (false, string.Empty);

            return await ExecuteCommand("CALCULATE_FORMWORK", "Calculando encofrado...");
        }

        /// <summary>
        /// "acero" and "fierro" count as reinforcement words. A text with "calcular" and a formwork
        /// word never gets here, because TryCalculateFormwork claims it first.
        /// </summary>
        private async Task<(bool IsAction, string Message)> TryGenerateReinforcement(string input)
        {
            if (!ContainsAny(input, "generar", "crear", "disenar", "calcular")) return (false, string.Empty);
            if (!ContainsAny(input, "refuerzo", "refuerzos", "armadura", "armaduras", "acero", "fierro", "rebar")) return (false, string.Empty);

            return await ExecuteCommand("GENERATE_REINFORCEMENT", "Generando refuerzos...");
        }

        /// <summary>
        /// Tag words are not in this list, so "etiquetar puertas" passes on to TryTagElements,
        /// which runs later; for example, "numerar puertas" gives category "puertas".
        /// TryTagElements only receives tag requests worded without any of these numbering words.
        /// </summary>
        private async Task<(bool IsAction, string Message)> TryNumberElements(string input)
        {
            if (!ContainsAny(input, "numerar", "enumerar", "number")) return (false, string.Empty);

            string category = DetectCategory(input);
            var parameters = new Dictionary<string, object> { { "category", category } };
            return await ExecuteCommand("NUMBER_ELEMENTS_BATCH", $"Numerando {category}...", parameters);
        }

        /// <summary>
        /// Two independent checks. A zoom word plus a whole-model word gives ZOOM_FIT; since "fit"
        /// is in both lists, "fit" alone is enough.
        /// </summary>
        private async Task<(bool IsAction, string Message)> TryNavigate(string input)
        {
            if (ContainsAny(input, "zoom", "acercar", "alejar", "encuadrar", "fit", "ajustar"))
            {
                if (ContainsAny(input, "todo", "all", "completo", "fit", "modelo"))
                {
                    return await ExecuteCommand("ZOOM_FIT", "Ajustando vista...");
                }
            }

            // Reached whenever the zoom branch did not return, including when a zoom word appeared
            // without a whole-model word. A navigation verb plus a 3D word gives OPEN_3D_VIEW.
            if (ContainsAny(input, "ir a", "abrir", "mostrar", "cambiar a", "go to", "ver"))
            {
                if (ContainsAny(input, "3d", "tres d", "tridimensional", "perspectiva"))
                {
                    return await ExecuteCommand("OPEN_3D_VIEW", "Abriendo vista 3D...");
                }
            }

            return (false, string.Empty);
        }

        /// <summary>
        /// The lambda is built here but runs later in the host's event context. It therefore
        /// captures commandType and parameters, and reports through SetRevitActionResult instead of
        /// returning a value. RevitAction must be set before Raise, because the raised event runs
        /// whatever action the handler holds at that moment.
        /// </summary>
        private async Task<(bool Success, string Message)> ExecuteWithExternalEvent(string commandType, Dictionary<string, object> parameters)
        {
            _externalEventHandler.RevitAction = (app) =>
            {
                try
                {
                    // The active document can be null when no project is open. Failures outside
                    // the inner try, including setting up the transaction, are reported through
                    // the outer catch.
                    var doc = app.ActiveUIDocument?.Document;
                    string resultMessage = "";
                    bool resultSuccess = false;

                    // One transaction wraps every command, read-only ones such as counting
                    // included, so the builders can create elements without opening their own.
                    using (var trans = new Transaction(doc, $"EVVILIN: {commandType}"))
                    {
                        trans.Start();
                        try
                        {
                            switch (commandType)
                            {
                                case "CREATE_WALLS_ON_GRIDS":
                                    var wallResult = CreateWallsOnGridsInternal(doc);
                                    resultSuccess = wallResult.Success;
                                    resultMessage = wallResult.Message;
                                    break;
                                case "CREATE_EXTERIOR_WALLS_ON_GRIDS":
                                    var extWallResult = CreateExteriorWallsOnGridsInternal(doc);
                                    resultSuccess = extWallResult.Success;
                                    resultMessage = extWallResult.Message;
                                    break;
                                case "COUNT_ELEMENTS_BY_CATEGORY":
                                    // Falls back to walls when no category was passed, which
                                    // matches DetectCategory's default.
                                    string category = parameters.ContainsKey("category") ? parameters["category"].ToString() : "muros";
                                    var countResult = CountElementsInternal(doc, category);
                                    resultSuccess = countResult.Success;
                                    resultMessage = countResult.Message;
                                    break;
                                // CREATE_VIEWS_BY_LEVEL shares the all-levels builder. Only
                                // CREATE_FLOOR_PLAN_BY_LEVEL targets a single level.
                                case "CREATE_ALL_FLOOR_PLANS":
                                case "CREATE_VIEWS_BY_LEVEL":
                                    var viewResult = CreateAllFloorPlansInternal(doc);
                                    resultSuccess = viewResult.Success;
                                    resultMessage = viewResult.Message;
                                    break;
                                case "CREATE_FLOOR_PLAN_BY_LEVEL":
                                    // A missing or empty levelName makes the builder use the
                                    // lowest level.
                                    string levelName = parameters.ContainsKey("levelName") ? parameters["levelName"].ToString() : "";
                                    var floorPlanResult = CreateFloorPlanByLevelInternal(doc, levelName);
                                    resultSuccess = floorPlanResult.Success;
                                    resultMessage = floorPlanResult.Message;
                                    break;
                                case "CREATE_SECTION":
                                case "CREATE_SECTIONS":
                                    var sectionResult = CreateSectionInternal(doc);
                                    resultSuccess = sectionResult.Success;
                                    resultMessage = sectionResult.Message;
                                    break;
                                case "CREATE_SHEETS":
                                case "CREATE_SHEETS_BY_LEVEL":
                                    // The count comes from the request, for example 3 for "crear
                                    // 3 hojas"; without one every level gets its sheet.
                                    var sheetResult = CreateSheetsInternal(doc, parameters.ContainsKey("count") ? Convert.ToInt32(parameters["count"]) : int.MaxValue);
                                    resultSuccess = sheetResult.Success;
                                    resultMessage = sheetResult.Message;
                                    break;
                                case "CREATE_LEGENDS":
                                    var legendResult = CreateLegendInternal(doc);
                                    resultSuccess = legendResult.Success;
                                    resultMessage = legendResult.Message;
                                    break;
                                case "CREATE_LEVELS":
                                    var levelResult = CreateLevelsInternal(doc);
                                    resultSuccess = levelResult.Success;
                                    resultMessage = levelResult.Message;
                                    break;
                                case "CREATE_ROOMS":
                                    var roomResult = CreateRoomsInternal(doc);
                                    resultSuccess = roomResult.Success;
                                    resultMessage = roomResult.Message;
                                    break;
                                case "CREATE_STRUCTURAL_PLANS":
                                    var structResult = CreateStructuralPlansInternal(doc);
                                    resultSuccess = structResult.Success;
                                    resultMessage = structResult.Message;
                                    break;
                                // Returns guidance text only. Success is true, so the empty
                                // transaction commits and the text reaches the user.
                                case "CREATE_FOUNDATIONS":
                                    resultSuccess = true;
                                    resultMessage = "Para crear fundaciones: Structure > Foundation > Wall, Slab o Isolated\n\nSelecciona los elementos estructurales de soporte.";
                                    break;
                                case "ZOOM_FIT":
                                    var uidoc = app.ActiveUIDocument;
                                    if (uidoc != null)
                                    {
                                        // Showing every non-type element makes the active view
                                        // frame the whole model. The result is success even when
                                        // there is no active UI document to show them in.
                                        uidoc.ShowElements(new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElementIds());
                                    }
                                    resultSuccess = true;
                                    resultMessage = "Vista ajustada a todos los elementos";
                                    break;
                                case "OPEN_3D_VIEW":
                                    var view3dResult = Open3DViewInternal(app, doc);
                                    resultSuccess = view3dResult.Success;
                                    resultMessage = view3dResult.Message;
                                    break;
                                // Any command type not listed here ends as a failure whose message
                                // names it, and the transaction is rolled back.
                                default:
                                    resultSuccess = false;
                                    resultMessage = $"Comando {commandType} no implementado en IA";
                                    break;
                            }

                            // Success commits every change the builder made, and failure rolls
                            // them all back, so a builder that fails partway leaves no partial
                            // walls, views or sheets. The builders catch their own exceptions and
                            // return Success false, which lands here.
                            if (resultSuccess)
                                trans.Commit();
                            else
                                trans.RollBack();
                        }
                        catch (Exception exTrans)
                        {
                            // Covers exceptions a builder did not catch, such as those from the
                            // ZOOM_FIT branch; HasStarted guards the rollback.
                            if (trans.HasStarted()) trans.RollBack();
                            resultSuccess = false;
                            resultMessage = $"Error: {exTrans.Message}";
                        }
                    }

                    // Posted once per run, either here or in the outer catch, so the waiting
                    // caller gets a tuple whenever the host runs the action.
                    _externalEventHandler.SetRevitActionResult((resultSuccess, resultMessage));
                }
                catch (Exception ex)
                {
                    _externalEventHandler.SetRevitActionResult((false, $"Error critico: {ex.Message}"));
                }
            };

            _externalEvent.Raise();

            // No se debe bloquear el UI thread. Se espera asincronamente (si Revit responde) o por 30s (Timeout)
            try 
            {
                // Waits up to 30 seconds. The command's own Success flag is dropped here: IsAction
                // is always true so the chat shows Message, whether it reports success or failure.
                var result = await _externalEventHandler.WaitForRevitActionResultAsync<(bool Success, string Message)>(TimeSpan.FromSeconds(30));
                return (true, result.Message);
            }
            catch (Exception ex)
            {
                // Any exception from the wait still counts as a handled action and so ends
                // TryExecuteAsync's loop.
                return (true, $"Timeout o error: {ex.Message}");
            }
        }

        /// <summary>
        /// The first match in this order wins, so "cuantos pisos hay por nivel" gives "pisos"
        /// because floors are checked before levels. Text with no category word returns "muros".
        /// The returned names are Spanish plural keys that later code compares as strings.
        /// </summary>
        private string DetectCategory(string input)
        {
            if (ContainsAny(input, "puerta", "puertas", "door", "doors")) return "puertas";
            if (ContainsAny(input, "ventana", "ventanas", "window", "windows")) return "ventanas";
            if (ContainsAny(input, "columna", "columnas", "column", "columns", "pilar")) return "columnas";
            // "piso" means floor here but is a level word in TryCreateViews, so the same word is
            // read differently by the two.
            if (ContainsAny(input, "piso", "pisos", "floor", "floors", "losa", "losas")) return "pisos";
            if (ContainsAny(input, "techo", "techos", "roof", "roofs", "cubierta")) return "techos";
            if (ContainsAny(input, "escalera", "escaleras", "stair", "stairs")) return "escaleras";
            if (ContainsAny(input, "rampa", "rampas", "ramp", "ramps")) return "rampas";
            if (ContainsAny(input, "rejilla", "rejillas", "grid", "grids", "eje")) return "rejillas";
            if (ContainsAny(input, "nivel", "niveles", "level", "levels")) return "niveles";
            if (ContainsAny(input, "habitacion", "habitaciones", "room", "rooms", "cuarto")) return "habitaciones";
            if (ContainsAny(input, "viga", "vigas", "beam", "beams")) return "vigas";
            if (ContainsAny(input, "fundacion", "cimiento", "foundation")) return "fundaciones";
            if (ContainsAny(input, "barandilla", "baranda", "railing")) return "barandillas";
            if (ContainsAny(input, "tuberia", "tuberias", "pipe", "pipes")) return "tuberias";
            if (ContainsAny(input, "ducto", "ductos", "duct", "ducts")) return "ductos";
            return "muros";
        }

        /// <summary>
        /// A plain ordinal substring test, so "muro" also matches "muros" and a short keyword
        /// matches inside any longer word. Keywords must be lowercase to match the input that
        /// TryExecuteAsync lowered.
        /// </summary>
        private bool ContainsAny(string text, params string[] keywords)
        {
            return keywords.Any(keyword => text.Contains(keyword));
        }

        /// <summary>
        /// Takes the first digit run anywhere in the text, so "hoja 2 de 10" gives 2. A run too
        /// large for int fails TryParse and yields defaultValue, as does text with no digits. A
        /// minus sign is not captured, so "-5" gives 5.
        /// </summary>
        private int ExtractNumber(string input, int defaultValue)
        {
            var match = System.Text.RegularExpressions.Regex.Match(input, @"(\d+)");
            if (match.Success && int.TryParse(match.Value, out int number))
                return number;
            return defaultValue;
        }

        /// <summary>
        /// Keywords are tried in array order, and only the first one present counts; the result is
        /// the next space-separated word. For example, "crear planta nivel 03 norte" gives "03".
        /// Because any substring hit counts, "niveles altos" matches "nivel" and returns "es".
        /// </summary>
        private string ExtractAfterKeyword(string input, string[] keywords)
        {
            foreach (var kw in keywords)
            {
                int idx = input.IndexOf(kw);
                if (idx >= 0)
                {
                    string after = input.Substring(idx + kw.Length).Trim();
                    // Split always returns at least one element. When the keyword ends the text,
                    // this returns an empty string rather than moving on to the next keyword.
                    var words = after.Split(' ');
                    if (words.Length > 0)
                        return words[0];
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Creates one wall along every straight grid, at the full length of the grid line. It uses
        /// the level of the active plan view or, failing that, the lowest level, and the first
        /// basic wall type the collector yields. It runs inside the transaction opened by
        /// ExecuteWithExternalEvent and opens none of its own.
        /// </summary>
        private (bool Success, string Message) CreateWallsOnGridsInternal(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                var grids = new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>().ToList();
                // A project with no grids is a failure, so the caller rolls back.
                if (!grids.Any())
                    return (false, "No se encontraron rejillas en el proyecto");

                var activeView = doc.ActiveView;
                Level level = null;

                // GenLevel is the level a plan view is associated with. Other views, such as 3D or
                // section views, leave level null and trigger the fallback to the lowest level.
                if (activeView is ViewPlan viewPlan)
                {
                    level = viewPlan.GenLevel;
                }

                if (level == null)
                {
                    level = new FilteredElementCollector(doc)
                        .OfClass(typeof(Level))
                        .Cast<Level>()
                        .OrderBy(l => l.Elevation)
                        .FirstOrDefault();
                }

                if (level == null)
                    return (false, "No se encontro un nivel para crear los muros");

                // Basic excludes curtain and stacked wall kinds. Which basic type is picked
                // depends on collector order.
                var wallType = new FilteredElementCollector(doc)
                    .OfClass(typeof(WallType))
                    .Cast<WallType>()
                    .FirstOrDefault(w => w.Kind == WallKind.Basic);

                if (wallType == null)
                    return (false, "No se encontro un tipo de muro basico");

                int created = 0;
                double wallHeight = 9.84251968503937; // 3 m en pies

                foreach (var grid in grids)
                {
                    if (grid.Curve is not Line line)
                        continue;

                    // The arguments after the height are a base offset of 0, not flipped, and not
                    // structural. Arcs and other non-line grids were skipped above without being
                    // counted.
                    var wall = Wall.Create(doc, line, wallType.Id, level.Id, wallHeight, 0, false, false);
                    if (wall != null)
                        created++;
                }

                // Success is reported even when created is 0, for example when every grid is
                // curved, so the transaction still commits.
                return (true, $"Se crearon {created} muros siguiendo las rejillas en el nivel {level.Name}");
            }
            catch (Exception ex)
            {
                return (false, $"Error al crear muros: {ex.Message}");
            }
        }

        /// <summary>
        /// Same setup as CreateWallsOnGridsInternal, but walls go only on the outermost straight
        /// grid at each end of each direction.
        /// </summary>
        private (bool Success, string Message) CreateExteriorWallsOnGridsInternal(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                var grids = new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>().ToList();
                if (!grids.Any())
                    return (false, "No se encontraron rejillas en el proyecto");

                // Identificar perimetro de la planta: Grids mas extremos
                var horizontalGrids = new List<Grid>();
                var verticalGrids = new List<Grid>();

                foreach (var grid in grids)
                {
                    if (grid.Curve is Line line)
                    {
                        var dir = line.Direction;
                        // Classifies each line by the larger component of its direction. For
                        // example, (0.9, 0.1) counts as horizontal and (0.6, 0.8) as vertical; an
                        // exact 45-degree line, where the two magnitudes are equal, goes to
                        // vertical.
                        if (Math.Abs(dir.X) > Math.Abs(dir.Y))
                            horizontalGrids.Add(grid);
                        else
                            verticalGrids.Add(grid);
                    }
                }

                var activeView = doc.ActiveView;
                Level level = null;

                if (activeView is ViewPlan viewPlan)
                {
                    level = viewPlan.GenLevel;
                }

                if (level == null)
                {
                    level = new FilteredElementCollector(doc)
                        .OfClass(typeof(Level))
                        .Cast<Level>()
                        .OrderBy(l => l.Elevation)
                        .FirstOrDefault();
                }

                var wallType = new FilteredElementCollector(doc)
                    .OfClass(typeof(WallType))
                    .Cast<WallType>()
                    .FirstOrDefault(w => w.Kind == WallKind.Basic);

                // Unlike the interior variant, a missing level and a missing wall type share one
                // message.
                if (level == null || wallType == null)
                    return (false, "No se encontro nivel o tipo de muro");

                int created = 0;
                double wallHeight = 9.84251968503937;

                // Muros exteriores solo en rejillas perimetrales (primera y ultima de cada direccion)
                var perimeterGrids = new List<Grid>();
                // A direction needs at least two grids to contribute, so with a single horizontal
                // grid only the two outer vertical grids get walls. For example, horizontal grids
                // with midpoint Y of 0, 6 and 12 give walls on the 0 and 12 grids only.
                if (horizontalGrids.Count >= 2)
                {
                    var orderedH = horizontalGrids.OrderBy(g => GetGridMidpoint(g).Y).ToList();
                    perimeterGrids.Add(orderedH.First());  // Rejilla inferior
                    perimeterGrids.Add(orderedH.Last());   // Rejilla superior
                }
                if (verticalGrids.Count >= 2)
                {
                    var orderedV = verticalGrids.OrderBy(g => GetGridMidpoint(g).X).ToList();
                    perimeterGrids.Add(orderedV.First()); // Rejilla izquierda
                    perimeterGrids.Add(orderedV.Last());  // Rejilla derecha
                }

                // Every grid here came from the Line branch of the classification, so the Line
                // check always passes.
                foreach (var grid in perimeterGrids)
                {
                    if (grid.Curve is Line line)
                    {
                        var wall = Wall.Create(doc, line, wallType.Id, level.Id, wallHeight, 0, false, false);
                        if (wall != null)
                            created++;
                    }
                }

                return (true, $"Se crearon {created} muros exteriores en el perimetro");
            }
            catch (Exception ex)
            {
                return (false, $"Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Averages the two end points. Only lines reach it from the ordering above; any other
        /// curve would return the origin.
        /// </summary>
        private XYZ GetGridMidpoint(Grid grid)
        {
            if (grid.Curve is Line line)
            {
                return (line.GetEndPoint(0) + line.GetEndPoint(1)) / 2;
            }
            return XYZ.Zero;
        }

        /// <summary>
        /// Maps Spanish or English names to a built-in category and counts instances, excluding
        /// types. Names without a case here fall to OST_Walls, and the message repeats categoryName
        /// as it was given.
        /// </summary>
        private (bool Success, string Message) CountElementsInternal(Autodesk.Revit.DB.Document doc, string categoryName)
        {
            try
            {
                BuiltInCategory category = categoryName.ToLower() switch
                {
                    "muros" or "walls" => BuiltInCategory.OST_Walls,
                    "puertas" or "doors" => BuiltInCategory.OST_Doors,
                    "ventanas" or "windows" => BuiltInCategory.OST_Windows,
                    "columnas" or "columns" => BuiltInCategory.OST_Columns,
                    "pisos" or "floors" => BuiltInCategory.OST_Floors,
                    "techos" or "roofs" => BuiltInCategory.OST_Roofs,
                    "rejillas" or "grids" => BuiltInCategory.OST_Grids,
                    "niveles" or "levels" => BuiltInCategory.OST_Levels,
                    "escaleras" or "stairs" => BuiltInCategory.OST_Stairs,
                    "rampas" or "ramps" => BuiltInCategory.OST_Ramps,
                    "habitaciones" or "rooms" => BuiltInCategory.OST_Rooms,
                    "vigas" or "beams" => BuiltInCategory.OST_StructuralFraming,
                    "fundaciones" or "foundations" => BuiltInCategory.OST_StructuralFoundation,
                    "barandillas" or "railings" => BuiltInCategory.OST_StairsRailing,
                    "tuberias" or "pipes" => BuiltInCategory.OST_PipeCurves,
                    "ductos" or "ducts" => BuiltInCategory.OST_DuctCurves,
                    _ => BuiltInCategory.OST_Walls
                };

                // Counts every instance in the document, not only those visible in the active
                // view.
                int count = new FilteredElementCollector(doc).OfCategory(category).WhereElementIsNotElementType().Count();
                return (true, $"El proyecto tiene {count} elementos de tipo {categoryName}");
            }
            catch (Exception ex)
            {
                return (false, $"Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Makes a floor plan for each level that has no non-template floor plan yet; a ceiling or
        /// structural plan does not count. Levels are visited from lowest to highest, using the
        /// first floor-plan view family type found.
        /// </summary>
        private (bool Success, string Message) CreateAllFloorPlansInternal(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                var levels = new FilteredElementCollector(doc)
                    .OfClass(typeof(Level))
                    .Cast<Level>()
                    .OrderBy(l => l.Elevation)
                    .ToList();

                var viewFamilyType = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewFamilyType))
                    .Cast<ViewFamilyType>()
                    .FirstOrDefault(x => x.ViewFamily == ViewFamily.FloorPlan);

                if (viewFamilyType == null)
                    return (false, "No se encontro el tipo de familia de vista de planta");

                int created = 0;
                foreach (var level in levels)
                {
                    var existingView = new FilteredElementCollector(doc)
                        .OfClass(typeof(ViewPlan))
                        .Cast<ViewPlan>()
                        .FirstOrDefault(v => !v.IsTemplate && v.GenLevel?.Id == level.Id && v.ViewType == ViewType.FloorPlan);

                    if (existingView == null)
                    {
                        var viewPlan = ViewPlan.Create(doc, viewFamilyType.Id, level.Id);
                        // Any exception, for example from setting the name, returns failure, and
                        // the caller then rolls back every plan made in this run.
                        viewPlan.Name = $"Planta - {level.Name}";
                        created++;
                    }
                }

                return (true, $"Creadas {created} vistas de planta");
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Finds a level whose lowercased name contains the given text or is contained in it. For
        /// example, levelName "2" matches "Level 2" but also "Level 12", and the first one in
        /// collector order wins. Without a match the lowest level is used, so an unknown name still
        /// yields a plan, only on another level.
        /// </summary>
        private (bool Success, string Message) CreateFloorPlanByLevelInternal(Autodesk.Revit.DB.Document doc, string levelName)
        {
            try
            {
                var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().ToList();
                Level targetLevel = null;

                if (!string.IsNullOrEmpty(levelName))
                {
                    targetLevel = levels.FirstOrDefault(l =>
                        l.Name.ToLower().Contains(levelName.ToLower()) ||
                        levelName.ToLower().Contains(l.Name.ToLower()));
                }

                // Si no se encuentra el nivel, usar el primero
                if (targetLevel == null)
                    targetLevel = levels.OrderBy(l => l.Elevation).FirstOrDefault();

                if (targetLevel == null)
                    return (false, "No se encontraron niveles en el proyecto");

                var viewFamilyType = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewFamilyType))
                    .Cast<ViewFamilyType>()
                    .FirstOrDefault(x => x.ViewFamily == ViewFamily.FloorPlan);

                if (viewFamilyType == null)
                    return (false, "No se encontro el tipo de familia de vista de planta");

                // Only a true floor plan counts as existing, as in CreateAllFloorPlansInternal.
                var existingView = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewPlan))
                    .Cast<ViewPlan>()
                    .FirstOrDefault(v => !v.IsTemplate && v.GenLevel?.Id == targetLevel.Id && v.ViewType == ViewType.FloorPlan);

                // An existing plan counts as success, so the caller commits the empty transaction
                // and the user is told which level already has one.
                if (existingView != null)
                    return (true, $"Ya existe una vista de planta para el nivel '{targetLevel.Name}'");

                var viewPlan = ViewPlan.Create(doc, viewFamilyType.Id, targetLevel.Id);
                viewPlan.Name = $"Planta - {targetLevel.Name}";
                return (true, $"Vista de planta creada para nivel '{targetLevel.Name}'");
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Builds one section through the centre of everything that has a category and a model
        /// bounding box, sized to the whole extent plus fixed margins in internal feet.
        /// </summary>
        private (bool Success, string Message) CreateSectionInternal(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                var viewFamilyType = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewFamilyType))
                    .Cast<ViewFamilyType>()
                    .FirstOrDefault(x => x.ViewFamily == ViewFamily.Section);

                if (viewFamilyType == null)
                    return (false, "No se encontro el tipo de familia de vista de seccion");

                // Calcular bounding box de todo el modelo
                var allElements = new FilteredElementCollector(doc)
                    .WhereElementIsNotElementType()
                    .Where(e => e.Category != null && e.get_BoundingBox(null) != null)
                    .ToList();

                if (!allElements.Any())
                    return (false, "No hay elementos en el modelo para crear una seccion");

                // Calcular limites del modelo
                double minX = double.MaxValue, maxX = double.MinValue;
                double minY = double.MaxValue, maxY = double.MinValue;
                double minZ = double.MaxValue, maxZ = double.MinValue;

                // The bounds start at opposite extremes so the first box sets all six. Since
                // allElements is non-empty and every element in it has a box, none of the extremes
                // survive the loop.
                foreach (var elem in allElements)
                {
                    var bb = elem.get_BoundingBox(null);
                    if (bb == null) continue;

                    minX = Math.Min(minX, bb.Min.X);
                    maxX = Math.Max(maxX, bb.Max.X);
                    minY = Math.Min(minY, bb.Min.Y);
                    maxY = Math.Max(maxY, bb.Max.Y);
                    minZ = Math.Min(minZ, bb.Min.Z);
                    maxZ = Math.Max(maxZ, bb.Max.Z);
                }

                // Centro del modelo
                var centerX = (minX + maxX) / 2;
                var centerY = (minY + maxY) / 2;
                var centerZ = (minZ + maxZ) / 2;
                var center = new XYZ(centerX, centerY, centerZ);

                // Dimensiones del modelo con margen fijo
                var width = maxX - minX + 10.0;
                var height = maxZ - minZ + 5.0;
                var depth = maxY - minY + 5.0;

                // Transform para seccion transversal (corte a traves de Y, vemos XZ)
                var transform = Transform.Identity;
                // The section box is given in this local frame. X cross Z equals -Y, so the three
                // bases form a right-handed frame.
                transform.Origin = center;
                transform.BasisX = XYZ.BasisX;    // X del modelo → horizontal
                transform.BasisY = XYZ.BasisZ;    // Z del modelo → vertical
                transform.BasisZ = -XYZ.BasisY;  // Mira a lo largo de -Y

                // The margins add 10 to the width and 5 to the height and depth. For example, a
                // model spanning X 0 to 40, Y 0 to 20 and Z 0 to 30 gives centre (20, 10, 15) and
                // a box of 50 by 35 by 25, so Min is (-25, -17.5, -12.5) and Max is (25, 17.5,
                // 12.5) in section coordinates.
                var viewSection = new BoundingBoxXYZ
                {
                    Transform = transform,
                    Min = new XYZ(-width / 2, -height / 2, -depth / 2),
                    Max = new XYZ(width / 2, height / 2, depth / 2)
                };

                var section = ViewSection.CreateSection(doc, viewFamilyType.Id, viewSection);
                section.Name = $"Seccion - {DateTime.Now:HHmmss}";

                return (true, $"Seccion '{section.Name}' creada");
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Creates one sheet per level, up to count sheets, with the first title block type found.
        /// A level is skipped when any sheet name already contains its name, and that is a
        /// substring test: a sheet named for "Nivel 10" also counts for "Nivel 1".
        /// </summary>
        private (bool Success, string Message) CreateSheetsInternal(Autodesk.Revit.DB.Document doc, int count)
        {
            try
            {
                var titleBlockType = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_TitleBlocks)
                    .WhereElementIsElementType()
                    .FirstOrDefault();

                if (titleBlockType == null)
                    return (false, "No se encontro un bloque de titulo. Carga una familia de Title Block primero.");

                var levels = new FilteredElementCollector(doc)
                    .OfClass(typeof(Level))
                    .Cast<Level>()
                    .OrderBy(l => l.Elevation)
                    .ToList();

                int created = 0;
                // Numbering starts at 1 on every run, skips numbers already held by a sheet and
                // advances only for sheets actually created, so three new levels in a project
                // without sheets give A001, A002 and A003; D3 pads to three digits,
                // so 12 gives A012. If an assignment throws, the catch turns the whole run into a
                // failure and the caller rolls back every sheet from it.
                var usedNumbers = new HashSet<string>(new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewSheet))
                    .Cast<ViewSheet>()
                    .Select(s => s.SheetNumber));
                int sheetNum = 1;

                foreach (var level in levels)
                {
                    if (created >= count)
                        break;

                    var existingSheet = new FilteredElementCollector(doc)
                        .OfClass(typeof(ViewSheet))
                        .Cast<ViewSheet>()
                        .FirstOrDefault(s => s.Name.Contains(level.Name));

                    if (existingSheet != null)
                        continue;

                    var sheet = ViewSheet.Create(doc, titleBlockType.Id);
                    sheet.Name = $"Plano - {level.Name}";
                    while (usedNumbers.Contains($"A{sheetNum:D3}"))
                        sheetNum++;
                    sheet.SheetNumber = $"A{sheetNum:D3}";
                    sheetNum++;
                    created++;
                }

                return (true, $"Creadas {created} hojas de plano");
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Creates nothing. It looks for a legend view family type and an existing non-template
        /// legend, then returns instructions either way. Both outcomes are success, so the
        /// surrounding transaction commits with no changes.
        /// </summary>
        private (bool Success, string Message) CreateLegendInternal(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                var viewFamilyType = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewFamilyType))
                    .Cast<ViewFamilyType>()
                    .FirstOrDefault(x => x.ViewFamily == ViewFamily.Legend);

                if (viewFamilyType == null)
                    return (false, "No se encontro el tipo de familia de vista de leyenda");

                var existingLegend = new FilteredElementCollector(doc)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .FirstOrDefault(v => v.ViewType == ViewType.Legend && !v.IsTemplate);

                if (existingLegend != null)
                    return (true, $"Ya existe una leyenda: '{existingLegend.Name}'.\n\nPara crear otra: View > Legends > Drafting View");

                return (true, "Para crear leyendas: View > Legends > New Legend\n\nLas leyendas requieren configuracion manual de simbolos y textos.");
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Adds one level 3 m above the highest existing level, or at elevation 0 in a project with
        /// no levels.
        /// </summary>
        private (bool Success, string Message) CreateLevelsInternal(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                // Obtener niveles existentes
                var existingLevels = new FilteredElementCollector(doc)
                    .OfClass(typeof(Level))
                    .Cast<Level>()
                    .OrderBy(l => l.Elevation)
                    .ToList();

                // Calcular elevacion para nuevo nivel
                double newElevation = 0;
                double floorHeight = 3.0; // 3 metros por defecto

                if (existingLevels.Any())
                {
                    var highestLevel = existingLevels.Max(l => l.Elevation);
                    // Elevations are in feet, so 3 m becomes 9.8425 ft. For example, a highest
                    // level at 9.8425 ft gives 19.685 ft, and the message divides back to report
                    // 6.00 metres.
                    newElevation = highestLevel + (floorHeight * 3.280839895013123); // Convertir metros a pies
                }

                var level = Level.Create(doc, newElevation);
                // The name comes from the level count, not the elevation order, so with three
                // levels the new one is "Nivel 4". If setting the name throws, the catch reports
                // failure and the caller rolls back the new level.
                var newLevelNumber = existingLevels.Count + 1;
                level.Name = $"Nivel {newLevelNumber}";

                return (true, $"Nivel '{level.Name}' creado a elevacion {newElevation / 3.280839895013123:F2} metros");
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Needs the active view to be a plan with a level. The phase comes from the view's phase
        /// parameter or, if that does not resolve to a Phase, from the first phase the collector
        /// returns.
        /// </summary>
        private (bool Success, string Message) CreateRoomsInternal(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                var view = doc.ActiveView as ViewPlan;
                if (view == null)
                    return (false, "Debes estar en una vista de plano para crear habitaciones");

                var level = view.GenLevel;
                if (level == null)
                    return (false, "La vista no tiene un nivel asociado");

                int createdRooms = 0;

                // Usar la fase de la vista o, si no hay, la primera fase del proyecto
                var viewPhase = view.get_Parameter(BuiltInParameter.VIEW_PHASE)?.AsElementId();
                // A missing parameter gives InvalidElementId, which resolves to no Phase, so the
                // fallback below runs.
                var phase = doc.GetElement(viewPhase ?? ElementId.InvalidElementId) as Phase;
                if (phase == null)
                    phase = new FilteredElementCollector(doc).OfClass(typeof(Phase)).Cast<Phase>().FirstOrDefault();

                if (phase == null)
                    return (false, "No se encontro ninguna fase en el proyecto");

                // Crear habitaciones en los circuitos cerrados que aun no tienen habitacion
                var topology = doc.get_PlanTopology(level, phase);

                // The plan topology for this level and phase lists the closed circuits in the
                // plan; IsRoomLocated marks those that already hold a room.
                if (topology != null)
                {
                    foreach (PlanCircuit circuit in topology.Circuits)
                    {
                        if (!circuit.IsRoomLocated)
                        {
                            try
                            {
                                // NewRoom is called once for each circuit without a room. A
                                // failure on one circuit is logged and skipped, so createdRooms
                                // counts only the rooms returned, and names run Habitacion 1, 2
                                // and so on in circuit order.
                                var room = doc.Create.NewRoom(phase);
                                if (room != null)
                                {
                                    room.Name = $"Habitacion {createdRooms + 1}";
                                    createdRooms++;
                                }
                            }
                            catch (Exception ex)
                            {
                                Diagnostics2.ErrorLogger.LogException("Chat", "AIActionExecutor.CreateRoomsInternal", ex);
                                // Continuar con el siguiente circuito
                            }
                        }
                    }
                }

                // Zero rooms is still success, and the reply gives manual instructions instead of
                // an error.
                if (createdRooms > 0)
                    return (true, $"Creadas {createdRooms} habitaciones en nivel '{level.Name}'");
                else
                    return (true, "No se encontraron areas delimitadas sin habitaciones.\n\nPara crear habitaciones manualmente: Architecture > Room");
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Same pattern as CreateAllFloorPlansInternal, but it uses the structural plan family type
        /// and the "Estructural" name prefix. Only an existing EngineeringPlan counts as a reason
        /// to skip a level.
        /// </summary>
        private (bool Success, string Message) CreateStructuralPlansInternal(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                var viewFamilyType = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewFamilyType))
                    .Cast<ViewFamilyType>()
                    .FirstOrDefault(x => x.ViewFamily == ViewFamily.StructuralPlan);

                if (viewFamilyType == null)
                    return (false, "No se encontro el tipo de familia de vista estructural");

                var levels = new FilteredElementCollector(doc)
                    .OfClass(typeof(Level))
                    .Cast<Level>()
                    .OrderBy(l => l.Elevation)
                    .ToList();

                int created = 0;
                foreach (var level in levels)
                {
                    var existingView = new FilteredElementCollector(doc)
                        .OfClass(typeof(ViewPlan))
                        .Cast<ViewPlan>()
                        .FirstOrDefault(v => !v.IsTemplate && v.GenLevel?.Id == level.Id && v.ViewType == ViewType.EngineeringPlan);

                    if (existingView == null)
                    {
                        var viewPlan = ViewPlan.Create(doc, viewFamilyType.Id, level.Id);
                        viewPlan.Name = $"Estructural - {level.Name}";
                        created++;
                    }
                }

                return (true, $"Creadas {created} vistas estructurales");
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Reuses the first non-template 3D view the collector returns, which can be any existing
        /// 3D view, and creates an isometric one only when none exists. The success message is
        /// returned whether or not an active UI document was there to switch to the view.
        /// </summary>
        private (bool Success, string Message) Open3DViewInternal(UIApplication uiApp, Autodesk.Revit.DB.Document doc)
        {
            try
            {
                var existing3D = new FilteredElementCollector(doc)
                    .OfClass(typeof(View3D))
                    .Cast<View3D>()
                    .FirstOrDefault(v => !v.IsTemplate);

                if (existing3D == null)
                {
                    var viewFamilyType = new FilteredElementCollector(doc)
                        .OfClass(typeof(ViewFamilyType))
                        .Cast<ViewFamilyType>()
                        .FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional);

                    if (viewFamilyType != null)
                    {
                        existing3D = View3D.CreateIsometric(doc, viewFamilyType.Id);
                        existing3D.Name = $"Vista 3D - EVVILIN";
                    }
                }

                if (existing3D != null)
                {
                    if (uiApp.ActiveUIDocument != null)
                        uiApp.ActiveUIDocument.RequestViewChange(existing3D);
                    return (true, $"Vista 3D '{existing3D.Name}' activada");
                }

                // Reached only when no 3D view existed and no 3D view family type was found.
                return (false, "No se pudo abrir o crear una vista 3D");
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Routes through ExecuteTagCommand, not ExecuteCommand. The first category word found
        /// picks the tag command, with walls checked first; for example, "tag doors" gives
        /// TAG_DOORS. A tag word with no category word leaves the text unclaimed.
        /// </summary>
        private async Task<(bool IsAction, string Message)> TryTagElements(string input)
        {
            if (!ContainsAny(input, "etiquetar", "etiqueta", "tag", "taggear", "tags")) 
                return (false, string.Empty);

            // Detectar categoria
            if (ContainsAny(input, "muro", "muros", "wall", "walls"))
                return await ExecuteTagCommand("TAG_WALLS", "Etiquetando muros...");
            
            if (ContainsAny(input, "puerta", "puertas", "door", "doors"))
                return await ExecuteTagCommand("TAG_DOORS", "Etiquetando puertas...");
            
            if (ContainsAny(input, "ventana", "ventanas", "window", "windows"))
                return await ExecuteTagCommand("TAG_WINDOWS", "Etiquetando ventanas...");
            
            if (ContainsAny(input, "habitacion", "habitaciones", "room", "rooms", "cuarto", "cuartos"))
                return await ExecuteTagCommand("TAG_ROOMS", "Etiquetando habitaciones...");
            
            if (ContainsAny(input, "columna", "columnas", "column", "columns", "pilar", "pilares"))
                return await ExecuteTagCommand("TAG_COLUMNS", "Etiquetando columnas...");
            
            if (ContainsAny(input, "viga", "vigas", "beam", "beams"))
                return await ExecuteTagCommand("TAG_BEAMS", "Etiquetando vigas...");
            
            if (ContainsAny(input, "luminaria", "luminarias", "luz", "luces", "light", "lights", "fixture", "fixtures"))
                return await ExecuteTagCommand("TAG_LIGHTING_FIXTURES", "Etiquetando luminarias...");
            
            // This check runs last, so any earlier category word in the same text takes precedence
            // over "toma" or "enchufe".
            if (ContainsAny(input, "tomacorriente", "tomacorrientes", "toma", "tomas", "outlet", "outlets", "enchufe"))
                return await ExecuteTagCommand("TAG_ELECTRICAL_FIXTURES", "Etiquetando tomacorrientes...");

            return (false, string.Empty);
        }

        /// <summary>
        /// Stores its own lambda on the shared handler and waits on a local TaskCompletionSource
        /// instead of the handler's result. The await gives up after 30 seconds when the host has
        /// not run the lambda by then. The transaction is opened in ExecuteTagInternal, not
        /// here.
        /// </summary>
        private async Task<(bool IsAction, string Message)> ExecuteTagCommand(string commandType, string progressMessage)
        {
            // Without the event pair it still claims the text and returns the progress message
            // with a note, so no later matcher runs.
            if (_externalEvent == null || _externalEventHandler == null)
            {
                return (true, $"{progressMessage}\n\nNota: Ejecuta este comando desde el menu de disciplinas para una ejecucion completa.");
            }

            try
            {
                // Every path inside the lambda calls SetResult exactly once, which is what lets
                // the await below complete.
                var tcs = new TaskCompletionSource<string>();

                _externalEventHandler.RevitAction = (app) =>
                {
                    try
                    {
                        var doc = app.ActiveUIDocument?.Document;
                        // A missing document is answered with a message instead of an exception.
                        if (doc == null)
                        {
                            tcs.SetResult("No hay documento activo.");
                            return;
                        }

                        // Ejecutar comando en Revit thread
                        string result = ExecuteTagInternal(doc, commandType);
                        tcs.SetResult(result);
                    }
                    catch (Exception ex)
                    {
                        tcs.SetResult($"Error: {ex.Message}");
                    }
                };

                _externalEvent.Raise();

                // Esperar resultado
                var completed = await Task.WhenAny(tcs.Task, Task.Delay(TimeSpan.FromSeconds(30)));
                if (completed != tcs.Task)
                    return (true, "Timeout: Revit no respondio al etiquetado.");
                string message = await tcs.Task;
                return (true, message);
            }
            catch (Exception ex)
            {
                return (true, $"Error ejecutando etiquetado: {ex.Message}");
            }
        }

        /// <summary>
        /// Tags every element of one category that the active plan view shows; passing the view id
        /// to the collector limits it to that view. The run is one transaction: a tag that fails is
        /// logged and skipped while the rest still commit, and only an exception outside the
        /// per-element loop rolls everything back.
        /// </summary>
        private string ExecuteTagInternal(Autodesk.Revit.DB.Document doc, string commandType)
        {
            if (doc.ActiveView is not ViewPlan viewPlan)
            {
                return "Debes estar en una vista de plano para etiquetar elementos.";
            }

            using (var trans = new Transaction(doc, "Etiquetar elementos"))
            {
                trans.Start();

                try
                {
                    int count = 0;
                    // Unknown command types keep this walls default.
                    BuiltInCategory category = BuiltInCategory.OST_Walls;

                    switch (commandType)
                    {
                        case "TAG_WALLS": category = BuiltInCategory.OST_Walls; break;
                        case "TAG_DOORS": category = BuiltInCategory.OST_Doors; break;
                        case "TAG_WINDOWS": category = BuiltInCategory.OST_Windows; break;
                        case "TAG_ROOMS": category = BuiltInCategory.OST_Rooms; break;
                        case "TAG_COLUMNS": category = BuiltInCategory.OST_StructuralColumns; break;
                        case "TAG_BEAMS": category = BuiltInCategory.OST_StructuralFraming; break;
                        case "TAG_LIGHTING_FIXTURES": category = BuiltInCategory.OST_LightingFixtures; break;
                        case "TAG_ELECTRICAL_FIXTURES": category = BuiltInCategory.OST_ElectricalFixtures; break;
                    }

                    // Obtener elementos de la categoria en la vista actual
                    var elements = new FilteredElementCollector(doc, viewPlan.Id)
                        .OfCategory(category)
                        .WhereElementIsNotElementType()
                        .ToList();

                    // Crear tags automaticos
                    foreach (var elem in elements)
                    {
                        try
                        {
                            // Obtener punto de ubicacion del elemento
                            XYZ point = null;
                            // Point-based elements use their location point. Curve-based ones use
                            // the curve midpoint, because parameter 0.5 is normalized. Elements
                            // with neither kind of location are counted as found but get no tag.
                            if (elem.Location is LocationPoint locPoint)
                            {
                                point = locPoint.Point;
                            }
                            else if (elem.Location is LocationCurve locCurve)
                            {
                                point = locCurve.Curve.Evaluate(0.5, true);
                            }

                            if (point != null)
                            {
                                // Crear tag simple (usa el tag por defecto de la categoria)
                                var reference = new Reference(elem);
                                // Places a horizontal tag with no leader, chosen by category. Any
                                // exception from Create is logged by the catch below and the
                                // element is skipped.
                                IndependentTag.Create(doc, viewPlan.Id, reference, false, TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, point);
                                count++;
                            }
                        }
                        catch (Exception ex)
                        {
                            Diagnostics2.ErrorLogger.LogException("Chat", "AIActionExecutor.ExecuteTagInternal", ex);
                        }
                    }

                    trans.Commit();
                    // The found and created counts can differ: the gap is the elements with no
                    // point or curve location plus the tags that failed.
                    return $"Etiquetado completado\n\n- Elementos encontrados: {elements.Count}\n- Etiquetas creadas: {count}\n- Vista: {viewPlan.Name}";
                }
                catch (Exception ex)
                {
                    trans.RollBack();
                    return $"Error: {ex.Message}";
                }
            }
        }

        /// <summary>
        /// Returns instructions only and never raises the event; each reply counts as a handled
        /// action. The first category word wins, in the order walls, rooms, columns, grids, and a
        /// dimension word alone leaves the text unclaimed.
        /// </summary>
        private async Task<(bool IsAction, string Message)> TryDimensionElements(string input)
        {
            if (!ContainsAny(input, "acotar", "acota", "dimension", "dimensionar", "cota", "cotas")) 
                return (false, string.Empty);

            // Detectar categoria
            if (ContainsAny(input, "muro", "muros", "wall", "walls"))
            {
                return (true, "ACOTADO DE MUROS\n\nUsa el comando: 'acotar muros' en modo Arquitectura\n\nO manualmente:\n1. Annotate > Dimension > Aligned\n2. Selecciona las caras de los muros\n3. Click para colocar la cadena de cotas");
            }
            
            if (ContainsAny(input, "habitacion", "habitaciones", "room", "rooms"))
            {
                return (true, "ACOTADO DE HABITACIONES\n\nUsa el comando: 'acotar habitaciones' en modo Arquitectura\n\nO manualmente:\n1. Annotate > Dimension > Aligned\n2. Selecciona los límites de habitación");
            }
            
            if (ContainsAny(input, "columna", "columnas", "column", "columns"))
            {
                return (true, "ACOTADO DE COLUMNAS\n\nUsa el comando: 'acotar columnas' en modo Estructural\n\nO manualmente:\n1. Annotate > Dimension > Aligned\n2. Selecciona las caras o centros de columnas");
            }
            
            if (ContainsAny(input, "eje", "ejes", "grid", "grids", "rejilla", "rejillas"))
            {
                return (true, "ACOTADO DE EJES\n\nUsa el comando: 'acotar ejes' en modo Estructural\n\nO manualmente:\n1. Annotate > Dimension > Aligned\n2. Selecciona las líneas de eje (grids)");
            }

            return (false, string.Empty);
        }
    }
}
