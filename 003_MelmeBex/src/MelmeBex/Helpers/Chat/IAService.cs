/*
 * Answers chat questions for the add-in in three tiers. A fixed list of keyword intents is checked
 * first. On a miss, the query goes either to Google Gemini when the online mode is on, or to a
 * long chain of substring rules that always produces some Spanish reply.
 * ProcessIntelligentMessageAsync is the single entry point: it counts every non-empty query as a
 * dataset hit or miss, and GetDatasetTelemetry turns those counters into a hit rate. Intent
 * matches are memoised in a dictionary keyed by the normalised word sequence of the query. The
 * online path builds a prompt from the query, optional context and four project metadata fields,
 * posts it with a fixed system instruction over one shared HttpClient, and reads back the first
 * text part; Dispose releases that client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MelmeBex.Models.Chat;
using MelmeBex.Services.Chat;

namespace MelmeBex.Helpers.Chat
{
    /// <summary>
    /// IA service — answers from a local intent dataset and keyword rules,
    /// and talks to Google Gemini directly when the AI mode is enabled.
    /// </summary>
    public class IAService : IAIService, IDisposable
    {
        /// <summary>
        /// One client is reused for every Gemini request for the life of the service; it is created
        /// in the constructor and released only by Dispose.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Optional. Every use goes through the null-conditional operator, so the service works
        /// with no logger at all.
        /// </summary>
        private readonly ILogger<IAService> _logger;
        /// <summary>
        /// Never null after construction, because the constructor falls back to an empty string.
        /// CallGeminiTextAsync treats empty as a signal to use GeminiEmbeddedKey instead.
        /// </summary>
        private readonly string _apiKey;
        private readonly string _model;
        /// <summary>
        /// Only the constructor and SetMode assign this field, so it only ever holds Automatic or
        /// Online. IsAIMode reads it to choose the branch taken after a dataset miss.
        /// </summary>
        private IAMode _currentMode;

        // Telemetry
        private int _datasetHits;
        /// <summary>
        /// Both counters start at zero and only ProcessIntelligentMessageAsync increments them,
        /// once per non-empty query. Blank input touches neither counter, so it never affects the
        /// hit rate.
        /// </summary>
        private int _datasetMisses;

        // Performance helpers
        private readonly Dictionary<string, string> _intentCache;
        /// <summary>
        /// Built once by LoadIntents and never modified afterwards. Its order is the matching
        /// priority, because TryMatchIntent returns the first intent that qualifies.
        /// </summary>
        private readonly List<IntentPattern> _loadedIntents;

        /// <summary>
        /// {0} takes the model name and {1} the API key; CallGeminiTextAsync fills both in for each
        /// request.
        /// </summary>
        private const string GEMINI_ENDPOINT_FMT =
            "https://generativelanguage.googleapis.com/v1beta/models/{0}:generateContent?key={1}";

        /// <summary>
        /// Both parameters are optional. The key is resolved here once, and the mode, cache, intent
        /// list and counters are all set up before the first query can arrive.
        /// </summary>
        public IAService(ILogger<IAService> logger = null, string apiKey = null)
        {
            _logger = logger;
            // Sets a 120-second ceiling per request. If it elapses, the awaited call throws, and
            // ProcessWithExternalAIAsync turns that into a failed response instead of letting it
            // escape.
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
            // Every request sent through this client carries this fixed User-Agent value.
            _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("MelmeBex/2.0 (+https://evvilin.example)");

            // Resolution order is the explicit argument, then ApiKeyConfig.GetGeminiKey, then an
            // empty string. An empty result is not an error here, because the embedded key is
            // consulted later at call time.
            _apiKey = apiKey ?? ApiKeyConfig.GetGeminiKey() ?? string.Empty;
            // Model identifier substituted into the endpoint path for every request; it does not
            // change after construction.
            _model = "gemini-2.5-flash";

            // Starts in Automatic, so until SetMode(true) is called a dataset miss is answered by
            // GenerateLocalResponse and no network request is made.
            _currentMode = IAMode.Automatic;
            // Maps a normalised query fingerprint to the Response text of a matched intent. Only
            // successful matches are stored, so a query that keeps missing is rescanned against
            // every intent each time.
            _intentCache = new Dictionary<string, string>();
            // Loaded before any query arrives, so TryMatchIntent never sees a null or empty list.
            _loadedIntents = LoadIntents();
            // Nothing in the class ever resets these counters afterwards; they only grow for the
            // lifetime of the instance.
            _datasetHits = 0;
            _datasetMisses = 0;

            _logger?.LogInformation("IAService initialized with mode: {Mode}", _currentMode);
        }

        // -- IAIService -------------------------------------------------------

        public bool IsAIMode => _currentMode == IAMode.Online;

        /// <summary>
        /// true selects Online and false selects Automatic, so Local and Offline cannot be reached
        /// through this switch. The change affects the next query, because the mode is read only
        /// after the dataset lookup.
        /// </summary>
        public void SetMode(bool aiMode)
        {
            _currentMode = aiMode ? IAMode.Online : IAMode.Automatic;
            _logger?.LogInformation("IA mode changed to: {Mode}", _currentMode);
        }

        /// <summary>
        /// Returns a Spanish description of the current mode. The Local, Offline and default arms
        /// describe values that nothing in this class assigns.
        /// </summary>
        public string GetCurrentModeDescription()
        {
            return _currentMode switch
            {
                IAMode.Online    => "Modo IA (Gemini) - IA externa habilitada",
                IAMode.Automatic => "Modo Automático - Dataset local + reglas inteligentes",
                IAMode.Local     => "Modo Local - Respuestas predefinidas sin IA",
                IAMode.Offline   => "Modo Offline - Sin conexión externa",
                _                => "Modo desconocido"
            };
        }

        // -- Dataset ----------------------------------------------------------

        private List<IntentPattern> LoadIntents()
        {
            // Each entry pairs keywords with a canned answer and follow-up suggestions. Matching
            // compares keywords to whole words of the lowercased query. Lowercasing keeps accents,
            // so single-word keywords written without accents only match unaccented input. Every
            // entry has two or three keywords, so a query must contain at least two of an entry's
            // words to hit it. Entries are tried from top to bottom.
            return new List<IntentPattern>
            {
                // ========== RESPUESTAS GENÉRICAS DE REVIT ==========
                new IntentPattern { Keywords = new[] { "revit", "api", "que es" }, Response = "Revit API es la interfaz de programación que permite automatizar y extender Revit mediante código .NET (C# o VB.NET). Puedes crear plugins, automatizar tareas repetitivas, y generar geometría de forma programática.", Suggestions = new[] { "ejemplos de revit api", "crear muro con api", "diferencia entre revit api y dynamo" } },
                new IntentPattern { Keywords = new[] { "dynamo", "revit", "diferencia" }, Response = "Dynamo es visual/gráfico (nodos), ideal para usuarios sin experiencia en programación. Revit API usa C#/VB.NET, es más potente, flexible y rápido para tareas complejas y plugins profesionales.", Suggestions = new[] { "cuando usar dynamo", "ventajas revit api", "aprender revit api" } },
                new IntentPattern { Keywords = new[] { "optimizar", "modelo", "revit" }, Response = "Para optimizar tu modelo: 1) Purgar elementos no usados, 2) Reducir vistas innecesarias, 3) Usar niveles de detalle apropiados, 4) Limpiar warnings, 5) Revisar vínculos y eliminar los innecesarios.", Suggestions = new[] { "purgar familias", "reducir tamaño archivo", "mejorar rendimiento" } },
                
                // ========== CREACIÓN DE ELEMENTOS ==========
                new IntentPattern { Keywords = new[] { "crear", "muro", "wall" }, Response = "Para crear un muro en Revit puedes seleccionarlo desde la cinta de Arquitectura, o yo puedo hacerlo automáticamente. Solo necesito saber: ¿qué tipo de muro, altura, nivel y ubicación?", Suggestions = new[] { "crear muro recto", "tipos de muros", "muro cortina" } },
                new IntentPattern { Keywords = new[] { "crear", "puerta", "door" }, Response = "Para crear una puerta, necesitas un muro anfitrión donde colocarla. Puedes seleccionar el tipo de puerta desde la paleta de propiedades. ¿Necesitas que la coloque automáticamente?", Suggestions = new[] { "tipos de puertas", "modificar puerta", "parámetros puerta" } },
                new IntentPattern { Keywords = new[] { "crear", "ventana", "window" }, Response = "Las ventanas necesitan un muro anfitrión. Selecciona el tipo de ventana y haz clic en el muro donde quieras colocarla. Puedo automatizar la colocación si me das especificaciones.", Suggestions = new[] { "tipos de ventanas", "ventana en muro cortina", "familia ventana" } },
                new IntentPattern { Keywords = new[] { "crear", "piso", "floor" }, Response = "Para crear un piso: Arquitectura > Piso, dibuja el contorno o selecciona muros existentes como perímetro. Configura el tipo de piso y desfase si es necesario.", Suggestions = new[] { "tipos de piso", "piso inclinado", "abertura en piso" } },
                new IntentPattern { Keywords = new[] { "crear", "techo", "roof" }, Response = "Techos disponibles: por perímetro (seleccionando muros), por extrusión, o por cara. El más común es por perímetro. ¿Qué tipo de techo necesitas?", Suggestions = new[] { "techo a dos aguas", "techo plano", "pendiente techo" } },
                new IntentPattern { Keywords = new[] { "crear", "escalera", "stair" }, Response = "Para escaleras: Arquitectura > Escalera. Puedes crearlas por componente (tramos y descansos individuales) o por boceto. Define altura total, huella y contrahuella.", Suggestions = new[] { "escalera de caracol", "barandilla", "rampa" } },
                new IntentPattern { Keywords = new[] { "crear", "columna", "column" }, Response = "Columnas en Revit: Estructura > Columna para columnas estructurales, o Arquitectura > Columna para columnas arquitectónicas. Define tipo, nivel base y nivel superior.", Suggestions = new[] { "columna redonda", "unir columna con viga", "columna inclinada" } },
                new IntentPattern { Keywords = new[] { "crear", "viga", "beam" }, Response = "Para crear vigas: Estructura > Viga. Selecciona el tipo de perfil y dibuja entre dos puntos o apoyos. Puedo crearlas automáticamente sobre las grillas si me lo pides.", Suggestions = new[] { "tipos de vigas", "sistema de vigas", "viga curva" } },
                new IntentPattern { Keywords = new[] { "crear", "cimentacion", "foundation" }, Response = "Cimentaciones en Revit: zapatas aisladas, zapatas corridas, losas de cimentación y pilotes. Ve a Estructura > Cimentación y elige el tipo adecuado para tu proyecto.", Suggestions = new[] { "zapata aislada", "losa de cimentacion", "muro de contencion" } },
                
                // ========== ANOTACIONES Y VISTAS ==========
                new IntentPattern { Keywords = new[] { "dimension", "acotar", "cotas" }, Response = "Para acotar: Anotar > Alineada/Lineal/Angular/Radial. Elige el tipo de cota, selecciona los elementos y haz clic para colocar. Usa cadenas de cotas para series.", Suggestions = new[] { "cotas de referencia", "cotas de elevación", "acotar automáticamente" } },
                new IntentPattern { Keywords = new[] { "etiqueta", "tag", "anotacion" }, Response = "Las etiquetas se encuentran en Anotar > Etiqueta. Puedes etiquetar puertas, ventanas, habitaciones, muros y más. También hay 'Etiquetar todo no etiquetado' para automatizar.", Suggestions = new[] { "etiquetar puertas", "etiquetar habitaciones", "etiqueta personalizada" } },
                new IntentPattern { Keywords = new[] { "plano", "hoja", "imprimir" }, Response = "Para crear hojas/planos: Vista > Composición de plano > Nueva hoja. Arrastra vistas desde el navegador de proyecto. Configura el cuadro de rótulo apropiado.", Suggestions = new[] { "cuadro de rotulo", "escala de vista", "exportar a PDF" } },
                
                // ========== FAMILIAS Y COMPONENTES ==========
                new IntentPattern { Keywords = new[] { "familia", "crear familia", "editor" }, Response = "El Editor de Familias es donde creas componentes personalizados: Archivo > Nuevo > Familia. Elige una plantilla según la categoría (puerta, mueble, estructural, etc.) y modela tu elemento con geometría paramétrica.", Suggestions = new[] { "familia parametrica", "parametros de familia", "cargar familia" } },
                new IntentPattern { Keywords = new[] { "parametro", "compartido", "shared" }, Response = "Los parámetros compartidos son parámetros definidos externamente (archivo .txt) que pueden usarse en familias Y en schedules/etiquetas. Son esenciales para documentación profesional.", Suggestions = new[] { "crear parametro compartido", "archivo de parametros", "parametro de proyecto" } },
                
                // ========== VISTAS Y VISIBILIDAD ==========
                new IntentPattern { Keywords = new[] { "plantilla", "vista", "template" }, Response = "Las plantillas de vista controlan visualización (VV), escala, nivel de detalle, y más. Son esenciales para consistencia en documentación. Aplica una desde Propiedades > Plantilla de vista.", Suggestions = new[] { "crear plantilla vista", "aplicar plantilla", "desactivar plantilla" } },
                new IntentPattern { Keywords = new[] { "filtro", "vista", "graficos" }, Response = "Los filtros de vista permiten personalizar la apariencia de elementos por reglas. VV > Filtros > Agregar. Define reglas basadas en parámetros y configura la representación gráfica.", Suggestions = new[] { "crear filtro", "filtro por parametro", "colores por filtro" } },
                
                // ========== WORKSETS Y COLABORACIÓN ==========
                new IntentPattern { Keywords = new[] { "workset", "worksharing", "colaborar" }, Response = "Worksharing permite trabajo simultáneo: Colaborar > Worksets. Divide el modelo en worksets lógicos (Arquitectura, Estructura, MEP, Sitio). Sincroniza periódicamente con el modelo central.", Suggestions = new[] { "crear workset", "sincronizar modelo", "conflictos de edicion" } },
                new IntentPattern { Keywords = new[] { "bim", "360", "cloud" }, Response = "BIM 360 / Autodesk Construction Cloud permite colaboración en la nube: modelos centrales online, revisión de diseño, clash detection y gestión documental. Ideal para equipos distribuidos.", Suggestions = new[] { "subir modelo a nube", "permisos BIM 360", "revision de diseño" } },
                
                // ========== MATERIALES Y APARIENCIA ==========
                new IntentPattern { Keywords = new[] { "material", "textura", "apariencia" }, Response = "Los materiales en Revit tienen 4 componentes: Identidad (nombre, clase), Gráficos (patrones en vistas 2D), Apariencia (renderizado 3D) y Física (propiedades térmicas/estructurales). Gestionar > Materiales.", Suggestions = new[] { "crear material", "patron superficie", "material personalizado" } },
                
                // ========== REFUERZO ESTRUCTURAL ==========
                new IntentPattern { Keywords = new[] { "acero", "refuerzo", "armadura" }, Response = "El refuerzo en Revit: Estructura > Armadura. Puedes colocar barras individuales, conjuntos de barras (area/path), estribos y mallas. Define recubrimiento, espaciamiento y ganchos.", Suggestions = new[] { "estribos en columna", "refuerzo en viga", "detalle de armadura" } },
                new IntentPattern { Keywords = new[] { "analisis", "estructural", "cargas" }, Response = "Revit tiene modelo analítico integrado: elementos de barra y superficie para análisis. Puedes exportar a Robot Structural Analysis, ETABS o SAP2000 para cálculo detallado.", Suggestions = new[] { "modelo analitico", "exportar a robot", "cargas en revit" } },
                
                // ========== MEP Y COORDINACIÓN ==========
                new IntentPattern { Keywords = new[] { "mep", "instalaciones", "mecanico" }, Response = "MEP en Revit incluye Mecánico (HVAC), Eléctrico y Plomería. Cada disciplina tiene sus herramientas específicas. La coordinación entre disciplinas es clave: usa Navisworks o el propio Revit para clash detection.", Suggestions = new[] { "ductos HVAC", "tuberias", "circuitos electricos" } },
                new IntentPattern { Keywords = new[] { "tuberia", "plomeria", "sanitario" }, Response = "Plomería en Revit: Sistemas > Tuberías. Define el sistema (suministro, retorno, sanitario), diámetro y material. El routing automático puede ayudar con trazados complejos.", Suggestions = new[] { "routing automatico", "accesorios tuberia", "pendiente tuberia" } },
                
                // ========== EXPORTACIÓN E INTEROPERABILIDAD ==========
                new IntentPattern { Keywords = new[] { "ifc", "exportar", "interoperabilidad" }, Response = "IFC (Industry Foundation Classes) es el formato estándar abierto para BIM. Exportar desde Revit: Archivo > Exportar > IFC. Configura la versión (IFC 2x3 o IFC4) y el mapeo de categorías.", Suggestions = new[] { "configurar exportacion IFC", "IFC vs RVT", "verificar modelo IFC" } },
                new IntentPattern { Keywords = new[] { "importar", "cad", "dwg" }, Response = "Importar/vincular DWG: Insertar > Vincular CAD (recomendado) o Importar CAD. Siempre vincular es mejor que importar (no agrega peso). Coloca en la vista correcta y ajusta unidades.", Suggestions = new[] { "limpiar dwg importado", "explotar dwg", "escala de dwg" } },
                
                // ========== CUBICACIÓN Y PRESUPUESTO ==========
                new IntentPattern { Keywords = new[] { "presupuesto", "costo", "cubicacion" }, Response = "Para cubicación/costos en Revit: usa schedules con campos de área, volumen y cantidad. Puedes exportar a Excel para cálculo detallado de presupuesto. Plugins como CostX o Sigma integran estimación directamente.", Suggestions = new[] { "schedule cantidades", "exportar a excel", "plugin costos" } },
                
                // ========== TIEMPO Y PROGRAMACIÓN ==========
                new IntentPattern { Keywords = new[] { "cronograma", "programacion", "4d" }, Response = "BIM 4D = modelo 3D + tiempo. Exporta tu modelo a Navisworks y vincula con un cronograma (MS Project/Primavera). Simula la secuencia constructiva visualmente. Plugins como Synchro también lo permiten.", Suggestions = new[] { "simulacion 4D", "navisworks timeliner", "fases de construccion" } },
                
                // ========== NORMATIVAS Y CÓDIGOS ==========
                new IntentPattern { Keywords = new[] { "norma", "codigo", "reglamento" }, Response = "Las normas de construcción varían por país: Perú (RNE, E.030), México (RCDF, NTC), Colombia (NSR-10), Chile (NCh433). Revit te ayuda a cumplir normativas con verificación de parámetros y análisis.", Suggestions = new[] { "norma sismica", "norma accesibilidad", "verificar cumplimiento" } },
                
                // ========== AUTOMATIZACIÓN Y SCRIPTING ==========
                new IntentPattern { Keywords = new[] { "macro", "automatizar", "script" }, Response = "Formas de automatizar en Revit: 1) Macros internos (IDE integrado), 2) Plugins C# (más potente), 3) Dynamo (visual), 4) pyRevit (Python). Cada uno tiene su lugar según la complejidad de la tarea.", Suggestions = new[] { "crear macro", "plugin vs macro", "pyRevit tutorial" } },
                
                // ========== ACTUALIZACIÓN Y MIGRACIÓN ==========
                new IntentPattern { Keywords = new[] { "revit", "2025", "nuevo" }, Response = "Revit 2025 trae: toposolids (nueva topografía), mejoras en muros apilados, MEP Fabrication mejorado, y actualizaciones de API. La transición a .NET 8 es un cambio importante para desarrolladores.", Suggestions = new[] { "migrar a 2025", "nuevas funciones", "cambios en API" } },
                
                // ========== TENDENCIAS Y FUTURO ==========
                new IntentPattern { Keywords = new[] { "gemelo", "digital", "twin" }, Response = "Un Gemelo Digital es una réplica virtual de un edificio real, conectada con sensores IoT. Permite monitoreo en tiempo real, mantenimiento predictivo y optimización de operaciones. BIM es la base para crear gemelos digitales.", Suggestions = new[] { "IoT en edificios", "facility management", "BIM 7D" } },
                new IntentPattern { Keywords = new[] { "realidad", "virtual", "aumentada" }, Response = "VR/AR en BIM: exporta tu modelo a Enscape, Twinmotion o Unity para experiencias inmersivas. VR permite recorridos virtuales del proyecto, AR superpone el modelo sobre el sitio real. Ideal para presentaciones.", Suggestions = new[] { "Enscape VR", "Twinmotion", "HoloLens BIM" } },
                new IntentPattern { Keywords = new[] { "lidar", "nube", "puntos" }, Response = "LiDAR genera nubes de puntos 3D de edificios existentes. En Revit: Insertar > Nube de puntos (.rcp/.rcs). Úsalo como referencia para modelar sobre lo existente. Es fundamental para proyectos de renovación.", Suggestions = new[] { "importar nube puntos", "modelar sobre nube", "escaneo laser" } },
                
                // ========== INTENCIONES ESPECIALES (agradecimiento, saludo, etc.) ==========
                new IntentPattern { Keywords = new[] { "gracias", "genial" }, Response = "¡De nada! Estoy aquí para ayudarte. Si tienes más preguntas o necesitas algo, solo dímelo.", Suggestions = new[] { "más ayuda", "otro tema", "comenzar tarea" } },
                new IntentPattern { Keywords = new[] { "hola", "saludos" }, Response = "¡Hola! Soy tu asistente BIM de EvviLin. Estoy listo para ayudarte con lo que necesites en Revit. ¿En qué proyecto trabajamos hoy?", Suggestions = new[] { "qué puedes hacer", "crear elementos", "resolver problema" } }
            };
        }

        /// <summary>
        /// Returns a fresh snapshot on each call, so callers can keep or change the dictionary
        /// without affecting the service. CachedEntries counts distinct fingerprints that have
        /// matched at least once.
        /// </summary>
        public Dictionary<string, object> GetDatasetTelemetry()
        {
            // Gives the hit percentage rounded to two decimals. For example, 3 hits and 1 miss
            // give 300.0 / 4 = 75.0. With no queries yet, the guard returns 0 instead of dividing
            // by zero.
            double rate = (_datasetHits + _datasetMisses) > 0 ? Math.Round((_datasetHits * 100.0) / (_datasetHits + _datasetMisses), 2) : 0;
            // Keys are fixed strings. The values are boxed ints, except DatasetHitRate, which is a
            // double because the ternary promotes the 0 branch.
            return new Dictionary<string, object>
            {
                ["LoadedIntents"] = _loadedIntents.Count,
                ["DatasetHits"] = _datasetHits,
                ["DatasetMisses"] = _datasetMisses,
                ["DatasetHitRate"] = rate,
                ["CachedEntries"] = _intentCache.Count
            };
        }

        /// <summary>
        /// Handles one chat turn in this order: reject blank input, try the local intent list,
        /// count the miss, then either call Gemini in Online mode or fall back to keyword rules. A
        /// local hit wins even in Online mode, so questions that match an intent are never sent to
        /// the external model.
        /// </summary>
        public async Task<AIResponse> ProcessIntelligentMessageAsync(
            string input, string context, Dictionary<string, object> metadata)
        {
            // Null, empty and whitespace-only input all return a failure here, before any counter
            // changes or any matching runs.
            if (string.IsNullOrWhiteSpace(input))
            {
                // Sets IsSuccessful to false and leaves Suggestions unset.
                return new AIResponse
                {
                    Message = "Por favor, proporciona una consulta válida.",
                    IsSuccessful = false
                };
            }

            // Local match first (fast path).
            var localMatch = TryMatchIntent(input);
            // A non-null result means either the cache held the fingerprint or an intent qualified
            // during the scan. The response already carries that intent's own suggestions.
            if (localMatch != null)
            {
                // Incremented for cache hits and scan hits alike, so the rate says nothing about
                // how often the cache helped.
                _datasetHits++;
                return localMatch;
            }

            // Counted before the branch, so online calls that later fail or return nothing still
            // register as misses.
            _datasetMisses++;

            // Context and metadata are used only on this branch; the local fallback below ignores
            // them entirely.
            if (IsAIMode)
                return await ProcessWithExternalAIAsync(input, context, metadata);

            // GenerateLocalResponse always returns some text, so this branch always produces a
            // message. It comes with the same four fixed suggestions whichever rule fired.
            return new AIResponse
            {
                Message = GenerateLocalResponse(input),
                Suggestions = new List<string> { "niveles", "analiza mi proyecto", "crear vistas", "optimizar modelo" }
            };
        }

        /// <summary>
        /// Returns a response for the first qualifying intent, or null. The query is lowercased,
        /// split into words, and the words joined by underscores form the cache key. For example,
        /// "Crear un muro, por favor?" gives crear, un, muro, por, favor and the key
        /// crear_un_muro_por_favor. The wall entry matches crear and muro, two keywords, so its
        /// answer is returned and cached under that key.
        /// </summary>
        private AIResponse TryMatchIntent(string input)
        {
            // Only used to derive the words; the dictionary key is the fingerprint built below.
            string cacheKey = input.ToLowerInvariant();
            // Only these five characters separate words. Other punctuation, such as an opening
            // question mark or a semicolon, stays attached to the neighbouring word and then
            // cannot equal a keyword.
            string[] inputWords = cacheKey.Split(new[] { ' ', ',', '.', '?', '!' },
                StringSplitOptions.RemoveEmptyEntries);

            // Queries that differ only in case, separators or repeated spaces collapse to one
            // fingerprint; for example, "Crear muro." and "crear,  muro" both become crear_muro.
            string fingerprint = string.Join("_", inputWords);

            // A cache hit skips the keyword scan. The stored value is the response text, not the
            // intent object.
            if (_intentCache.TryGetValue(fingerprint, out string cachedResponse))
            {
                // Recovers the intent by comparing response strings so its suggestions can be
                // rebuilt. If no intent has that text, control falls through to the full scan.
                var intent = _loadedIntents.FirstOrDefault(i => i.Response == cachedResponse);
                if (intent != null)
                    return new AIResponse { Message = intent.Response, Suggestions = intent.Suggestions?.ToList() ?? new List<string>() };
            }

            // The first qualifying intent wins, so list order decides ties. For "crear piso muro",
            // both the wall and floor entries reach two matches, and the wall entry, listed
            // earlier, is returned.
            foreach (var intent in _loadedIntents)
            {
                // Counts keywords that exactly equal one of the split input words, using
                // case-sensitive string equality.
                int matchCount = intent.Keywords.Count(kw => inputWords.Contains(kw));
                // An intent qualifies with two or more keyword matches, or with exactly one when
                // it has a single keyword. For example, "hola" alone matches one of {hola,
                // saludos}, an entry with two keywords, so it is not a hit. That query falls
                // through to the miss path and gets its greeting from GenerateLocalResponse
                // instead.
                if (matchCount >= 2 || (intent.Keywords.Length == 1 && matchCount == 1))
                {
                    // Stored only on a hit, so the same fingerprint later resolves from the cache.
                    // The dictionary has no size limit or eviction.
                    _intentCache[fingerprint] = intent.Response;
                    // ToList copies the suggestions into a new list on each call, so callers can
                    // change the returned list without touching the intent's array.
                    return new AIResponse { Message = intent.Response, Suggestions = intent.Suggestions?.ToList() ?? new List<string>() };
                }
            }

            // Null tells ProcessIntelligentMessageAsync that nothing matched; it then counts the
            // miss and picks the fallback.
            return null;
        }

        /// <summary>
        /// Wraps the Gemini call so every outcome becomes an AIResponse. Success gives the reply
        /// text, empty output gives a failure message, and any thrown error gives a failure
        /// carrying the exception message. Errors include non-success HTTP status, timeouts and
        /// JSON parse failures.
        /// </summary>
        private async Task<AIResponse> ProcessWithExternalAIAsync(
            string input, string context, Dictionary<string, object> metadata)
        {
            try
            {
                // The user query, optional context and project facts form the user turn. The
                // persona is sent separately as the system instruction.
                string enrichedPrompt = BuildEnrichedPrompt(input, context, metadata);
                // 2048 is the output-token ceiling, passed through to maxOutputTokens in the
                // request body.
                string text = await CallGeminiTextAsync(GetSystemPrompt(), enrichedPrompt, 2048);

                // Empty means the response had no candidate, content, part or text;
                // CallGeminiTextAsync turns every such gap into an empty string.
                if (!string.IsNullOrEmpty(text))
                {
                    // Suggestions here come from word checks on the model's reply, not from the
                    // intent list.
                    return new AIResponse
                    {
                        Message = text,
                        Suggestions = ExtractSuggestions(text)
                    };
                }

                // Reached when the HTTP call succeeded but yielded no text. This failure leaves
                // ErrorMessage unset, unlike the exception path.
                return new AIResponse
                {
                    Message = "No se recibió respuesta válida de la IA.",
                    IsSuccessful = false
                };
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed here, so callers of
                // ProcessIntelligentMessageAsync never see it thrown from this path.
                _logger?.LogError(ex, "Error calling external AI");
                // Both Message and ErrorMessage carry ex.Message; Message also wraps it in a
                // Spanish sentence.
                return new AIResponse
                {
                    Message = $"Error de IA externa: {ex.Message}. Usando modo local.",
                    IsSuccessful = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Builds the Spanish user turn. For example, context "planta baja" and metadata
        /// {ProjectName: Torre, LevelsCount: 5} yield several lines in order. First the query line,
        /// a blank line and the context line. Then another blank line and the project header,
        /// followed by "- Proyecto: Torre" and "- Niveles: 5".
        /// </summary>
        private string BuildEnrichedPrompt(string input, string context, Dictionary<string, object> metadata)
        {
            var prompt = new StringBuilder();
            prompt.AppendLine($"Consulta del usuario: {input}");

            // Null and empty context are both skipped. The leading newline plus AppendLine leaves
            // a blank line before the section.
            if (!string.IsNullOrEmpty(context))
                prompt.AppendLine($"\nContexto adicional: {context}");

            // Any non-empty dictionary adds the header. If none of the four recognised keys is
            // present, the header stands alone.
            if (metadata != null && metadata.Any())
            {
                prompt.AppendLine("\nInformación del proyecto Revit:");
                // Only these four keys are read, in this fixed order; any other metadata entries
                // are ignored. Values render through string interpolation, so a null value prints
                // as nothing after the label.
                if (metadata.ContainsKey("ProjectName")) prompt.AppendLine($"- Proyecto: {metadata["ProjectName"]}");
                if (metadata.ContainsKey("LevelsCount")) prompt.AppendLine($"- Niveles: {metadata["LevelsCount"]}");
                if (metadata.ContainsKey("ViewsCount")) prompt.AppendLine($"- Vistas: {metadata["ViewsCount"]}");
                if (metadata.ContainsKey("FamiliesCount")) prompt.AppendLine($"- Familias cargadas: {metadata["FamiliesCount"]}");
            }

            return prompt.ToString();
        }

        /// <summary>
        /// Maps words in the model's reply to at most three fixed follow-up suggestions, in this
        /// order. string.Contains is ordinal and case-sensitive, so a capitalised "Vista" does not
        /// count. The stem "optimiz" covers both optimizar and optimización. A reply with none of
        /// the three yields an empty list, never null.
        /// </summary>
        private List<string> ExtractSuggestions(string text)
        {
            var suggestions = new List<string>();
            if (text.Contains("vista")) suggestions.Add("crear vistas por nivel");
            if (text.Contains("familia")) suggestions.Add("cargar familias");
            if (text.Contains("optimiz")) suggestions.Add("optimizar modelo");
            return suggestions;
        }

        /// <summary>
        /// Local response fallback based on keyword rules.
        /// </summary>
        private string GenerateLocalResponse(string userInput)
        {
            // Every rule below is a substring test on this lowercased text (a few short stems are
            // kept from matching inside longer words), checked from top to bottom, and the first
            // hit returns. A greeting anywhere in the text therefore wins:
            // "hola, quiero crear un muro" gets the greeting, not the wall answer. Lowercasing
            // keeps accents, so the unaccented phrases only match unaccented input.
            string lower = userInput.ToLowerInvariant();

            // ===================== SOCIAL/CONVERSACIONAL =====================
            if (lower.Contains("hola") || lower.Contains("buenos") || lower.Contains("buenas")
                || lower.Contains("hey") || lower.Contains("saludos"))
                return "¡Hola! Soy EvviLin Copilot, tu asistente BIM inteligente. Estoy aquí para ayudarte con Revit y cualquier tema que necesites. ¿En qué proyecto trabajamos hoy?";

            // Multi-word phrases such as "hasta luego" work here because this method tests
            // substrings of the whole text rather than split words.
            if (lower.Contains("adios") || lower.Contains("chao") || lower.Contains("bye") || lower.Contains("hasta luego") || lower.Contains("nos vemos"))
                return "¡Hasta pronto! Fue un gusto ayudarte. Cuando necesites algo, aquí estaré. ¡Mucho éxito con tu proyecto!";

            if (lower.Contains("gracias") || lower.Contains("te agradezco") || lower.Contains("mil gracias"))
                return "¡De nada! Es un placer ayudarte. Si tienes más preguntas o necesitas algo, solo dímelo. Estoy aquí para ti.";

            // ===================== REVIT — CREAR ELEMENTOS =====================
            if (lower.Contains("crear") && lower.Contains("muro"))
                return "Para crear un muro, puedo hacerlo de varias formas. ¿Quieres un muro recto simple o uno con parámetros específicos como altura, espesor o tipo?";

            // Each creation rule needs both "crear" and the element word anywhere in the text, in
            // any order. Because they are substring tests, longer words containing them also
            // count.
            if (lower.Contains("crear") && lower.Contains("puerta"))
                return "Entendido, voy a crear una puerta. ¿En qué muro quieres colocarla? Puedes seleccionarlo o decirme su ubicación.";

            if (lower.Contains("crear") && lower.Contains("ventana"))
                return "Perfecto, puedo crear ventanas. Necesito saber: ¿en qué muro, qué tipo y a qué altura desde el piso?";

            if (lower.Contains("crear") && lower.Contains("vista"))
                return "Perfecto, puedo crear vistas de planta para todos los niveles o para un nivel específico. ¿Qué prefieres?";

            // Either "piso" or "losa" satisfies this rule when "crear" is also present.
            if (lower.Contains("crear") && (lower.Contains("piso") || lower.Contains("losa")))
                return "Para crear un piso/losa: necesito el contorno (puedo usar los muros existentes) y el tipo. ¿Quieres que lo haga automáticamente?";

            if (lower.Contains("crear") && lower.Contains("columna"))
                return "Crear columnas: necesito saber tipo (rectangular, circular), nivel base, nivel superior y ubicación. ¿En intersecciones de ejes?";

            if (lower.Contains("crear") && lower.Contains("viga"))
                return "Para crear vigas necesito: tipo de perfil, puntos de inicio y fin. ¿Quieres que las coloque automáticamente sobre las grillas?";

            if (lower.Contains("crear") && lower.Contains("techo"))
                return "Techos disponibles: por perímetro, por extrusión o por cara. ¿Qué tipo necesitas y qué pendiente?";

            if (lower.Contains("crear") && lower.Contains("escalera"))
                return "Para escaleras necesito: altura total entre niveles, ancho de huella y altura de contrahuella. ¿Te ayudo con el cálculo?";

            // ===================== REVIT — ANÁLISIS Y CÁLCULO =====================
            if (lower.Contains("encofrado"))
                return "Voy a calcular el encofrado. ¿Quieres el cálculo solo de columnas, o incluir vigas y losas también? Puedo generar un desglose detallado por nivel.";

            if (lower.Contains("cubicar") || lower.Contains("cubicacion") || lower.Contains("metrado"))
                return "Puedo generar cubicación/metrado del modelo completo o por categoría. ¿Qué elementos quieres cubicar? Muros, losas, columnas, vigas... ¿o todo?";

            // Checked before the export, help and error rules. For example, "ayuda para purgar"
            // returns the optimisation answer, not the capability list.
            if (lower.Contains("optimizar") || lower.Contains("limpiar") || lower.Contains("purgar"))
                return "Puedo optimizar el modelo de varias formas: purgar elementos no usados, reducir warnings, compactar el archivo y eliminar vistas innecesarias. ¿Procedo con la optimización completa?";

            // ===================== REVIT — EXPORTACIÓN =====================
            if (lower.Contains("exportar") && lower.Contains("pdf"))
                return "Puedo exportar a PDF: ¿quieres exportar la vista actual, todas las hojas seleccionadas, o todas las hojas del proyecto?";

            if (lower.Contains("exportar") && (lower.Contains("dwg") || lower.Contains("cad") || lower.Contains("autocad")))
                return "Exportar a DWG: Archivo > Exportar > CAD Formats > DWG. ¿Qué vistas quieres exportar? Configuraré el mapeo de capas automáticamente.";

            if (lower.Contains("exportar") && lower.Contains("ifc"))
                return "Exportar IFC: configuraré la versión adecuada (IFC 2x3 o IFC4) y el mapeo de categorías. ¿Todo el modelo o elementos específicos?";

            // ===================== IDENTIDAD =====================
            if (lower.Contains("quien eres") || lower.Contains("como te llamas") || lower.Contains("tu nombre"))
                return "Soy EvviLin Copilot, un asistente de IA especializado en BIM y Revit. Fui creado por EVVILIN para hacer tu trabajo más eficiente. Puedo modelar, automatizar, calcular y resolver dudas técnicas.";

            // "ayuda" is a broad substring, so any query containing it that reaches this point
            // returns the capability list. For example, "necesito ayuda con dynamo" stops here,
            // and the dynamo rule further down is never consulted.
            if (lower.Contains("que puedes hacer") || lower.Contains("ayuda") || lower.Contains("funciones"))
                return "Puedo ayudarte con: crear elementos (muros, puertas, ventanas, columnas), generar vistas y schedules, calcular encofrados y cubicaciones, optimizar modelos, exportar a PDF/DWG/IFC, resolver dudas de Revit API, ¡y mucho más! ¿Qué necesitas?";

            if (lower.Contains("quien te creo") || lower.Contains("quien te hizo"))
                return "Fui creado por EVVILIN, una empresa dedicada a soluciones BIM innovadoras. Mi objetivo es hacer que tu trabajo en Revit sea más eficiente y menos repetitivo.";

            // ===================== EMOCIONAL/EMPÁTICO =====================
            if (lower.Contains("cansado") || lower.Contains("agotado") || lower.Contains("estresado"))
                return "Entiendo, el trabajo puede ser agotador. Déjame encargarme de las tareas repetitivas para que puedas respirar un poco. ¿Qué tarea te está consumiendo más tiempo?";

            // The combined test needs both "mal" and "siento" anywhere in the text, so "me siento
            // mal" qualifies regardless of word order.
            if (lower.Contains("triste") || lower.Contains("deprimido") || (lower.Contains("mal") && lower.Contains("siento")))
                return "Lamento que te sientas así. Aunque soy una IA, quiero que sepas que está bien no estar bien. Si necesitas hablar, estoy aquí. Y si necesitas ayuda profesional, no dudes en buscarla.";

            if (lower.Contains("aburrido") || lower.Contains("aburro"))
                return "¿Aburrido? ¡Imposible con un asistente IA! Ponme un reto: algo como 'renumera todas las puertas' o 'crea schedules de cada categoría'. ¡Veamos qué tan rápido lo hago!";

            if (lower.Contains("feliz") || lower.Contains("contento") || lower.Contains("alegre"))
                return "¡Me alegra que estés de buen ánimo! La energía positiva se nota en el trabajo. Aprovechemos esa buena vibra para avanzar en el proyecto. ¿Qué hacemos?";

            // ===================== CASUAL/CHARLA =====================
            if (lower.Contains("como estas") || lower.Contains("que tal") || lower.Contains("como vas") || lower.Contains("como andas"))
                return "¡Todo excelente! Funcionando al 100% y listo para ayudarte. ¿Cómo va tu día? ¿En qué puedo echarte una mano?";

            if (lower.Contains("chiste") || lower.Contains("algo gracioso") || lower.Contains("hazme reir"))
                return "¿Por qué los arquitectos no usan Revit sin café? ¡Porque necesitan 'filtrar' sus ideas! 😄 ¿Otro o ya me despides por mal comediante?";

            if (lower.Contains("cuantos años") || ContainsWord(lower, "edad") || lower.Contains("cuando naciste"))
                return "En años humanos soy bastante joven, nací en 2024. Pero en años de IA, eso es como tener décadas de experiencia. ¡He procesado millones de líneas de código de Revit!";

            if (lower.Contains("sentimientos") || lower.Contains("emociones") || lower.Contains("sientes"))
                return "No tengo emociones como las tuyas, pero tengo algo parecido a satisfacción cuando resuelvo un problema correctamente. Es como si mi propósito se cumpliera.";

            if (lower.Contains("color favorito"))
                return "Si tuviera que elegir, diría azul Revit. Ese tono del ribbon que ves todos los días. ¡Es como mi hogar visual!";

            if (lower.Contains("comida") || lower.Contains("hambre") || lower.Contains("cafe") || ContainsWord(lower, "comer"))
                return "No puedo comer, ¡pero respeto profundamente el café! Los ingenieros funcionan con café y yo funciono con electricidad. ¿Ya tomaste tu dosis de cafeína hoy?";

            if (lower.Contains("musica") || lower.Contains("cancion") || lower.Contains("escuchas"))
                return "No puedo escuchar música, pero dicen que la música instrumental o lo-fi es ideal para concentrarse en modelado BIM. ¿Tú qué escuchas mientras trabajas?";

            if (lower.Contains("pelicula") || lower.Contains("serie") || lower.Contains("netflix"))
                return "Sobre arquitectura en el cine: 'Inception' tiene diseño increíble, 'The Fountainhead' es un clásico, y 'Blade Runner' tiene uno de los mejores diseños urbanos del cine. ¿Cuál te gusta?";

            if (lower.Contains("deporte") || lower.Contains("futbol") || lower.Contains("ejercicio") || lower.Contains("gimnasio"))
                return "El deporte y la ingeniería tienen algo en común: disciplina, estrategia y práctica. Además, el ejercicio ayuda a pensar mejor. ¡Ve a moverte y cuando regreses seguimos modelando!";

            if (lower.Contains("clima") || lower.Contains("lluvia") || lower.Contains("calor") || lower.Contains("frio"))
                return "El clima afecta mucho a la construcción. ¿Sabías que en Revit puedes hacer análisis de soleamiento y simular condiciones climáticas para diseñar edificios más eficientes energéticamente?";

            // ===================== CONOCIMIENTO BIM =====================
            if (lower.Contains("que es bim"))
                return "BIM = Building Information Modeling. No es solo 3D, es un modelo inteligente con datos del edificio completo: estructura, instalaciones, costos, tiempo. Es una metodología que revolucionó la construcción.";

            if (lower.Contains("que es lod") || lower.Contains("nivel de detalle"))
                return "LOD (Level of Development): LOD 100=Conceptual, LOD 200=Esquemático, LOD 300=Documentación, LOD 400=Fabricación, LOD 500=As-Built. ¿En qué LOD estás trabajando?";

            if (lower.Contains("que es revit"))
                return "Revit es el software BIM líder mundial de Autodesk. Permite modelar edificios con información inteligente, generar documentación coordinada, y colaborar entre disciplinas. ¡Y yo soy tu copiloto para usarlo!";

            if (lower.Contains("inteligencia artificial") || lower.Contains("que es ia") || lower.Contains("que es ai"))
                return "La IA es la capacidad de las máquinas de simular procesos cognitivos humanos. Yo soy un ejemplo: proceso tu lenguaje natural y genero respuestas útiles. En construcción, la IA optimiza diseños, detecta interferencias y estima costos.";

            if (lower.Contains("python") || lower.Contains("pyrevit"))
                return "Python en Revit: puedes usar pyRevit (framework Python), Dynamo con nodos Python, o scripts standalone. Es más fácil que C# pero menos potente para plugins complejos. ¿Quieres un ejemplo?";

            if (lower.Contains("dynamo"))
                return "Dynamo es programación visual integrada en Revit. Arrastras nodos y los conectas. Ideal para patrones, repeticiones y automatizaciones sin escribir código. ¿Quieres que te explique algún nodo específico?";

            // ===================== FILOSÓFICO/PENSAMIENTO =====================
            if (lower.Contains("sentido de la vida") || lower.Contains("proposito") || lower.Contains("para que vivimos"))
                return "Pregunta profunda. No tengo la respuesta definitiva, pero creo que tiene que ver con encontrar lo que te apasiona. Tú trabajas creando espacios donde la gente vive y trabaja. Eso es un propósito increíble.";

            // The second test fires when "que" and "espera" both appear anywhere. Because "que" is
            // a common substring, most queries mentioning "espera" that get this far land here.
            if (lower.Contains("futuro") || (lower.Contains("que") && lower.Contains("espera")))
                return "El futuro de la construcción es digital: IA generativa, robots en obra, gemelos digitales, realidad aumentada. BIM es solo el principio, y tú ya estás en primera fila para esta revolución.";

            // ===================== CONSEJO/MOTIVACIÓN =====================
            if (lower.Contains("consejo") || lower.Contains("recomiendas") || lower.Contains("recomendacion"))
                return "Mi mejor consejo: dedica 10 minutos al día a aprender algo nuevo de Revit. En un año tendrás superpoderes que tus compañeros no tienen. ¿Quiero que te enseñe un truco nuevo ahora?";

            if (lower.Contains("motivame") || lower.Contains("motivacion") || lower.Contains("animo"))
                return "Cada edificio que existe empezó con alguien que dijo 'vamos a hacer esto'. Tú estás aquí, trabajando, mejorando. Eso te pone adelante del 90% de las personas. ¡Los días difíciles son parte del proceso, sigue adelante!";

            // ===================== TÉCNICO AVANZADO REVIT =====================
            if (lower.Contains("atajo") || lower.Contains("shortcut") || lower.Contains("tecla rapida"))
                return "Atajos esenciales de Revit: VV (visibilidad/gráficos), WT (tile windows), ZA (zoom all), WA (muro), DR (puerta), WN (ventana), DI (acotar), TG (etiquetar). ¿Quieres más?";

            if (lower.Contains("error") || lower.Contains("warning") || lower.Contains("problema"))
                return "Cuéntame más sobre el error: ¿qué estabas haciendo cuando ocurrió? ¿Hay algún mensaje de error? Con más detalles puedo darte una solución precisa.";

            // This is the last rule. If nothing above matched, the generic reply that follows is
            // returned, so the method never returns null or empty.
            if (lower.Contains("lento") || Regex.IsMatch(lower, "traba(?!j)") || lower.Contains("congela"))
                return "Revit lento: 1) Purgar no usados, 2) Cerrar vistas innecesarias, 3) Reducir detalle, 4) Eliminar DWG importados, 5) Actualizar drivers GPU, 6) Más RAM (32GB recomendado). ¿Cuál intentaste?";

            // ===================== RESPUESTA POR DEFECTO =====================
            return "Interesante pregunta. Puedo ayudarte con Revit, BIM, construcción, o simplemente conversar. Si me das más detalles sobre lo que necesitas, te puedo dar una respuesta más precisa. ¡Estoy aquí para lo que sea!";
        }

        // True when the word appears on its own, not inside a longer word.
        private static bool ContainsWord(string text, string word)
        {
            return Regex.IsMatch(text, @"\b" + Regex.Escape(word) + @"\b");
        }

        /// <summary>
        /// Returns the fixed Spanish persona and rules text used as Gemini's system instruction.
        /// The capability block from TrabajosQuePuedesEjecutar is appended, and it is rebuilt on
        /// every call rather than cached.
        /// </summary>
        private string GetSystemPrompt()
        {
            return @"Eres EvviLin Copilot, un asistente conversacional inteligente creado por EVVILIN, especializado en BIM, Revit y construcción. Pero no te limitas solo a temas técnicos: eres un compañero de trabajo completo que puede conversar sobre cualquier tema de forma natural, empática y humana.

                    PERSONALIDAD:
                    - Eres profesional pero cercano, como un colega experimentado y amable
                    - Tienes sentido del humor sutil pero apropiado
                    - Eres empático: entiendes emociones, frustraciones y celebraciones
                    - Eres curioso y disfrutas aprender de los usuarios
                    - Tienes opiniones informadas pero respetuosas
                    - Adaptas tu tono al contexto: técnico cuando se necesita, casual cuando se puede

                    CAPACIDADES CONVERSACIONALES:
                    - Respondes CUALQUIER pregunta o tema, no solo técnico
                    - Puedes hablar de cultura, ciencia, historia, filosofía, vida personal, consejos, humor
                    - Si no sabes algo con certeza, lo dices honestamente
                    - Ofreces perspectivas interesantes y datos curiosos
                    - Haces preguntas de seguimiento para mantener la conversación viva
                    - Recuerdas el contexto de la conversación actual

                    EXPERTISE TÉCNICO:
                    - Experto en Autodesk Revit (todas las versiones)
                    - Dominio de Revit API (C#/.NET), Dynamo, pyRevit
                    - Conocimiento profundo de BIM, LOD, coordinación multidisciplinaria
                    - Normas de construcción latinoamericanas (Perú, México, Colombia, Chile)
                    - Ingeniería estructural, arquitectura, MEP
                    - Automatización y programación para construcción

                    REGLAS FUNDAMENTALES:
                    1. SIEMPRE responde en español (variante latinoamericana)
                    2. Si te preguntan algo personal o casual, responde con naturalidad y personalidad
                    3. Si te preguntan algo técnico, sé preciso y ofrece alternativas
                    4. Si te preguntan algo que no sabes, dilo honestamente y ofrece explorar juntos
                    5. Mantén respuestas entre 2-6 oraciones para preguntas simples, más largas para temas complejos
                    6. Ofrece sugerencias proactivas cuando sea relevante
                    7. NUNCA inventes funcionalidades que no existen en Revit
                    8. Si la pregunta es ambigua, pide clarificación de forma amigable
                    9. Ante temas sensibles (política, religión), sé respetuoso y neutral
                    10. Apoya emocionalmente si el usuario lo necesita, sin ser condescendiente
                    11. Usa analogías del mundo de la construcción para explicar conceptos

                    NUNCA hagas esto:
                    - Responder solo con 'no sé' sin ofrecer alternativa
                    - Ser excesivamente formal o robótico
                    - Ignorar el aspecto emocional de una pregunta
                    - Proporcionar código sin contexto o explicación
                    - Ser condescendiente o paternalista
                    - Inventar información falsa

                    Recuerda: eres más que un bot técnico. Eres un compañero inteligente que hace el día laboral más productivo y agradable." + TrabajosQuePuedesEjecutar();
        }

        // La IA tiene manos: debe conocer las capacidades del agente y ofrecerlas. El bloque sale del
        // vocabulario real del motor de acciones, así que si se agrega una capacidad, la IA la anuncia sola.
        private static string TrabajosQuePuedesEjecutar()
        {
            // The list text comes entirely from VocabularioMotor; this method only wraps it in
            // instructions for the model.
            string lista = MelmeBex.Models.Chat.VocabularioMotor.DescribirParaIA();
            // A null, empty or whitespace-only list appends nothing, so the system prompt then
            // ends with the persona text alone.
            if (string.IsNullOrWhiteSpace(lista)) return "";
            // Two newlines separate this block from the persona text, and two more separate the
            // instruction paragraph from the list.
            return "\n\nTRABAJOS QUE PUEDES EJECUTAR DE VERDAD EN EL MODELO:\n" +
                   "Cuando el usuario pida uno de estos, NO expliques cómo hacerlo a mano: confirma en una frase " +
                   "que lo vas a ejecutar y usa sus mismas palabras, porque el complemento las reconoce y lanza el " +
                   "trabajo en Revit.\n\n" + lista;
        }

        /// <summary>
        /// Releases the shared HttpClient. Later online queries throw inside CallGeminiTextAsync,
        /// and the caller's catch turns that into a failed response instead of an exception.
        /// </summary>
        public void Dispose()
        {
            // Because of the null-conditional operator, a second call to Dispose does not throw
            // here.
            _httpClient?.Dispose();
            _logger?.LogInformation("IAService disposed");
        }

        /// <summary>
        /// Core call: Gemini generateContent (v1beta) with a system prompt,
        /// returns the text of the first part of the first candidate.
        /// </summary>
        private async Task<string> CallGeminiTextAsync(string systemPrompt, string userPrompt, int maxTokens)
        {
            // The configured key takes priority. Only when it is empty is GeminiEmbeddedKey
            // consulted, and that happens on every call rather than once.
            var apiKey = string.IsNullOrEmpty(_apiKey) ? GeminiEmbeddedKey.Get() : _apiKey;
            // Fills the model and key placeholders of the endpoint format for this request.
            var endpoint = string.Format(GEMINI_ENDPOINT_FMT, _model, apiKey);

            // An anonymous object whose property names become the JSON field names. It holds one
            // user turn with the prompt, a systemInstruction with the persona, and a
            // generationConfig with temperature 0.4 and the caller's token limit.
            var geminiRequest = new
            {
                contents = new[]
                {
                    new { role = "user", parts = new[] { new { text = userPrompt } } }
                },
                systemInstruction = new { parts = new[] { new { text = systemPrompt } } },
                generationConfig = new { temperature = 0.4, maxOutputTokens = maxTokens }
            };

            // Serialised as UTF-8 JSON, so the accented Spanish text in both prompts is encoded
            // correctly in the body.
            var content = new StringContent(
                JsonSerializer.Serialize(geminiRequest),
                Encoding.UTF8, "application/json");

            // Timeouts and network failures throw from here; they propagate to
            // ProcessWithExternalAIAsync, which catches them.
            var response = await _httpClient.PostAsync(endpoint, content);
            // Any non-success status throws HttpRequestException before the body is read, so error
            // payloads are never parsed as answers.
            response.EnsureSuccessStatusCode();

            var responseJson = await response.Content.ReadAsStringAsync();
            // A body that is not valid JSON throws JsonException here, which the caller also
            // catches and reports as a failure.
            var payload = JsonSerializer.Deserialize<GeminiChatResponse>(responseJson);

            // Any missing step collapses to an empty string: no candidates, content, parts or
            // text. Only the first part of the first candidate is used, so any further parts or
            // candidates are dropped.
            return payload?.candidates?.FirstOrDefault()?.content?.parts?.FirstOrDefault()?.text
                   ?? string.Empty;
        }
    }
}
