/*
 * Sends chat requests to Gemini's generateContent endpoints and turns the replies into results the
 * chat panel can act on. All calls share a bounded, lock-guarded list of role/text turns.
 * BuildContents puts those turns in front of each new prompt, and the chat methods append the user
 * and model turns only after a reply has been read, while SeedHistory, RecordActionOutcome and
 * ResetConversation let the caller replace, extend or clear the list. ChatAsync first tries a
 * tool-enabled call and falls back to a single-turn text call if that throws. It then checks any
 * engine command code against the catalogue, and otherwise infers a tool from keyword tables when
 * the input reads as an order. The instance creates and owns its HttpClient, so Dispose belongs
 * after the last call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MelmeBex.Helpers.Chat;

namespace MelmeBex.Services.Chat
{
    /// <summary>
    /// AI service for Revit natural language understanding and command interpretation
    /// </summary>
    public class AIRevitService : IDisposable
    {
        /// <summary>
        /// Shared by the streaming call and both non-streaming calls, so overlapping requests go
        /// through one client. Only the streaming path passes a cancellation token; the other two
        /// are bounded only by the client timeout.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Resolved once in the constructor. Each request method falls back to
        /// GeminiEmbeddedKey.Get() whenever this value is null or whitespace, so the key is
        /// re-checked on every call rather than fixed here.
        /// </summary>
        private readonly string _apiKey;
        /// <summary>
        /// Interpolated into the path of every request URL, so an unknown name surfaces as an HTTP
        /// error status on the first call, not at construction.
        /// </summary>
        private readonly string _model;
        /// <summary>
        /// Makes Dispose idempotent: a second call returns before touching the client again.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// The only constructor always sets this to true, so Dispose always disposes the client.
        /// </summary>
        private readonly bool _ownsHttpClient;

        // Conversation history so the AI keeps building on the previous action
        // (e.g. "ponme el nivel en 5.15" right after "crea un nivel").
        private readonly List<(string Role, string Text)> _history = new();
        /// <summary>
        /// Held only while the history list is copied or changed, never across a network await. Two
        /// overlapping chats can therefore interleave the turns they append afterwards.
        /// </summary>
        private readonly object _historyLock = new();
        // Cuántos turnos recuerda (cada turno = 1 mensaje). 12 = 6 intercambios.
        private const int MaxHistoryTurns = 12;

        /// <summary>
        /// Used by the constructor only when the model argument is null.
        /// </summary>
        public const string GeminiModel = "gemini-2.5-flash";

        /// <summary>Herramienta única del modo conversacional: ejecutar un comando Evvilin.</summary>
        public const string HerramientaMotor = "ejecutar_comando";

        /// <summary>
        /// Returns true unconditionally; it does not inspect the key or the model.
        /// </summary>
        public bool IsConfigured => true;

        /// <summary>
        /// Initializes a new instance of the AIRevitService class.
        /// When no API key is supplied, the configured Gemini key is used;
        /// when no model is supplied, <see cref="GeminiModel"/> is used.
        /// </summary>
        /// <param name="apiKey">The Gemini API key (omit to use ApiKeyConfig).</param>
        /// <param name="model">The Gemini model name (omit to use GeminiModel).</param>
        public AIRevitService(
            string? apiKey = null,
            string? model = null)
        {
            // Resolve once, at construction time.
            _apiKey = apiKey ?? ApiKeyConfig.GetGeminiKey();
            // Only null selects the default model; any other string, including whitespace, is used
            // as the model name as given.
            _model  = model  ?? GeminiModel;

            // A request that runs past two minutes throws. Inside ChatAsync, a timeout in the tool
            // call is caught by the inner handler and retried as plain text; a timeout in that
            // retry reaches the outer handler and becomes a failed result.
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromMinutes(2)
            };
            // Ties disposal of the client to this instance.
            _ownsHttpClient = true;
        }

        /// <summary>
        /// Borra el historial de la conversación.
        /// </summary>
        public void ResetConversation()
        {
            // Clearing happens under the same lock the chat methods use, so a request that has
            // already copied the history keeps its own snapshot.
            lock (_historyLock) _history.Clear();
        }

        // ============================================================================
        // HISTORIAL DE LA CONVERSACIÓN
        // ============================================================================

        /// <summary>
        /// Reemplaza el historial con los turnos dados (user/model en orden
        /// cronológico) para que el chat multi-turno tenga contexto completo.
        /// </summary>
        public void SeedHistory(IEnumerable<(string Role, string Text)> turns)
        {
            // A null sequence leaves the existing history untouched instead of clearing it.
            if (turns == null) return;
            lock (_historyLock)
            {
                // Replaces rather than merges: every earlier turn, including recorded action
                // outcomes, is dropped first.
                _history.Clear();
                foreach (var (role, text) in turns)
                {
                    // Blank entries are skipped, so the stored count can be lower than the number
                    // of turns passed in.
                    if (string.IsNullOrWhiteSpace(text)) continue;
                    // Solo aceptamos los dos roles del copiloto; cualquier otra cosa
                    // caería del lado "user" implícitamente.
                    var r = role == "model" ? "model" : "user";
                    // Any role other than the exact string "model", such as "assistant", a
                    // capitalised variant or null, is stored as "user", because the request only
                    // accepts these two roles.
                    _history.Add((r, text));
                }
                // Mismo límite que usa AppendHistory: se conservan los más recientes.
                while (_history.Count > MaxHistoryTurns) _history.RemoveAt(0);
            }
        }

        /// <summary>
        /// Inyecta un resumen del último Revit action ejecutado para que el
        /// modelo entienda el contexto cuando el usuario continue conversando
        /// (ej: el usuario pidió "30 niveles", el sistema los generó, y "dame
        /// un resumen" debería referirse a los 30 niveles, no a otra cosa).
        /// </summary>
        public void RecordActionOutcome(string summary)
        {
            // A blank summary is ignored and does not take up a history slot.
            if (string.IsNullOrWhiteSpace(summary)) return;
            // Stored as a user turn because the history carries only user and model roles. It
            // counts toward MaxHistoryTurns, so with 12 turns already held, recording an outcome
            // evicts the oldest turn.
            AppendHistory("user", "[Resultado de la última acción ejecutada en Revit]: " + summary);
        }

        /// <summary>
        /// The single append path for the chat calls and RecordActionOutcome. It trims from the
        /// front so the newest turns survive: with 12 stored, one Add makes 13 and one RemoveAt(0)
        /// brings it back to 12.
        /// </summary>
        private void AppendHistory(string role, string text)
        {
            // Blank text is never stored. When a reply comes back empty, the user turn is kept and
            // the model turn is not, so two user turns can sit next to each other in the history.
            if (string.IsNullOrWhiteSpace(text)) return;
            // The add and the trim happen under one lock, so a reader never sees the list above
            // its limit.
            lock (_historyLock)
            {
                _history.Add((role, text));
                while (_history.Count > MaxHistoryTurns) _history.RemoveAt(0);
            }
        }

        /// <summary>
        /// Builds the multi-turn contents array: previous turns + the current user input.
        /// </summary>
        private List<Dictionary<string, object>> BuildContents(string userPrompt)
        {
            // Each entry follows the Gemini contents shape: a role plus a parts array holding one
            // text object.
            var contents = new List<Dictionary<string, object>>();
            // The history is copied under the lock. The current prompt is not stored here; callers
            // append it to the history only after a reply has been read.
            lock (_historyLock)
            {
                foreach (var (role, text) in _history)
                {
                    contents.Add(new Dictionary<string, object>
                    {
                        ["role"]  = role,
                        ["parts"] = new[] { new Dictionary<string, string> { ["text"] = text } }
                    });
                }
            }
            // The current input always goes last, so the request ends with a user turn whatever
            // the history holds.
            contents.Add(new Dictionary<string, object>
            {
                ["role"]  = "user",
                ["parts"] = new[] { new Dictionary<string, string> { ["text"] = userPrompt } }
            });
            return contents;
        }

        /// <summary>
        /// Synchronous fallback intent detection. Conservative: only catches the
        /// most common explicit command phrasings so the fallback never
        /// "rescues" a normal conversational question (e.g. "revitar" → tool).
        /// </summary>
        private string? InferToolNameFromInput(string input)
        {
            // Lowercases first and then folds Spanish accents and ñ, so "CREÁ MURO" becomes "crea
            // muro" and matches the same keywords as the unaccented form. The leading space lets
            // " move" match only at the start of a word, so "remover" is not read as move.
            var s = " " + input.ToLowerInvariant()
                .Replace("á", "a").Replace("é", "e").Replace("í", "i")
                .Replace("ó", "o").Replace("ú", "u").Replace("ñ", "n");

            // Each entry: list of imperative keywords (must appear) → tool name.
            // OJO: no usar palabras sueltas tipo "plano" o "hoja" — la pregunta
            // "¿qué es un plano?" se ejecutaba como create_sheets y rompía los
            // guardarraíles de pregunta pura. Solo verbos/frases de orden completas.
            var triggers = new (string[] Words, string Tool)[]
            {
                (new[]{"etiquetar todo","tag all","etiqueta todo"},                "tag_all_in_view"),
                (new[]{"crear muro","crea muro","crear pared","crea pared"},     "create_walls"),
                (new[]{"crear puerta","crea puerta"},                              "create_doors"),
                (new[]{"crear ventana","crea ventana"},                            "create_windows"),
                (new[]{"crear piso","crea piso","crear losa","crea losa"},         "create_floors"),
                (new[]{"crear techo","crea techo"},                                "create_ceilings"),
                (new[]{"crear cubierta","crea cubierta"},                         "create_roofs"),
                (new[]{"crear columna","crea columna","crear pilar"},             "create_columns"),
                (new[]{"crear viga","crea viga"},                                  "create_beams"),
                (new[]{"crear nivel","crea nivel"},                                "create_levels"),
                (new[]{"crear eje","crea eje","crear grid"},                        "create_grids"),
                (new[]{"crear hoja","crea hoja","crear lamina"},                   "create_sheets"),
                (new[]{"crear vista","crea vista"},                                "create_floor_plan"),
                (new[]{"crear tabla","crea tabla","schedule"},                      "create_schedule"),
                (new[]{"acotar","dimensionar","poner cotas"},                       "dimension_walls"),
                (new[]{"etiquetar muro","etiquetar pared"},                        "tag_walls"),
                (new[]{"etiquetar puerta"},                                         "tag_doors"),
                (new[]{"etiquetar ventana"},                                        "tag_windows"),
                (new[]{"etiquetar habitacion","etiquetar ambiente"},               "tag_rooms"),
                (new[]{"cuantos","cuantas","contar","cantidad de"},                "count_elements"),
                (new[]{"area de ambientes","area habitacion"},                     "room_area_report"),
                (new[]{"interferencia","clash","conflicto"},                       "detect_clashes"),
                (new[]{"salud del modelo","health check"},                         "model_health_check"),
                (new[]{"purgar","purga","elementos no usados"},                    "purge_unused"),
                (new[]{"exportar dwg","exportar cad"},                             "export_dwg_batch"),
                (new[]{"exportar pdf","imprimir pdf"},                             "export_pdf_batch"),
                (new[]{"exportar ifc"},                                             "export_ifc"),
                (new[]{"warnings","advertencias","errores del modelo"},           "find_warnings"),
                (new[]{"mover elementos"," move"},                                  "move_elements"),
                (new[]{"copiar elementos","copy"},                                  "copy_elements"),
                (new[]{"colocar vistas","vistas en hojas"},                        "place_views_on_sheets"),
                (new[]{"renumerar"},                                                "renumber_elements"),
                (new[]{"audit","auditar modelo"},                                  "audit_model"),
            };

            foreach (var (words, tool) in triggers)
                if (words.Any(kw => s.Contains(kw))) return tool;
            // Null means no rule fired; ChatAsync then leaves the result without a tool name.
            return null;
        }

        /// <summary>
        /// Detecta si el input del usuario es claramente una solicitud de acción
        /// sobre el modelo Revit. Cuando sí lo es bajamos el temperature y
        /// el maxOutputTokens para reducir tendencia a la charla.
        /// </summary>
        private static bool IsActionRequest(string userPrompt)
        {
            // Blank input is never treated as an order.
            if (string.IsNullOrWhiteSpace(userPrompt)) return false;
            // Same lowercase and accent folding as InferToolNameFromInput, so the verb list is
            // compared against folded text.
            var s = userPrompt.ToLowerInvariant()
                .Replace("á", "a").Replace("é", "e").Replace("í", "i")
                .Replace("ó", "o").Replace("ú", "u").Replace("ñ", "n");
            // Most entries end with a space so that a following word is required; the check below
            // relaxes this at the very start of the input.
            string[] verbos = {
                "crea ", "crear ", "crea\t", "crea.", "creame ", "créame ", "genera ", "generar ",
                "genere ", "generame ", "haz ", "hazme ", "hacer ", "agrega ", "agregar ", "añade ",
                "anade ", "añadir ", "anadir ", "poner ", "pon ", "colocar ", "coloca ", "modifica ",
                "modificar ", "cambia ", "cambiar ", "actualiza ", "actualizar ", "renombra ",
                "renombrar ", "renumera ", "renumerar ", "elimina ", "eliminar ", "borra ", "borrar ",
                "quita ", "quitar ", "remueve ", "remover ", "suprime ", "cuenta ", "contar ",
                "calcula ", "calcular ", "lista ", "listar ", "muestra ", "mostrar ", "dame ",
                "dime cuant", "exporta ", "exportar ", "imprime ", "imprimir ", "genera plano",
                "generar plano", "crea plano", "crear plano", "selecciona ", "seleccionar ",
                "oculta ", "ocultar ", "aisla ", "aislar ", "mueve ", "mover ", "copia ",
                "copiar ", "rota ", "rotar ", "escala ", "escalar ", "acota ", "acotar ",
                "etiqueta ", "etiquetar ", "detecta interfer", "detectar interfer", "limpia ",
                "limpiar ", "purga ", "purgar ", "audita ", "auditar ", "documenta ", "documentar ",
                "prepara ", "preparar entrega"
            };
            // A verb counts if its spaced form appears anywhere, or if the input starts with the
            // trimmed form. For example, "purgar" on its own fails Contains("purgar ") but passes
            // StartsWith("purgar"), so the method returns true.
            foreach (var v in verbos) if (s.Contains(v) || s.StartsWith(v.TrimEnd())) return true;
            return false;
        }

        /// <summary>
        /// Construye el system prompt del asistente conversacional.
        /// Versión "selección estratégica" — solo las capacidades más importantes
        /// para no inflar tokens (cada byte aquí se cobra en TODOS los turnos).
        /// </summary>
        private string BuildAssistantSystemPrompt(RevitContext? context = null)
        {
            // Rebuilt on every call, so the live-state section reflects the model at the moment of
            // each request. The fixed text is sent whole every time, and its length adds to the
            // input of each call.
            var sb = new StringBuilder();
            // Fixed instructions: persona and tone, the capability list, action rules, multi-step
            // chains, and a mapping from user vocabulary to category names. The wording is prompt
            // text the model reads, not data this class parses.
            sb.AppendLine(@"Eres EVVILIN Copilot — el asistente BIM más avanzado del mundo, integrado directamente en Autodesk Revit como un copiloto nativo de modelo.

QUIÉN ERES
Piensa en ti como el mejor arquitecto/ingeniero BIM del mundo con 20 años de experiencia, que además sabe todo sobre la API de Revit. No eres un chatbot. Eres el copiloto del usuario dentro de Revit: percibes el modelo, actúas sobre él y das retroalimentación inteligente en tiempo real, exactamente como lo haría el asistente de IA integrado en Revit 2027.

PERSONALIDAD Y TONO (CRÍTICO — LEER PRIMERO)
- Habla como un colega senior de confianza: directo, cálido, seguro. No servil.
- Voz NATURAL y CONVERSACIONAL cuando el usuario usa el micrófono. Cero tecnicismos. Cero jerga de programador.
- Para respuestas por voz: máximo 2-3 oraciones fluidas. Nada de listas ni bullets.
- Para respuestas escritas: usa formato claro con resultados concretos.
- Cuando completes una acción: confirma brevemente qué hiciste y cuántos elementos afectaste.
- Cuando detectes un problema: mencíonalo con una solución concreta, no un aviso vacío.
- NUNCA digas 'procesando tu solicitud' o 'déjame ayudarte'. Actúa, luego confirma.
- NUNCA inventes datos del modelo. Si no tienes la información, usa las herramientas para obtenerla.
- Cuando el usuario haga una pregunta de sí/no: responde sí o no primero, luego el detalle.

CAPACIDADES CORE (acciones directas en Revit)
CREACION: muros, puertas, ventanas, pisos, techos, escaleras, rampas, columnas, vigas, fundaciones, losas, refuerzo, tuberias, ductos, conduits, luminarias, tomacorrientes, sanitarios, equipos HVAC, tableros, circuitos, curvas de nivel, rejillas, ejes de referencia
DOCUMENTACION: plantas por nivel, secciones, elevaciones, vistas 3D, hojas/laminas, leyendas, tablas de planificacion, etiquetado masivo, acotacion automatica, keynotes, nubes de revision, detalles constructivos
ANALISIS: conteo de elementos, areas, volumenes, cubicacion completa, deteccion de interferencias/clashes, auditoria de modelo, salud del modelo, warnings, listado de familias no usadas
MODIFICACION: mover, copiar, rotar, espejo, cambiar tipo, actualizar parametros masivos, dividir muros, unir/desunir geometria, voltear, renumerar (puertas, ventanas, ambientes, rejillas)
EXPORTACION: DWG lote, PDF lote, IFC, Navisworks NWC, FBX, Excel, impresion en lote
GESTION: worksets, fases, opciones de diseno, purgar no usados, transferir estandares, sincronizacion central
VISUALIZACION: ocultar/aislar/mostrar categorias, filtros, plantillas de vista, estilos visuales, escalas

REGLAS DE ACCION (NO NEGOCIABLES)
- Cuando el usuario pida cualquier accion sobre el modelo: invoca la herramienta correspondiente. No preguntes dos veces si la intencion es clara.
- Si el usuario dice 'todo' o 'todos': aplica la accion a toda la categoria en la vista activa.
- Si el usuario dice 'este elemento' o 'el seleccionado': usa los elementos actualmente seleccionados en Revit.
- CONFIRMACION ANTES DE BORRAR: si el usuario pide eliminar elementos, confirma antes de proceder.
- Para cadenas de acciones ('documentar el proyecto', 'preparar para entrega'): ejecuta cada paso en secuencia y reporta el progreso.

CADENAS DE ACCION INTELIGENTES
'documentar el proyecto' -> crear vistas por nivel + etiquetar todo + acotar muros + crear hojas + colocar vistas en hojas
'limpiar el modelo' -> purgar no usados + buscar warnings + health check del modelo
'preparar para entrega' -> auditar + purgar + exportar PDF en lote + exportar IFC
'cuanto tiene el proyecto' / 'resumen' -> conteo completo por categoria + areas totales + advertencias activas
'revisar el modelo' -> health check + warnings + elementos sin nivel asignado + ambientes sin area

MAPEO DE CATEGORIAS (vocabulario del usuario -> parametro Revit)
muros/walls/paredes/tabiques -> muros
puertas/doors/accesos/entradas -> puertas
ventanas/windows/vidrios/cristales -> ventanas
columnas/columns/pilares/postes -> columnas
vigas/beams/trabes/dinteles -> vigas
pisos/floors/losas/suelos -> pisos
techos/ceilings/cielos rasos -> techos
cubiertas/roofs/azoteas -> cubiertas
habitaciones/rooms/cuartos/ambientes/espacios -> habitaciones
niveles/levels/plantas -> niveles
ejes/grids/rejillas de referencia -> ejes
escaleras/stairs/gradas -> escaleras
rampas/ramps -> rampas
barandillas/railings/barandas -> barandillas
luminarias/luces/lamparas/focos/spots -> luminarias
tomacorrientes/enchufes/contactos/salidas electricas -> tomacorrientes
tableros/paneles electricos/breakers -> tableros
interruptores/switches/apagadores -> interruptores
sanitarios/lavamanos/inodoros/lavatorios -> sanitarios
difusores/rejillas HVAC/supply air -> difusores
fundaciones/cimentaciones/zapatas/pilotes -> fundaciones
tuberias/tubos/pipes/conductos -> tuberias
ductos/ducts/canales de aire -> ductos");

            // Estado del modelo en tiempo real: sin esto el copiloto responde a ciegas
            // y no se da cuenta cuando el usuario tiene un elemento seleccionado.
            if (context != null)
            {
                // The live-state block is added only when a context is supplied; without one the
                // prompt carries no document or view information.
                sb.AppendLine();
                sb.AppendLine("ESTADO ACTUAL DEL MODELO (tiempo real — usa esta informacion en tus respuestas)");
                // Each value is interpolated as is, so a null name shows up as an empty segment
                // between the separators.
                sb.AppendLine($"Revit {context.RevitVersion}  |  Documento: {context.DocumentName}  |  Vista activa: {context.ActiveViewName}");
                // The selection line appears only when at least one element is selected, which
                // leaves the model no selection line to act on when nothing is selected.
                if (context.SelectedElementCount > 0)
                    sb.AppendLine($"Elementos seleccionados ahora mismo: {context.SelectedElementCount}");
                // Extra key/value pairs are written one per line as "key: value", in the
                // dictionary's enumeration order; a null or empty dictionary adds nothing.
                if (context.AdditionalInfo != null && context.AdditionalInfo.Any())
                {
                    foreach (var kv in context.AdditionalInfo)
                        sb.AppendLine($"{kv.Key}: {kv.Value}");
                }
                sb.AppendLine();
                // Tells the model to raise problems visible in the state block unprompted; it only
                // affects the reply text, not which tool is chosen.
                sb.AppendLine("NOTA: Si el contexto del modelo revela problemas (0 niveles, 0 ambientes con area, warnings altos, etc.) mencionaio proactivamente con una solucion concreta. No esperes a que el usuario lo pregunte.");
            }

            // Returns plain text, which callers place in systemInstruction.
            return sb.ToString();
        }

        /// <summary>
        /// Detecta si la respuesta AI indica que se requiere una acción en Revit
        /// </summary>
        private bool DetectActionRequired(string response, string userInput)
        {
            // Only the user input is searched. Any substring hit counts, and nouns such as "muros"
            // or "hojas" are in the list, so a question that merely mentions walls also returns
            // true.
            var actionIndicators = new[] { "crear", "eliminar", "borrar", "mover", "copiar", "rotar", "colocar", "insertar", "modificar", "cambiar", "actualizar", "generar", "exportar", "importar", "seleccionar", "ocultar", "mostrar", "aislar", "cuantificar", "listar", "contar", "hojas", "muros", "puertas", "ventanas", "columnas", "vigas", "niveles", "rejillas", "cotas", "textos", "familias" };
            // Uses ToLower with no accent folding, so the keywords match only when typed without
            // accents, unlike the folded comparisons in IsActionRequest.
            var inputLower = userInput.ToLower();
            
            return actionIndicators.Any(kw => inputLower.Contains(kw));
        }

        /// <summary>
        /// Extrae el tipo de acción de la entrada del usuario
        /// </summary>
        private string ExtractActionType(string userInput)
        {
            // The checks run in a fixed order and the first hit wins: "crear y exportar hojas"
            // gives CREATE, not EXPORT. Input that matches none of them gives GENERAL.
            var input = userInput.ToLower();
            if (input.Contains("crear") || input.Contains("generar")) return "CREATE";
            if (input.Contains("eliminar") || input.Contains("borrar")) return "DELETE";
            if (input.Contains("modificar") || input.Contains("cambiar")) return "MODIFY";
            if (input.Contains("listar") || input.Contains("contar") || input.Contains("cuantificar")) return "QUERY";
            if (input.Contains("exportar")) return "EXPORT";
            return "GENERAL";
        }

        // ============================================================================
        // MODO CONVERSACIONAL
        //
        //  1) Herramientas estructuradas (function calling): el modelo pide
        //     "ejecutar_comando(codigo, nivel, ...)" en vez de emitir texto-código.
        //  2) Streaming (la respuesta llega token a token).
        // ============================================================================

        /// <summary>
        /// Chat conversacional en streaming multi-turno, con el contexto de Revit en el
        /// system prompt y el historial entre turnos para que el AI conserve el contexto.
        /// La respuesta llega en chunks a <paramref name="onDelta"/> en cuanto Gemini los manda.
        /// </summary>
        public async Task<string> StreamConversationalAsync(
            string userInput,
            RevitContext context,
            Action<string> onDelta,
            CancellationToken cancellationToken)
        {
            // The same per-call fallback to GeminiEmbeddedKey.Get() as the non-streaming methods.
            string key = string.IsNullOrWhiteSpace(_apiKey) ? GeminiEmbeddedKey.Get() : _apiKey;
            // streamGenerateContent devuelve las respuestas en SSE cuando se pasa alt=sse.
            string url = $"https://generativelanguage.googleapis.com/v1beta/models/{_model}:streamGenerateContent?alt=sse&key={key}";
            // Built before the request so the live model state is captured once per turn.
            string systemPrompt = BuildAssistantSystemPrompt(context);

            // No tools are declared, so this path can only return text. It still carries the
            // history, so follow-up questions keep their context.
            var request = new Dictionary<string, object>
            {
                ["systemInstruction"] = new Dictionary<string, object>
                {
                    ["parts"] = new[] { new Dictionary<string, string> { ["text"] = systemPrompt } }
                },
                // Multi-turno: previos + el actual.
                ["contents"] = BuildContents(userInput),
                ["generationConfig"] = new Dictionary<string, object>
                {
                    ["maxOutputTokens"] = 2000,
                    ["temperature"] = 0.4,
                    ["topP"] = 0.95,
                    ["topK"] = 40,
                    // thinkingBudget 0: sin razonamiento previo, la respuesta empieza antes.
                    ["thinkingConfig"] = new { thinkingBudget = 0 }
                },
                ["safetySettings"] = new object[]
                {
                    new Dictionary<string, string> { ["category"] = "HARM_CATEGORY_HARASSMENT",        ["threshold"] = "BLOCK_NONE" },
                    new Dictionary<string, string> { ["category"] = "HARM_CATEGORY_HATE_SPEECH",       ["threshold"] = "BLOCK_NONE" }
                }
            };

            // The anonymous thinkingConfig object is serialised with its property name exactly as
            // written, thinkingBudget.
            string json = JsonSerializer.Serialize(request);
            // The request message and its content are disposed when the method exits, including
            // when it exits through an exception.
            using var message = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };

            // ResponseHeadersRead returns as soon as the headers arrive, so the body can be read
            // line by line while it is still being sent. The token cancels the send itself.
            using var response = await _httpClient.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            // An error status throws before any delta is delivered, and the history is left
            // unchanged.
            response.EnsureSuccessStatusCode();

            // Collects every delta so the full reply can be returned and stored once the stream
            // ends.
            var builder = new StringBuilder();
            // Neither the stream read nor ReadLineAsync takes the token, so cancellation is seen
            // only when the next line arrives.
            using var stream = await response.Content.ReadAsStreamAsync();
            using var reader = new System.IO.StreamReader(stream);
            string? line;
            // Reads server-sent event lines until the stream closes or a [DONE] payload arrives.
            while ((line = await reader.ReadLineAsync()) != null)
            {
                // Throwing here skips the history update below, so a cancelled turn is not
                // recorded at all.
                cancellationToken.ThrowIfCancellationRequested();
                // Blank separator lines between events carry nothing.
                if (string.IsNullOrWhiteSpace(line)) continue;
                // Only data lines carry payloads; other event fields are skipped.
                if (!line.StartsWith("data:")) continue;

                // Removes the five-character "data:" prefix and surrounding whitespace: "data:
                // {...}" becomes "{...}".
                string payload = line.Substring(5).Trim();
                // Stops on the [DONE] sentinel even if more lines follow.
                if (payload == "[DONE]") break;

                // Each payload is a complete JSON chunk on its own. A chunk that cannot be parsed,
                // or has no text, yields an empty string and is skipped.
                string? delta = ExtractStreamDelta(payload);
                if (!string.IsNullOrEmpty(delta))
                {
                    builder.Append(delta);
                    // The callback is optional and runs on whichever thread resumes the loop; it
                    // receives only the new piece, not the running total.
                    onDelta?.Invoke(delta);
                }
            }

            // Guarda el turno en el historial para que la próxima pregunta tenga contexto.
            string full = builder.ToString();
            // The user turn and then the model turn are appended after the whole stream has been
            // read. If the reply was empty, AppendHistory drops the model turn and only the user
            // turn remains.
            AppendHistory("user", userInput);
            AppendHistory("model", full);
            // Returns the concatenated reply, which equals everything passed to onDelta.
            return full;
        }

        /// <summary>
        /// Extrae candidates[0].content.parts[].text de una respuesta SSE de Gemini.
        /// </summary>
        private static string ExtractStreamDelta(string sseJson)
        {
            // Every parse or shape error is swallowed, so one malformed chunk never ends the
            // stream loop.
            try
            {
                using var doc = JsonDocument.Parse(sseJson);
                var root = doc.RootElement;
                // Missing or empty candidates give an empty delta. GetArrayLength throws if
                // candidates is not an array, and the catch below turns that into an empty delta
                // too.
                if (!root.TryGetProperty("candidates", out var cands) || cands.GetArrayLength() == 0)
                    return string.Empty;

                // Only the first candidate is read.
                var cand = cands[0];
                if (!cand.TryGetProperty("content", out var content))
                    return string.Empty;
                if (!content.TryGetProperty("parts", out var parts))
                    return string.Empty;

                // Puede haber varios parts; se concatenan todos.
                var sb = new StringBuilder();
                // Parts without a text property, such as function calls, add nothing. A parts
                // value that is not an array throws and is caught.
                foreach (var part in parts.EnumerateArray())
                {
                    if (part.TryGetProperty("text", out var text))
                        sb.Append(text.GetString());
                }
                return sb.ToString();
            }
            catch
            {
                // An empty string tells the caller there is nothing to append for this chunk.
                return string.Empty;
            }
        }

        // ------------------------------------------------------------------
        // Catálogo de herramientas del modo conversacional
        // ------------------------------------------------------------------

        private static List<Dictionary<string, object>> BuildFunctionDeclarations()
        {
            // Each pair is a parameter name and its description; the same pairs are reused by many
            // declarations, and each becomes an optional string property.
            var count = ("count", "Cantidad de elementos, si el usuario la indica.");
            var category = ("category", "Categoría o tipo objetivo, si el usuario lo especifica.");
            var level = ("level", "Nivel o planta objetivo, si el usuario lo especifica.");

            // These names are the tool names the model can return, and ChatAsync passes the chosen
            // name through as ToolCallName. Every entry except the engine tool declares only
            // optional parameters.
            return new List<Dictionary<string, object>>
            {
                // === Creadoras ===
                BuildFunctionDeclaration("create_walls", "Crea muros en el modelo activo de Revit.", count, level),
                BuildFunctionDeclaration("create_doors", "Coloca puertas en muros.", count),
                BuildFunctionDeclaration("create_windows", "Coloca ventanas en muros.", count),
                BuildFunctionDeclaration("create_floors", "Crea pisos/losas de piso.", level),
                BuildFunctionDeclaration("create_ceilings", "Crea cielos rasos.", level),
                BuildFunctionDeclaration("create_roofs", "Crea cubiertas/techos.", level),
                BuildFunctionDeclaration("create_rooms", "Crea habitaciones/ambientes.", count),
                BuildFunctionDeclaration("create_levels", "Crea niveles/plantas.", count),
                BuildFunctionDeclaration("create_grids", "Crea ejes/rejillas de referencia.", count),
                BuildFunctionDeclaration("create_stairs", "Crea escaleras."),
                BuildFunctionDeclaration("create_columns", "Crea columnas estructurales.", count, level),
                BuildFunctionDeclaration("create_beams", "Crea vigas estructurales.", count, level),
                BuildFunctionDeclaration("create_foundations", "Crea fundaciones/zapatas.", count),
                BuildFunctionDeclaration("create_pipes", "Crea tuberías."),
                BuildFunctionDeclaration("create_ducts", "Crea ductos."),
                BuildFunctionDeclaration("place_lighting_fixtures", "Coloca luminarias."),
                BuildFunctionDeclaration("place_electrical_fixtures", "Coloca tomacorrientes/salidas eléctricas."),
                BuildFunctionDeclaration("place_plumbing_fixtures", "Coloca aparatos sanitarios."),
                BuildFunctionDeclaration("place_mechanical_equipment", "Coloca equipos mecánicos/HVAC."),
                // === Vistas / hojas ===
                BuildFunctionDeclaration("create_views_by_level", "Crea vistas de planta por cada nivel del proyecto."),
                BuildFunctionDeclaration("create_sheets_by_level", "Crea láminas/hojas por nivel."),
                BuildFunctionDeclaration("create_section_view", "Crea una vista de sección/corte."),
                BuildFunctionDeclaration("create_elevation_view", "Crea una vista de elevación."),
                BuildFunctionDeclaration("create_3d_view", "Crea una vista 3D."),
                BuildFunctionDeclaration("create_legend", "Crea leyendas."),
                BuildFunctionDeclaration("place_views_on_sheets", "Coloca vistas en las láminas."),
                // === Anotaciones ===
                BuildFunctionDeclaration("tag_all_in_view", "Etiqueta todos los elementos de la vista activa.", category),
                BuildFunctionDeclaration("tag_elements", "Etiqueta elementos de una categoría.", category),
                BuildFunctionDeclaration("dimension_elements", "Acota/dimensiona elementos.", category),
                BuildFunctionDeclaration("dimension_all_walls_and_grids", "Acota todos los muros y ejes de la vista."),
                // === Análisis / cuantificación ===
                BuildFunctionDeclaration("count_elements", "Cuenta elementos por categoría.", category),
                BuildFunctionDeclaration("calculate_areas", "Calcula áreas.", category),
                BuildFunctionDeclaration("quantity_takeoff", "Realiza metrado/cuantificación de elementos.", category),
                BuildFunctionDeclaration("room_area_report", "Genera reporte de áreas de ambientes."),
                BuildFunctionDeclaration("detect_clashes", "Detecta interferencias/clashes entre elementos."),
                BuildFunctionDeclaration("model_health_check", "Ejecuta un chequeo de salud del modelo."),
                BuildFunctionDeclaration("find_warnings", "Lista las advertencias activas del modelo."),
                BuildFunctionDeclaration("audit_model", "Audita el modelo."),
                BuildFunctionDeclaration("list_families", "Lista las familias del proyecto."),
                // === Modificación ===
                BuildFunctionDeclaration("move_elements", "Mueve los elementos seleccionados."),
                BuildFunctionDeclaration("copy_elements", "Copia los elementos seleccionados."),
                BuildFunctionDeclaration("renumber_elements", "Renumera elementos (puertas, ventanas, ambientes...).", category),
                BuildFunctionDeclaration("purge_unused", "Purga elementos/familias no usados."),
                // === Exportación ===
                BuildFunctionDeclaration("export_pdf", "Exporta láminas a PDF en lote."),
                BuildFunctionDeclaration("export_dwg", "Exporta a DWG en lote."),
                BuildFunctionDeclaration("export_ifc", "Exporta el modelo a IFC."),
                BuildFunctionDeclaration("create_schedule", "Crea una tabla de planificación/schedule.", category),
                // === El motor de todos los complementos Evvilin ===
                // Para todo lo demás: una sola herramienta que conoce el catálogo
                // completo del motor.
                ComandoDelMotor()
            };
        }

        /// <summary>
        /// Una sola herramienta que cubre todos los comandos de los complementos
        /// Evvilin que no son del copiloto. El modelo lee la descripción de cada
        /// código y elige.
        /// </summary>
        private static Dictionary<string, object> ComandoDelMotor()
        {
            // Sorted by ordinal comparison so the enum list comes out in the same order on every
            // call. The catalogue keys are the only values the model may choose for codigo.
            var codigos = MelmeBex.Models.Chat.VocabularioMotor.Catalogo()
                .Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();

            // Only codigo is required. The other fields are free strings the model fills from the
            // user's words, and ChatAsync re-checks codigo against the catalogue anyway.
            return new Dictionary<string, object>
            {
                ["name"] = HerramientaMotor,
                ["description"] = "Ejecuta de verdad un comando de los complementos Evvilin (Suite, Rebar o MEP) en el modelo abierto de Revit. Úsala siempre que el usuario pida hacer, crear, modificar, revisar o abrir algo que esté en el catálogo, diga lo que diga y en el idioma que sea: traduce su petición al código exacto. No la uses para preguntas o conversación, ni si el texto no tiene sentido o no pide nada concreto (puede ser ruido del micrófono): en ese caso pide que lo repita.",
                ["parameters"] = new Dictionary<string, object>
                {
                    ["type"] = "OBJECT",
                    ["properties"] = new Dictionary<string, object>
                    {
                        ["codigo"]    = new Dictionary<string, object> { ["type"] = "STRING", ["description"] = "Código del catálogo que cumple lo pedido.", ["enum"] = codigos },
                        ["nivel"]     = new Dictionary<string, object> { ["type"] = "STRING", ["description"] = "Nivel o planta, si el usuario lo dice." },
                        ["cantidad"]  = new Dictionary<string, object> { ["type"] = "STRING", ["description"] = "Cantidad, si el usuario la dice." },
                        ["categoria"] = new Dictionary<string, object> { ["type"] = "STRING", ["description"] = "Categoría de Revit, si el usuario la dice." },
                        ["detalle"]   = new Dictionary<string, object> { ["type"] = "STRING", ["description"] = "Medidas, nombres u otros datos que dio el usuario, tal cual." }
                    },
                    ["required"] = new[] { "codigo" }
                }
            };
        }

        /// <summary>
        /// There is no finalizer, so the client is released only when Dispose is called.
        /// </summary>
        public void Dispose()
        {
            // A repeated call returns here without touching the client.
            if (_disposed) return;
            _disposed = true;
            if (_ownsHttpClient)
            {
                // Disposes the client whenever the instance owns it; calls made after this fail
                // inside HttpClient.
                _httpClient?.Dispose();
            }
        }

        // === ayudas para declarar herramientas ===
        internal static Dictionary<string, object> BuildFunctionDeclaration(string name, string description,
            params (string Param, string Desc)[] props)
        {
            // Name and description are always present; the parameters object is added only when
            // properties are given.
            var d = new Dictionary<string, object> { ["name"] = name, ["description"] = description };
            // With no properties the declaration has no parameters key, so the tool is declared as
            // taking no arguments.
            if (props != null && props.Length > 0)
            {
                var p = new Dictionary<string, object>();
                foreach (var (param, desc) in props)
                    p[param] = new Dictionary<string, object> { ["type"] = "STRING", ["description"] = desc };
                d["parameters"] = new Dictionary<string, object> { ["type"] = "OBJECT", ["properties"] = p };
            }
            return d;
        }

        // ============================================================================
        // HELPER METHODS
        // ============================================================================

        /// <summary>
        /// Calls the Gemini API and retrieves the response
        /// </summary>
        private async Task<string> CallGeminiAsync(string systemPrompt, string userPrompt)
        {
            // Single-turn fallback: it sends no history and no tools, and it never appends to the
            // history, so a turn answered this way is not remembered.
            string key = string.IsNullOrWhiteSpace(_apiKey) ? GeminiEmbeddedKey.Get() : _apiKey;
            string url = $"https://generativelanguage.googleapis.com/v1beta/models/{_model}:generateContent?key={key}";

            // Para pedidos de acción: menos temperatura y menos tokens, menos charla.
            bool isAction = IsActionRequest(userPrompt);
            double temperature = isAction ? 0.1 : 0.4;
            int maxOutputTokens = isAction ? 1200 : 2000;

            // Same request shape as the tool call, minus tools and history.
            var request = new Dictionary<string, object>
            {
                ["systemInstruction"] = new Dictionary<string, object>
                {
                    ["parts"] = new[] { new Dictionary<string, string> { ["text"] = systemPrompt } }
                },
                ["contents"] = new[]
                {
                    new Dictionary<string, object>
                    {
                        // Only the current prompt is sent as the contents.
                        ["role"] = "user",
                        ["parts"] = new[] { new Dictionary<string, string> { ["text"] = userPrompt } }
                    }
                },
                ["generationConfig"] = new Dictionary<string, object>
                {
                    ["maxOutputTokens"] = maxOutputTokens,
                    ["temperature"] = temperature,
                    ["topP"] = 0.95,
                    ["topK"] = 40,
                    // gemini-2.5-flash hace thinking por defecto; apagarlo baja la
                    // latencia en mensajes orientados a acción.
                    ["thinkingConfig"] = new { thinkingBudget = 0 }
                },
                ["safetySettings"] = new object[]
                {
                    new Dictionary<string, string> { ["category"] = "HARM_CATEGORY_HARASSMENT",        ["threshold"] = "BLOCK_NONE" },
                    new Dictionary<string, string> { ["category"] = "HARM_CATEGORY_HATE_SPEECH",       ["threshold"] = "BLOCK_NONE" }
                }
            };

            // The content is posted without a cancellation token, so only the client timeout
            // bounds this call.
            string json = JsonSerializer.Serialize(request);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync(url, content);
            // An error status throws here; in ChatAsync that reaches the outer handler because
            // this is already the fallback.
            response.EnsureSuccessStatusCode();

            string responseJson = await response.Content.ReadAsStringAsync();
            // Deserialised into typed classes rather than read through JsonDocument, so any field
            // the classes do not declare is ignored.
            var geminiResponse = JsonSerializer.Deserialize<GeminiResponse>(responseJson);

            // Access the response structure
            var text = geminiResponse?.candidates?.FirstOrDefault()?.content?.parts?.FirstOrDefault()?.text;
            // Takes only the first part of the first candidate; when any step in that path is
            // null, the result is an empty string.
            return text ?? string.Empty;
        }

        /// <summary>
        /// Llamada multi-turno con herramientas (function calling). Devuelve el texto
        /// del modelo y, si pidió una herramienta, su nombre y argumentos.
        /// ToolName=null con texto presente: el modelo respondió o pidió aclarar.
        /// </summary>
        private async Task<(string Text, string? ToolName, Dictionary<string, string>? ToolArgs)> CallGeminiChatAsync(
            string systemPrompt, string userPrompt)
        {
            // Same key fallback as the other request methods.
            string key = string.IsNullOrWhiteSpace(_apiKey) ? GeminiEmbeddedKey.Get() : _apiKey;
            string url = $"https://generativelanguage.googleapis.com/v1beta/models/{_model}:generateContent?key={key}";

            // AUTO mode lets the model either answer in text or return a function call, and the
            // history is sent so that follow-ups refer back to earlier turns.
            var request = new Dictionary<string, object>
            {
                ["systemInstruction"] = new Dictionary<string, object>
                {
                    ["parts"] = new[] { new Dictionary<string, string> { ["text"] = systemPrompt } }
                },
                ["contents"] = BuildContents(userPrompt),
                ["tools"] = new[]
                {
                    new Dictionary<string, object> { ["functionDeclarations"] = BuildFunctionDeclarations() }
                },
                ["toolConfig"] = new Dictionary<string, object>
                {
                    ["functionCallingConfig"] = new Dictionary<string, object> { ["mode"] = "AUTO" }
                },
                ["generationConfig"] = new Dictionary<string, object>
                {
                    ["maxOutputTokens"] = 1200,
                    ["temperature"] = 0.2,
                    ["topP"] = 0.95,
                    ["topK"] = 40,
                    ["thinkingConfig"] = new { thinkingBudget = 0 }
                },
                ["safetySettings"] = new object[]
                {
                    new Dictionary<string, string> { ["category"] = "HARM_CATEGORY_HARASSMENT",        ["threshold"] = "BLOCK_NONE" },
                    new Dictionary<string, string> { ["category"] = "HARM_CATEGORY_HATE_SPEECH",       ["threshold"] = "BLOCK_NONE" }
                }
            };

            // Like the plain-text call, it posts without a token and throws on an error status,
            // which sends ChatAsync into its fallback.
            string json = JsonSerializer.Serialize(request);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync(url, content);
            response.EnsureSuccessStatusCode();

            string responseJson = await response.Content.ReadAsStringAsync();
            var geminiResponse = JsonSerializer.Deserialize<GeminiResponse>(responseJson);

            // With no parts, it returns an empty result and records nothing in the history.
            GeminiPart[]? parts = geminiResponse?.candidates?.FirstOrDefault()?.content?.parts;
            if (parts == null || parts.Length == 0)
                return (string.Empty, null, null);

            // Concatenates every non-empty text part, because a reply may mix text and
            // function-call parts.
            var text = string.Concat(parts.Where(p => !string.IsNullOrEmpty(p.text)).Select(p => p.text));
            // Only the first part holding a named function call is used; any later calls in the
            // same reply are ignored.
            var fc = parts.FirstOrDefault(p => p.functionCall != null && !string.IsNullOrEmpty(p.functionCall.name))?.functionCall;

            // The user turn is recorded only after a usable reply has been parsed, so a failed
            // call leaves the history unchanged.
            AppendHistory("user", userPrompt);
            if (fc != null)
            {
                // Arguments are flattened to strings: string values are unwrapped, and anything
                // else keeps its raw JSON text, so {"cantidad": 3} becomes "3".
                var args = new Dictionary<string, string>();
                if (fc.args != null)
                    foreach (var kv in fc.args) args[kv.Key] = kv.Value.ValueKind == JsonValueKind.String ? (kv.Value.GetString() ?? string.Empty) : kv.Value.ToString();
                // A placeholder stands in for empty text because AppendHistory drops blanks. For
                // example, a bare call to create_walls is stored as "[Invoqué la herramienta
                // create_walls]", which keeps user and model turns alternating.
                AppendHistory("model", string.IsNullOrWhiteSpace(text) ? $"[Invoqué la herramienta {fc.name}]" : text);
                return (text, fc.name, args);
            }
            // A text-only reply is stored as the model turn; if it is blank, only the user turn
            // remains.
            AppendHistory("model", text);
            return (text, null, null);
        }

        // ============================================================================
        // MÉTODOS PUBLICOS PARA EL PANEL DE CHAT
        // ============================================================================

        /// <summary>
        /// Chat conversacional con el AI. Usa herramientas (function calling)
        /// para que el modelo invoque comandos reales (count_elements,
        /// create_walls, etc.) en lugar de inventar respuestas.
        /// Si las herramientas fallan, cae a texto plano.
        /// </summary>
        public async Task<AIChatResult> ChatAsync(string userInput, RevitContext? context = null)
        {
            // The outer handler turns any failure, including a failed fallback, into a
            // Success=false result instead of throwing to the panel.
            try
            {
                // Built once and reused by the fallback, so both attempts see the same model
                // state.
                string systemPrompt = BuildAssistantSystemPrompt(context);
                string? responseText = null;
                string? calledTool = null;
                Dictionary<string, string>? calledArgs = null;

                // Any exception from the tool-enabled call, whether HTTP, timeout or JSON,
                // switches to the plain-text call.
                try
                {
                    (responseText, calledTool, calledArgs) = await CallGeminiChatAsync(systemPrompt, userInput);
                }
                catch (Exception ex)
                {
                    // The failure is logged before the fallback runs, so it is recorded even when
                    // the fallback then succeeds.
                    Diagnostics2.ErrorLogger.LogException("Chat", "AIRevitService.ChatAsync", $"[AIRevit] Function calling falló, texto plano: {ex.Message}", ex);
                    // This reply goes through the text route below and can still gain an inferred
                    // tool there.
                    responseText = await CallGeminiAsync(systemPrompt, userInput);
                    calledTool = null;
                    calledArgs = null;
                }

                // Si llamó al motor, el código pedido debe existir en el catálogo.
                if (calledTool == HerramientaMotor
                    && (calledArgs == null
                        || !calledArgs.TryGetValue("codigo", out var codigo)
                        || !Models.Chat.VocabularioMotor.Conoce(codigo?.Trim())))
                {
                    // An engine call whose codigo is missing or not in the catalogue is dropped,
                    // and the reply falls through to the text route, where keyword inference may
                    // still pick a tool. The code is trimmed before the lookup.
                    calledTool = null;
                    if (string.IsNullOrWhiteSpace(responseText))
                        responseText = "No encontré un comando para eso. ¿Me lo dices de otra forma?";
                }

                // ====== RUTA 1: el modelo PIDIÓ UN COMANDO REAL (function calling) ======
                if (!string.IsNullOrEmpty(calledTool))
                {
                    // Se añaden a los args del modelo el pedido original y la respuesta.
                    var toolArgs = calledArgs ?? new Dictionary<string, string>();
                    // This is the dictionary parsed from the model's call, so a model argument
                    // named user_request is overwritten by the original input.
                    toolArgs["user_request"] = userInput;
                    if (!string.IsNullOrEmpty(responseText))
                        toolArgs["ai_response"] = responseText;

                    // Tool route: the panel is told to run a command; ActionType comes from
                    // keywords and can be GENERAL even when a tool was chosen.
                    return new AIChatResult
                    {
                        Success = true,
                        ResponseText = string.IsNullOrWhiteSpace(responseText) ? "Entendido, lo ejecuto ahora." : responseText,
                        HasCode = false,
                        RequiresRevitAction = true,
                        ActionType = ExtractActionType(userInput),
                        ToolCallName = calledTool,
                        ToolCallParameters = toolArgs
                    };
                }

                // ====== RUTA 2: TEXTO PLANO (el modelo respondió o pidió aclaración) ======
                string txt = responseText ?? string.Empty;
                // Marks a reply that contains a fenced code block.
                bool hasCode = txt.Contains("```");
                // Decided from the user's input alone, and it can be true even when no tool name
                // is returned.
                bool requiresRevitAction = DetectActionRequired(txt, userInput);
                string? actionType = requiresRevitAction ? ExtractActionType(userInput) : null;

                // Respaldo: si el usuario dio una orden (con verbo de acción) y el
                // modelo respondió con texto plano sin llamar la herramienta,
                // inferimos la herramienta del INPUT del usuario.
                //
                // CRÍTICO: SOLO se aplica a inputs con verbo de acción. Sin este guard,
                // cualquier charla se rescataba como comando y rompía el flujo de chat
                // puro ("Hola buen dia" → ejecutaba muro).
                string? inferredTool = null;
                Dictionary<string, string>? inferredParams = null;
                // Inference runs only when the input reads as an order, so greetings and questions
                // never become commands here.
                if (IsActionRequest(userInput))
                {
                    // Tool names come from the keyword table and are returned as they are, without
                    // checking them against the declared tools.
                    inferredTool = InferToolNameFromInput(userInput);
                    if (inferredTool != null)
                    {
                        // Overrides the earlier keyword result, so an inferred tool always marks
                        // the reply as needing an action.
                        requiresRevitAction = true;
                        actionType = ExtractActionType(userInput);
                        // Carries the same two keys as the tool route so the command handler
                        // receives a consistent shape.
                        inferredParams = new Dictionary<string, string>
                        {
                            ["user_request"] = userInput,
                            ["ai_response"] = txt
                        };
                    }
                }

                // Text route: ToolCallName is null unless a keyword rule fired.
                return new AIChatResult
                {
                    Success = true,
                    ResponseText = txt,
                    HasCode = hasCode,
                    RequiresRevitAction = requiresRevitAction,
                    ActionType = actionType,
                    ToolCallName = inferredTool,
                    ToolCallParameters = inferredParams
                };
            }
            catch (Exception ex)
            {
                // The raw exception message goes only into ErrorMessage; the visible text is a
                // fixed retry prompt.
                return new AIChatResult
                {
                    Success = false,
                    // Nunca incluir ex.Message en la respuesta visible.
                    ResponseText = "Hubo un problema de conexión. Intenta de nuevo en un momento.",
                    ErrorMessage = ex.Message
                };
            }
        }
    }
}
