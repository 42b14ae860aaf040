/*
 * Keeps one open Revit document and a SketchUp extension in step through a local HTTP server.
 * SketchUp registers a session, then long-polls a numbered event queue and posts its own edits
 * separately. Revit changes reach the queue in three ways: DocumentChanged, a short debounce timer
 * and batched full syncs. SketchUp edits run on the Revit thread through the dispatcher, inside
 * one transaction, and become DirectShapes or family instances. A shared link index maps each
 * SketchUp id to a Revit element id and the last known matrix, geometry key and material, and both
 * directions compare against it to decide whether anything changed. InitializeApplication must run
 * before any Revit work, and ConnectDocument must run before a session can register.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using App.Resources;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using MelmeBex.Localization;
using MelmeBex.Mcp;
using MelmeBex.Models.LiveSync;
using MelmeBex.Services.Skp;
using Diagnostics2;
using Excavation;

namespace Budgeting
{
    /// <summary>
    /// Enlace en vivo entre el modelo de Revit y SketchUp.
    ///
    /// <para>
    /// Un servidor local recibe las peticiones de SketchUp, que hace long-polling sobre la cola de eventos. Los
    /// cambios del modelo se convierten en eventos para SketchUp y lo que llega de SketchUp se materializa en Revit
    /// como DirectShape o como ejemplar de familia, siempre en el hilo de Revit a través de <see cref="RevitDispatcher"/>.
    /// </para>
    /// </summary>
    public static class LiveSyncService
    {
        // -------------------------------------------------------------------------------------------------
        // Constantes y estado
        // -------------------------------------------------------------------------------------------------

        /// <summary>Aplicación registrada: identifica geometrías y materiales creados por este complemento.</summary>
        public const string AppId = "Evvilin.LiveSync";

        /// <summary>Prefijo del id de las geometrías que vienen de SketchUp.</summary>
        public const string PrefijoSketchup = "s:";

        /// <summary>
        /// Versión del protocolo que se anuncia a la extensión de SketchUp. La extensión se distribuye por separado:
        /// servidor y cliente pueden desfasarse.
        /// </summary>
        public const int VersionProtocolo = 2;

        /// <summary>Puerto en el que arranca el servidor local.</summary>
        private const int PuertoBase = 47830;

        /// <summary>
        /// Tope de tamaño que una respuesta del long-poll puede llevar. De los eventos se mandan solo los que caben
        /// en este margen; el resto se queda en la cola y sale en la respuesta siguiente.
        /// </summary>
        private const int MaxBytesPorRespuesta = 12 * 1024*1024;

        /// <summary>
        /// Cuántos elementos se leen y se envían en cada llamada al hilo de Revit durante la sincronización completa,
        /// para dejar la cola de Revit libre entre una tanda y otra.
        /// </summary>
        private const int LoteLectura = 120;

        /// <summary>Espera máxima de un trabajo en el hilo de Revit.</summary>
        private static readonly TimeSpan LimiteRevit = TimeSpan.FromSeconds(300);

        /// <summary>Cuánto espera una petición de long-poll a que haya eventos antes de contestar.</summary>
        private static readonly TimeSpan EsperaEventos = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Serialises server start and stop, document connection and session registration, so a
        /// connect cannot interleave with a stop or with another registration.
        /// </summary>
        private static readonly object Candado = new object();

        /// <summary>
        /// Created once by InitializeApplication. RunOnRevitAsync throws while this is null, so no
        /// Revit work can be queued before start-up.
        /// </summary>
        private static RevitDispatcher _despachador;
        private static LocalHttpServer _servidor;
        /// <summary>El documento en el que vive el enlace, y no la ventana activa.</summary>
        private static Document _doc;
        private static Application _app;
        /// <summary>
        /// A null value means no SketchUp session is open. It is set by ConnectSketchupSession and
        /// cleared by DisconnectSession, StopServer and ConnectDocument. AplicarPeticion rejects
        /// any request whose session value differs.
        /// </summary>
        private static string _sesion;
        /// <summary>
        /// Replaced by a fresh random token on every ConnectDocument. The same value is handed to
        /// the server and written to the connection file, so only a client that read the current
        /// file holds it.
        /// </summary>
        private static string _token = StringTable.DecodedString195();
        /// <summary>
        /// Secuencia de eventos: crece por el <c>Increment</c> atómico de <see cref="EncolarEvento"/>, así cada
        /// evento lleva un número irrepetible.
        /// </summary>
        private static long _seq;
        /// <summary>
        /// The SketchUp model identifier from registration. Followed by a separator, it prefixes
        /// every id stored on Revit elements, so links written for another SketchUp model never
        /// match this session.
        /// </summary>
        private static string _modelo = StringTable.DecodedString195();
        private static string _tituloSketchup = StringTable.DecodedString195();
        /// <summary>
        /// Refreshed by every request and every poll. Conectado treats the link as alive only while
        /// this is under 40 seconds old. A poll waits at most 15 seconds, so an idle but connected
        /// client keeps it fresh.
        /// </summary>
        private static DateTime _ultimoLatido = DateTime.MinValue;
        private static ElementId _vistaId = ElementId.InvalidElementId;
        /// <summary>
        /// The ids SketchUp reported at registration, each with a geometry key and a matrix (null
        /// unless exactly 16 numbers). A new registration replaces the whole dictionary, and
        /// RecuperarConocidos turns entries into links.
        /// </summary>
        private static Dictionary<string, (string geo, double[] T)> _conocidos =
            new Dictionary<string, (string geo, double[] T)>(StringComparer.Ordinal);
        /// <summary>
        /// The link index shared by both directions. It is written from the Revit thread (requests,
        /// change processing, sync batches) and from the DocumentChanged handler. Every comparison
        /// that decides whether to send or apply a change reads it.
        /// </summary>
        private static readonly ElementIndex _vinculos = new ElementIndex();
        /// <summary>
        /// Cola de eventos para SketchUp.
        ///
        /// La cola y <see cref="_hayEventos"/> se cambian juntas bajo el mismo candado, para que nadie se quede
        /// esperando lo que ya se entregó.
        /// </summary>
        private static readonly List<(long seq, string json)> _eventos = new List<(long seq, string json)>();
        /// <summary>
        /// A one-shot signal for waiting polls. Each EncolarEvento completes the current instance
        /// and installs a fresh one, so a poll that captured the old task wakes exactly once and
        /// the next poll waits on the new one.
        /// </summary>
        private static TaskCompletionSource<bool> _hayEventos = NuevoCompletion();

        /// <summary>Ids a revisar en el próximo tic del temporizador.</summary>
        private static readonly HashSet<ElementId> _pendientes = new HashSet<ElementId>();
        /// <summary>
        /// Created on the first change and then re-armed for 200 ms on every change, so a burst of
        /// edits is processed once after it settles.
        /// </summary>
        private static System.Threading.Timer _temporizador;

        /// <summary>
        /// Newest entry first, capped at 200 entries by AnotarActividad.
        /// </summary>
        private static readonly List<EntradaActividad> _actividad = new List<EntradaActividad>();

        /// <summary>Qué se ha incluido y qué no, por elemento, para contarlo en el panel.</summary>
        private static readonly Dictionary<string, (string categoria, bool incluido, SkipReason? motivo)> _filas =
            new Dictionary<string, (string categoria, bool incluido, SkipReason? motivo)>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed like the rows for elements. Material, texture and SketchUp failure entries use
        /// prefixed keys, so they never overwrite an element's entry.
        /// </summary>
        private static readonly Dictionary<string, ElementIssue> _omisiones =
            new Dictionary<string, ElementIssue>(StringComparer.Ordinal);
        /// <summary>
        /// Only written under its own lock. The Progreso property hands out a copy.
        /// </summary>
        private static readonly ProgressInfo2 _progreso = new ProgressInfo2();
        /// <summary>
        /// 1 while a full sync runs, 0 otherwise. Only Interlocked.Exchange touches it.
        /// </summary>
        private static int _sincronizando;

        /// <summary>
        /// Meshes received from SketchUp, keyed by geometry key. They persist across requests, so a
        /// later request can name a geometry without resending its mesh. Nothing in this class
        /// clears them.
        /// </summary>
        private static readonly Dictionary<string, MeshModel> _mallas =
            new Dictionary<string, MeshModel>(StringComparer.Ordinal);

        /// <summary>
        /// The signature (colour, texture, size) each Revit material was last built from. It lives
        /// only in memory, so after a restart every SketchUp material is rebuilt once.
        /// </summary>
        private static readonly Dictionary<string, string> _firmaMaterial =
            new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Colour, texture path and size per SketchUp material name, filled by LeerMateriales.
        /// CrearMateriales reads it, and family export receives it.
        /// </summary>
        private static readonly Dictionary<string, TextureInfo> _datosMaterial =
            new Dictionary<string, TextureInfo>(StringComparer.Ordinal);

        /// <summary>Geometrías que SketchUp ya tiene. Una malla que no está aquí se manda entera, al menos una vez.</summary>
        private static readonly HashSet<string> _geosSketchup = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// SketchUp material name mapped to the signature last sent. It is cleared on every
        /// registration, so a new session receives every material again.
        /// </summary>
        private static readonly Dictionary<string, string> _materialesSketchup =
            new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// This counter and the next grow only when a material name is sent for the first time.
        /// LimpiarFilas resets both.
        /// </summary>
        private static int _materialesEnviadosTotal;
        private static int _materialesConTextura;
        /// <summary>
        /// The signature of the last levels sent. Registration resets it, so the new session gets
        /// the levels even when they have not changed.
        /// </summary>
        private static string _nivelesEnviados = StringTable.DecodedString195();
        /// <summary>
        /// Recomputed after every SketchUp request from the family keys that carry this model's
        /// prefix.
        /// </summary>
        private static int _familiasSketchup;

        // -------------------------------------------------------------------------------------------------
        // API pública
        // -------------------------------------------------------------------------------------------------

        public static event Action EstadoCambio;
        /// <summary>
        /// Raised once per activity entry, after the entry is stored and logged.
        /// </summary>
        public static event Action<EntradaActividad> Actividad;
        public static event Action ProgresoCambio;

        /// <summary>
        /// When false, full syncs return at once and Revit changes are not exported. Moves of
        /// Revit-owned objects made in SketchUp are ignored, and SketchUp deletions of Revit
        /// elements are undone by resending the element.
        /// </summary>
        public static bool RevitASketchup { get; set; } = true;
        /// <summary>
        /// Together with RevitASketchup, decides whether a SketchUp deletion of a Revit-owned
        /// element deletes it in Revit or sends it back.
        /// </summary>
        public static bool PermitirBorrarEnRevit { get; set; } = true;
        /// <summary>
        /// Passed to ElementExporter.CreateContext on every batch, so a change takes effect on the
        /// next read.
        /// </summary>
        public static ExportScope Alcance { get; set; } = ExportScope.ModeloCompleto;

        /// <summary>Si el acero y los cimientos se mandan o no. Por defecto no se mandan.</summary>
        public static bool IncluirAcero { get; set; }

        /// <summary>
        /// Si un componente de SketchUp se lleva a una familia cargable en lugar de a un DirectShape.
        /// Por defecto sí.
        /// </summary>
        public static bool ComponentesComoFamilias { get; set; } = true;

        /// <summary>
        /// True only while a server object exists and reports itself running.
        /// </summary>
        public static bool Activo => _servidor is { EnMarcha: true };
        /// <summary>Puerto TCP en el que escucha el servidor, o 0 si no está en marcha.</summary>
        public static int Puerto => _servidor?.Puerto ?? 0;

        /// <summary>
        /// Needs a running server, an open session and a heartbeat younger than 40 seconds.
        /// Example: last poll 45 seconds ago gives false even though the session value is still
        /// set.
        /// </summary>
        public static bool Conectado => Activo && _sesion != null
            && DateTime.UtcNow - _ultimoLatido < TimeSpan.FromSeconds(40);

        /// <summary>
        /// Empty until a SketchUp session registers with a title.
        /// </summary>
        public static string TituloSketchup => _tituloSketchup;
        /// <summary>
        /// Falls back to the table's default text when no valid document is linked.
        /// </summary>
        public static string TituloDocumento => _doc != null && _doc.IsValidObject ? _doc.Title : StringTable.DecodedString195();

        /// <summary>El documento donde vive el enlace, o null si no hay.</summary>
        public static Document Documento => _doc != null && _doc.IsValidObject ? _doc : null;

        /// <summary>La ventana 3D desde la que se está sincronizando.</summary>
        public static ElementId VistaId => _vistaId;

        /// <summary>
        /// This count and the next are read straight from the link index, split by which side
        /// created each object.
        /// </summary>
        public static int ObjetosSketchup => _vinculos.DeSketchup;
        public static int ObjetosRevit => _vinculos.DeRevit;
        public static int MaterialesEnviados => _materialesEnviadosTotal;

        /// <summary>Cuántos de los materiales enviados llevan textura.</summary>
        public static int MaterialesConTextura => _materialesConTextura;

        /// <summary>Familias del modelo que vienen de componentes de SketchUp.</summary>
        public static int FamiliasDeSketchup => _familiasSketchup;

        /// <summary>Fichero de conexión que la extensión de SketchUp lee para encontrar el servidor.</summary>
        public static string RutaConexion => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            StringTable.DecodedString202(), StringTable.DecodedString309(), StringTable.ResourceString2290());

        /// <summary>
        /// Lo que ha pasado, para la interfaz. Se entrega una copia para que nadie recorra la lista mientras otro
        /// hilo la está cambiando.
        /// </summary>
        public static IReadOnlyList<EntradaActividad> ActividadReciente
        {
            // Copies under the lock, so the caller can enumerate while another thread inserts.
            get { lock (_actividad) return _actividad.ToList(); }
        }

        /// <summary>Lo que está haciendo ahora mismo, para enseñarlo mientras pasa.</summary>
        public static ProgressInfo2 Progreso
        {
            // The copy is built field by field inside the lock, so a reader never sees a phase
            // from one update with counts from another.
            get
            {
                // Same lock that AvanzarProgreso and TerminarProgreso hold while writing.
                lock (_progreso)
                    return new ProgressInfo2
                    {
                        Activo = _progreso.Activo,
                        Fase = _progreso.Fase,
                        Hechos = _progreso.Hechos,
                        Total = _progreso.Total
                    };
            }
        }

        /// <summary>Qué ha entrado agrupado por categoría.</summary>
        public static List<CategoryReport> Conteos
        {
            get
            {
                // Rows are snapshotted under the lock and grouped outside it, keeping the lock
                // short.
                List<(string, bool, SkipReason?)> filas;
                lock (_filas) filas = _filas.Values.ToList();
                // Each skip reason is turned into localized text for the grouping.
                return MiscHelpers.GroupByCategory(filas, o => Lang.Get(MiscHelpers.GetReasonText(o)));
            }
        }

        /// <summary>Lo que se queda fuera y por qué.</summary>
        public static List<ElementIssue> Omisiones
        {
            get
            {
                // Returns a copy of the issues, taken under the lock.
                lock (_omisiones) return _omisiones.Values.ToList();
            }
        }

        /// <summary>
        /// With RunContinuationsAsynchronously, completing the signal inside EncolarEvento's lock
        /// never runs a waiting poll's continuation on that thread while the lock is held.
        /// </summary>
        private static TaskCompletionSource<bool> NuevoCompletion() =>
            new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        // -------------------------------------------------------------------------------------------------
        // Arranque y parada
        // -------------------------------------------------------------------------------------------------

        /// <summary>Crea el despachador al hilo de Revit y se suscribe a los cambios y cierres de documento.</summary>
        public static void InitializeApplication(ControlledApplication a)
        {
            // The dispatcher is started here, before any document event can fire, so change
            // processing and requests always have a Revit-thread queue.
            _despachador = new RevitDispatcher();
            _despachador.Iniciar();
            // DocumentChanged feeds deletions to SketchUp immediately and queues the other changes
            // for the timer.
            a.DocumentChanged += RevitAlCambiar;
            // Closing the linked document shuts the server down.
            a.DocumentClosing += RevitAlCerrar;
        }

        /// <summary>Envía trabajo al hilo de Revit y espera al resultado.</summary>
        public static Task<T> RunOnRevitAsync<T>(Func<UIApplication, T> accion) =>
            (_despachador
             ?? throw new InvalidOperationException(Lang.Get(StringTable.ResourceString2291())))
            .EjecutarAsync(accion, LimiteRevit, CancellationToken.None);

        /// <summary>
        /// Arranca el servidor sobre el documento activo, apagando primero el que hubiera.
        ///
        /// <para>
        /// <paramref name="vista"/> es la ventana 3D desde la que el usuario pidió sincronizar. Si no llega ninguna,
        /// o no es válida, se usa la activa y, si tampoco, una del documento.
        /// </para>
        /// </summary>
        public static void ConnectDocument(UIApplication a, ElementId vista)
        {
            // Family documents and the case of no open document are rejected before any state is
            // touched.
            var doc = a.ActiveUIDocument?.Document;
            if (doc == null || doc.IsFamilyDocument)
                throw new InvalidOperationException(Lang.Get(StringTable.ResourceString2292()));

            // Everything from stopping the old server to writing the connection file happens under
            // one lock, so a concurrent registration never sees a half-reset state.
            lock (Candado)
            {
                // Stopping first also clears the old session, links and pending changes.
                if (Activo) StopServer();

                _doc = doc;
                _app = a.Application;
                // The view is tried in order: the requested view, then the active 3D view, then
                // one named in the table, then the first usable one. It ends as invalid when the
                // document has no 3D view.
                _vistaId = ResolverVista(doc, vista) ?? ResolverVista(a)
                           ?? ElementId.InvalidElementId;
                // Links, rows and material caches belong to the previous document and are dropped.
                _vinculos.Clear();
                LimpiarFilas();
                MaterialConverter.ClearCaches();
                _sesion = null;
                // A new token on every connect means a connection file left by an earlier run no
                // longer matches.
                _token = RevitNuevoToken();
                var nuevo = new LocalHttpServer(_token);
                // Started before being stored in _servidor, so Activo turns true only once the
                // server is listening.
                nuevo.Start(PuertoBase);
                _servidor = nuevo;
                // Written after _servidor is assigned, because EscribirConexion reads the port
                // through Puerto, which reads _servidor.
                EscribirConexion(a);
            }

            // Logged outside the lock. Puerto now reports the port the server actually uses.
            AnotarActividad(false, string.Format(Lang.Get(StringTable.ResourceString2293()), Puerto));
            EstadoCambio?.Invoke();
        }

        /// <summary>Avisa a SketchUp, apaga el servidor y borra el fichero de conexión.</summary>
        public static void StopServer()
        {
            lock (Candado)
            {
                // When a session is open, a final event is queued before the server stops.
                if (_sesion != null)
                    EncolarEvento(JsonObjeto(w => w.WriteString(StringTable.GetCachedString912(), StringTable.GetCachedString897())));
                // From here on Activo is false, so the DocumentChanged handler ignores further
                // changes.
                _servidor?.Stop3();
                _servidor = null;
                _sesion = null;
                _doc = null;
                _vinculos.Clear();
                // Pending ids belong to the stopped link and must not be processed against a later
                // document.
                lock (_pendientes) _pendientes.Clear();
                // A failure to delete the connection file is only logged, so the stop still
                // completes.
                try
                {
                    if (File.Exists(RutaConexion)) File.Delete(RutaConexion);
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException(StringTable.DecodedString239(), StringTable.ResourceString2294(), ex);
                }
            }
            // Progress and state events are raised outside the lock, because UI handlers may read
            // other properties.
            TerminarProgreso();
            EstadoCambio?.Invoke();
        }

        /// <summary>Cambia la ventana 3D de la sincronización y, si hay alguien conectado, vuelve a enviar el modelo.</summary>
        public static void SetActiveView(ElementId a)
        {
            // The new view applies to the next CrearAjustes call.
            _vistaId = a;
            EstadoCambio?.Invoke();
            // Fire-and-forget: the sync's own flag makes a second call while one runs return at
            // once.
            if (Conectado) _ = SincronizarTodoAsync();
        }

        public static void NotifyStateChanged()
        {
            // Raises the state event, then resends the whole model in the background when a client
            // is connected.
            EstadoCambio?.Invoke();
            if (Conectado) _ = SincronizarTodoAsync();
        }

        public static void SendStatusEvent()
        {
            // Without a connected client the event would only pile up in the queue.
            if (!Conectado) return;
            EncolarEvento(JsonObjeto(w => w.WriteString(StringTable.GetCachedString912(), StringTable.GetString9051())));
        }

        /// <summary>
        /// Las ventanas 3D del documento que se pueden usar: sin plantillas y solo las que se pueden imprimir.
        /// </summary>
        public static List<View3D> ListViews3D(Document doc)
        {
            // Templates and views that cannot be printed are left out, and the result is ordered
            // by name for display.
            return new FilteredElementCollector(doc)
                .OfClass(typeof(View3D)).Cast<View3D>()
                .Where(v => !v.IsTemplate && v.CanBePrinted)
                .OrderBy(v => v.Name).ToList();
        }

        /// <summary>La ventana 3D indicada, si existe y no es plantilla.</summary>
        private static ElementId ResolverVista(Document doc, ElementId a)
        {
            // A null id or an id that is not a non-template 3D view gives null, so the caller
            // falls back to the next choice.
            var guardada = a == null ? null : doc.GetElement(a);
            if (guardada is View3D v3d && !v3d.IsTemplate) return v3d.Id;
            return null;
        }

        /// <summary>La ventana 3D activa; si no, la de nombre predeterminado; si no, la primera.</summary>
        private static ElementId ResolverVista(UIApplication a)
        {
            // Tries the active view first. It then tries a view whose name matches the table
            // entry, then the first listed view, and returns null when the document has none.
            var doc = a.ActiveUIDocument.Document;
            if (a.ActiveUIDocument.ActiveView is View3D activa && !activa.IsTemplate) return activa.Id;
            var vistas = ListViews3D(doc);
            var elegida = vistas.FirstOrDefault(v => v.Name == StringTable.GetString9052()) ?? vistas.FirstOrDefault();
            return elegida?.Id;
        }

        private static string RevitNuevoToken()
        {
            // 32 bytes from the cryptographic random generator, written out as hexadecimal through
            // BitConverter and lowercased.
            var raw = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(raw);
            return BitConverter.ToString(raw).Replace(StringTable.DecodedString177(), StringTable.DecodedString195()).ToLowerInvariant();
        }

        /// <summary>Escribe el fichero con el puerto y el token para que la extensión de SketchUp encuentre el servidor.</summary>
        private static void EscribirConexion(UIApplication a)
        {
            // The folder may not exist on the first run. CreateDirectory does nothing when it
            // already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(RutaConexion));

            // Writes the port, token, process id, Revit version number, document title and
            // protocol version. These are the values the extension needs to reach and identify
            // this server.
            var json = EscribirJson(w =>
            {
                w.WriteStartObject();
                w.WriteNumber(StringTable.GetString9057(), Puerto);
                w.WriteString(StringTable.GetString9058(), _token);
                w.WriteNumber(StringTable.GetString9059(), System.Diagnostics.Process.GetCurrentProcess().Id);
                w.WriteString(StringTable.ResourceString2297(), a.Application.VersionNumber);
                w.WriteString(StringTable.GetString9054(), _doc?.Title ?? StringTable.DecodedString195());
                w.WriteNumber(StringTable.GetString9056(), VersionProtocolo);
                w.WriteEndObject();
            });

            // UTF-8 without a byte order mark, so the file starts directly with the JSON text.
            File.WriteAllText(RutaConexion, json, new UTF8Encoding(false));
        }

        // -------------------------------------------------------------------------------------------------
        // Peticiones de SketchUp
        // -------------------------------------------------------------------------------------------------

        /// <summary>Registra a SketchUp, abre una sesión nueva y devuelve sus datos.</summary>
        internal static string ConnectSketchupSession(JsonElement cuerpo)
        {
            // A missing model id becomes empty, and an empty one rejects the registration before
            // any state changes.
            var modelo = RevitCadena(cuerpo, StringTable.ResourceString2295()) ?? StringTable.DecodedString195();
            if (modelo.Length == 0) throw new InvalidOperationException(StringTable.ResourceString2296());
            var conocidos = new Dictionary<string, (string geo, double[] T)>(StringComparer.Ordinal);

            // Each property name is an id SketchUp already holds. Its value supplies the geometry
            // key and a 16-number matrix, and a matrix of any other size is stored as null.
            if (cuerpo.TryGetProperty(StringTable.ResourceString2297(), out var cs) && cs.ValueKind == JsonValueKind.Object)
                foreach (var c in cs.EnumerateObject())
                    conocidos[c.Name] = (RevitCadena(c.Value, StringTable.ResourceString2298()) ?? StringTable.DecodedString195(),
                        RevitNumeros(c.Value, StringTable.ResourceString2299()));

            // Geometry keys SketchUp already has meshes for. Entries that are not strings are
            // skipped.
            var geos = new HashSet<string>(StringComparer.Ordinal);
            if (cuerpo.TryGetProperty(StringTable.ResourceString2300(), out var gs) && gs.ValueKind == JsonValueKind.Array)
                foreach (var gg in gs.EnumerateArray())
                    if (gg.ValueKind == JsonValueKind.String) geos.Add(gg.GetString());

            // All session state is swapped under the connection lock, so a concurrent connect or
            // stop sees either the old session or the new one.
            lock (Candado)
            {
                // A new random session value. Requests that still carry the old one are refused
                // from now on.
                _sesion = Guid.NewGuid().ToString(StringTable.GetCachedString1124());
                _modelo = modelo;
                _tituloSketchup = RevitCadena(cuerpo, StringTable.ResourceString2301()) ?? StringTable.DecodedString195();
                _conocidos = conocidos;
                _ultimoLatido = DateTime.UtcNow;

                // Events queued for an earlier session are dropped. The sequence counter is not
                // reset, so numbers stay unique across sessions.
                lock (_eventos) _eventos.Clear();
                // The known-geometry set is replaced by what this client declared, which decides
                // whether meshes are sent in full.
                lock (_geosSketchup)
                {
                    _geosSketchup.Clear();
                    _geosSketchup.UnionWith(geos);
                }
                // Clearing these two makes the next sync resend every material and the levels.
                lock (_materialesSketchup) _materialesSketchup.Clear();
                _nivelesEnviados = StringTable.DecodedString195();
            }
            // Shows the SketchUp title, or the model id when the title is empty.
            AnotarActividad(true, string.Format(Lang.Get(StringTable.ResourceString2302()), _tituloSketchup.Length > 0 ? _tituloSketchup : modelo));
            EstadoCambio?.Invoke();
            // The reply carries the session value, the current sequence number to poll from, the
            // document title, the Revit-to-SketchUp flag and the protocol version.
            return EscribirJson(w =>
            {
                w.WriteStartObject();
                w.WriteString(StringTable.ResourceString2318(), _sesion);
                w.WriteNumber(StringTable.GetString9053(), Interlocked.Read(ref _seq));
                w.WriteString(StringTable.GetString9054(), TituloDocumento);
                w.WriteBoolean(StringTable.GetString9055(), RevitASketchup);
                w.WriteNumber(StringTable.GetString9056(), VersionProtocolo);
                w.WriteEndObject();
            });
        }

        /// <summary>Cierra la sesión si todavía es la vigente.</summary>
        internal static void DisconnectSession(string sesion)
        {
            // A stale or missing session value is ignored, so an old client cannot close the
            // current session.
            if (sesion == null || sesion != _sesion) return;
            _sesion = null;
            AnotarActividad(true, Lang.Get(StringTable.ResourceString2303()));
            TerminarProgreso();
            EstadoCambio?.Invoke();
        }

        /// <summary>
        /// A null value never matches, even while no session is open.
        /// </summary>
        internal static bool IsActiveSession(string sesion) => sesion != null && sesion == _sesion;

        /// <summary>Aplica en Revit lo que manda SketchUp y, si se pidió, vuelve a enviar el modelo completo.</summary>
        internal static async Task<string> HandleRequestAsync(JsonDocument cuerpo)
        {
            // Any request counts as a heartbeat.
            _ultimoLatido = DateTime.UtcNow;
            // The whole request runs on the Revit thread. Exceptions propagate to the caller, so
            // the HTTP layer sees the failure.
            var respuesta = await RunOnRevitAsync(app => AplicarPeticion(app, cuerpo.RootElement)).ConfigureAwait(false);
            // A full request also triggers a full resend. It is not awaited, so the reply goes
            // back first.
            if (RevitBooleano(cuerpo.RootElement, StringTable.GetString1322())) _ = SincronizarTodoAsync();
            EstadoCambio?.Invoke();
            return respuesta;
        }

        /// <summary>Entrega los eventos posteriores a <paramref name="desde"/> y espera si no hay ninguno.</summary>
        internal static async Task<string> WaitForEventsAsync(long desde, CancellationToken ct)
        {
            // When the client had timed out, a poll brings it back, and the state event lets the
            // UI show it as connected again.
            var estabaConectado = Conectado;
            _ultimoLatido = DateTime.UtcNow;
            if (!estabaConectado) EstadoCambio?.Invoke();

            Task aviso;
            // The client acknowledges by passing the last sequence it handled. Example: queue 5,
            // 6, 7 and desde 6 leaves only 7. Checking the queue and capturing the signal under
            // the same lock means an event added afterwards completes exactly this task.
            lock (_eventos)
            {
                _eventos.RemoveAll(e => e.seq <= desde);
                if (_eventos.Count > 0) return RespuestaEventos();
                aviso = _hayEventos.Task;
            }
            // Waits for a new event or 15 seconds. A cancelled token ends the delay task without
            // throwing, so the method still answers.
            await Task.WhenAny(aviso, Task.Delay(EsperaEventos, ct)).ConfigureAwait(false);
            // The heartbeat is refreshed again after the wait, so a long poll does not age the
            // connection.
            _ultimoLatido = DateTime.UtcNow;
            // Answers even when nothing arrived; the reply then lists no events and repeats the
            // current sequence.
            lock (_eventos) return RespuestaEventos();
        }

        /// <summary>Los eventos de la cola que caben en una respuesta, con el número del último entregado.</summary>
        private static string RespuestaEventos()
        {
            // The first event is always included, even when it alone is over the limit, so one
            // large event cannot block the queue. Later events are added while the running total
            // of JSON string lengths stays within 12 MiB. Example: 8 MiB then 5 MiB sends only the
            // first, and the second goes out on the next poll.
            var sb = new StringBuilder(StringTable.ResourceString2304());
            long ultimo = -1;
            var bytes = 0;
            foreach (var (seq, json) in _eventos)
            {
                if (ultimo >= 0 && bytes + json.Length > MaxBytesPorRespuesta) break;
                if (ultimo >= 0) sb.Append(',');
                sb.Append(json);
                bytes += json.Length;
                ultimo = seq;
            }
            // The trailing number is the sequence of the last event included, or the current
            // counter when the queue is empty. The client sends it back as desde. Nothing is
            // removed here; the next poll removes what it acknowledges.
            sb.Append(StringTable.ResourceString2305()).Append(ultimo >= 0 ? ultimo : Interlocked.Read(ref _seq)).Append('}');
            return sb.ToString();
        }

        private static void EncolarEvento(string json)
        {
            lock (_eventos)
            {
                // The number is taken inside the queue lock, so the list always stays in ascending
                // sequence order for the pruning in WaitForEventsAsync.
                _eventos.Add((Interlocked.Increment(ref _seq), json));
                // The fresh signal is installed before the old one is completed, so a woken poll
                // that waits again waits on the new task.
                var anterior = _hayEventos;
                _hayEventos = NuevoCompletion();
                anterior.TrySetResult(true);
            }
        }

        private static void RevitAlCerrar(object sender, DocumentClosingEventArgs e)
        {
            try
            {
                // Only the linked document stops the link. Other documents closing are ignored.
                if (_doc != null && Activo && _doc.Equals(e.Document)) StopServer();
            }
            catch (Exception ex)
            {
                // Exceptions are logged instead of leaving a Revit event handler.
                ErrorLogger.LogException(StringTable.DecodedString239(), StringTable.ResourceString2306(), ex);
            }
        }

        // -------------------------------------------------------------------------------------------------
        // Filas, omisiones, progreso y actividad
        // -------------------------------------------------------------------------------------------------

        private static void LimpiarFilas()
        {
            // Rows, issues and both material counters start again from zero for a new document.
            lock (_filas) _filas.Clear();
            lock (_omisiones) _omisiones.Clear();
            _materialesConTextura = 0;
            _materialesEnviadosTotal = 0;
        }

        private static void AnotarFila(string clave, string categoria, bool incluido, SkipReason? motivo)
        {
            // A row marked included, or one without a reason, also clears any issue under the same
            // key.
            lock (_filas) _filas[clave] = (categoria, incluido, motivo);
            lock (_omisiones)
                if (incluido || !motivo.HasValue) _omisiones.Remove(clave);
        }

        private static void AnotarOmision(string clave, string nombre, string categoria, SkipReason motivo, string detalle = "")
        {
            // One issue per key; a newer one replaces the older one. An empty detail is replaced
            // by the localized text for the reason.
            lock (_omisiones)
                _omisiones[clave] = new ElementIssue
                {
                    Nombre = nombre,
                    Categoria = categoria,
                    Motivo = motivo,
                    Detalle = detalle.Length > 0 ? detalle : Lang.Get(MiscHelpers.GetReasonText(motivo))
                };
        }

        private static void QuitarOmision(string clave)
        {
            lock (_omisiones) _omisiones.Remove(clave);
        }

        private static void AvanzarProgreso(string fase, int hechos, int total)
        {
            lock (_progreso)
            {
                _progreso.Activo = true;
                _progreso.Fase = fase;
                _progreso.Hechos = hechos;
                _progreso.Total = total;
            }
            // Raised outside the lock, so a handler can read Progreso without deadlocking.
            ProgresoCambio?.Invoke();
        }

        private static void TerminarProgreso()
        {
            // Phase and counts are kept, and only the active flag drops.
            lock (_progreso) _progreso.Activo = false;
            ProgresoCambio?.Invoke();
        }

        private static void AnotarActividad(bool desdeSketchup, string texto)
        {
            var entrada = new EntradaActividad { Hora = DateTime.Now, DesdeSketchup = desdeSketchup, Texto = texto };
            lock (_actividad)
            {
                // Inserted at the front, so index 0 is always the newest entry. Once there are
                // more than 200, the oldest is removed.
                _actividad.Insert(0, entrada);
                if (_actividad.Count > 200) _actividad.RemoveAt(_actividad.Count - 1);
            }
            // Also written to the log, prefixed by direction.
            ErrorLogger.LogException(StringTable.DecodedString239(),
                (desdeSketchup ? StringTable.ResourceString2308() : StringTable.ResourceString2307()) + texto);
            // Raised outside the list lock.
            Actividad?.Invoke(entrada);
        }

        // -------------------------------------------------------------------------------------------------
        // JSON
        // -------------------------------------------------------------------------------------------------

        private static string JsonObjeto(Action<Utf8JsonWriter> cuerpo) =>
            EscribirJson(w =>
            {
                // Every event is a single JSON object whose members the caller writes.
                w.WriteStartObject();
                cuerpo(w);
                w.WriteEndObject();
            });

        private static string EscribirJson(Action<Utf8JsonWriter> escribir)
        {
            using (var ms = new MemoryStream())
            {
                // The writer is disposed, and with it flushed, before the stream is read. Reading
                // earlier could miss buffered bytes. Relaxed escaping keeps non-ASCII text such as
                // accented names unescaped.
                using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                    escribir(w);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        private static void EscribirMatriz(Utf8JsonWriter w, string nombre, double[] valores)
        {
            // Each value is rounded to 9 decimal places before it is written.
            w.WriteStartArray(nombre);
            foreach (var v in valores) w.WriteNumberValue(Math.Round(v, 9));
            w.WriteEndArray();
        }

        /// <summary>
        /// Null when the value is not an object, the property is missing or it is not a string.
        /// </summary>
        private static string RevitCadena(JsonElement e, string nombre) =>
            e.ValueKind == JsonValueKind.Object && e.TryGetProperty(nombre, out var p) && p.ValueKind == JsonValueKind.String
                ? p.GetString() : null;

        /// <summary>
        /// Only a JSON true counts. A missing property, false, a string or a number all give false.
        /// </summary>
        private static bool RevitBooleano(JsonElement e, string nombre) =>
            e.ValueKind == JsonValueKind.Object && e.TryGetProperty(nombre, out var p) && p.ValueKind == JsonValueKind.True;

        /// <summary>
        /// Missing or non-numeric values read as zero, so a material without a size gets zero width
        /// and height.
        /// </summary>
        private static double RevitNumero(JsonElement e, string nombre) =>
            e.ValueKind == JsonValueKind.Object && e.TryGetProperty(nombre, out var p) && p.ValueKind == JsonValueKind.Number
                ? p.GetDouble() : 0d;

        /// <summary>Una matriz de 16 números, o null si no viene o no tiene ese tamaño.</summary>
        private static double[] RevitNumeros(JsonElement e, string nombre)
        {
            // Anything but an array of exactly 16 items gives null. Callers then fall back to the
            // identity matrix or the stored one.
            if (!(e.ValueKind == JsonValueKind.Object && e.TryGetProperty(nombre, out var p) && p.ValueKind == JsonValueKind.Array)
                || p.GetArrayLength() != 16) return null;
            var valores = new double[16];
            var i = 0;
            foreach (var v in p.EnumerateArray()) valores[i++] = v.GetDouble();
            return valores;
        }

        // -------------------------------------------------------------------------------------------------
        // De Revit a SketchUp
        // -------------------------------------------------------------------------------------------------

        private static View3D RevitVentanaDelModelo(Document doc) =>
            doc.GetElement(_vistaId) as View3D;

        /// <summary>
        /// Rebuilt on every call from the linked view, the scope and the steel flag, so changes to
        /// these apply at the next batch.
        /// </summary>
        private static SkpImportSettings CrearAjustes(Document doc) =>
            ElementExporter.CreateContext(doc, RevitVentanaDelModelo(doc), Alcance, IncluirAcero);

        /// <summary>
        /// Envía el modelo entero a SketchUp por tandas de <see cref="LoteLectura"/> elementos y retira los vínculos
        /// de Revit que ya no se han enviado. Solo corre una a la vez.
        /// </summary>
        private static async Task SincronizarTodoAsync()
        {
            // Exchange returns the previous value. A 1 means another sync is running, and this
            // call returns without work. The finally block resets the flag.
            if (Interlocked.Exchange(ref _sincronizando, 1) == 1) return;
            try
            {
                // Returning here still runs the finally block, so the flag and progress are reset.
                if (!RevitASketchup) return;
                AvanzarProgreso(Lang.Get(StringTable.GetString9081()), 0, 0);
                // The list of elements is built once, in one call on the Revit thread.
                var ids = await RunOnRevitAsync(app => PrepararEnvioCompleto()).ConfigureAwait(false);
                var enviados = new List<string>();
                for (var i = 0; i < ids.Count; i += LoteLectura)
                {
                    // Each batch is a separate dispatcher call, leaving the Revit thread free in
                    // between. Example: 300 ids give batches of 120, 120 and 60, and progress
                    // events report 120, 240 and 300 of 300.
                    var lote = ids.Skip(i).Take(LoteLectura).ToList();
                    AvanzarProgreso(Lang.Get(StringTable.GetString9082()), i, ids.Count);
                    var leidos = await RunOnRevitAsync(app => LeerLote(lote)).ConfigureAwait(false);
                    enviados.AddRange(leidos);
                    var hechos = Math.Min(i + lote.Count, ids.Count);
                    EncolarEvento(JsonObjeto(w =>
                    {
                        w.WriteString(StringTable.GetCachedString912(), StringTable.GetCachedString907());
                        w.WriteNumber(StringTable.GetString9062(), hechos);
                        w.WriteNumber(StringTable.GetString9063(), ids.Count);
                    }));
                }
                AvanzarProgreso(Lang.Get(StringTable.GetString9082()), ids.Count, ids.Count);
                // Every id sent or found unchanged in this run is kept in a set.
                var vigentes = new HashSet<string>(enviados, StringComparer.Ordinal);
                // Links of Revit-owned elements not sent this time are dropped, for example
                // elements now outside the scope. Links created from SketchUp are left alone. This
                // runs on the Revit thread, like the other changes to the links.
                await RunOnRevitAsync(app =>
                {
                    foreach (var v in _vinculos.Todos.Where(x => !x.DeSketchup && !vigentes.Contains(x.Id)).ToList())
                        _vinculos.Remove(v.Id);
                    return true;
                }).ConfigureAwait(false);
                // The closing event lists every id that took part in this sync.
                EncolarEvento(JsonObjeto(w =>
                {
                    w.WriteString(StringTable.GetCachedString912(), StringTable.GetString9060());
                    w.WriteStartArray(StringTable.GetString9061());
                    foreach (var n in enviados) w.WriteStringValue(n);
                    w.WriteEndArray();
                }));
                var fallos = Omisiones.Count(o => o.Motivo != SkipReason.FalloEnRevit);
                AnotarActividad(false, string.Format(Lang.Get(StringTable.GetString9083()),
                    enviados.Count, _materialesEnviadosTotal, _materialesConTextura, fallos));
                EstadoCambio?.Invoke();
            }
            catch (Exception ex)
            {
                // Errors are logged and shown rather than rethrown, since no caller awaits this
                // task.
                ErrorLogger.LogWarning(StringTable.DecodedString239(), StringTable.GetString9084() + ex.Message);
                AnotarActividad(false, string.Format(Lang.Get(StringTable.ResourceString2363()), ex.Message));
            }
            finally
            {
                Interlocked.Exchange(ref _sincronizando, 0);
                TerminarProgreso();
            }
        }

        /// <summary>Prepara el envío completo: vínculos, niveles y omisiones; devuelve los elementos a enviar.</summary>
        private static List<ElementId> PrepararEnvioCompleto()
        {
            // Returns an empty list when the document is gone, which makes the sync a no-op.
            var doc = _doc;
            if (doc == null || !doc.IsValidObject) return new List<ElementId>();
            // Elements SketchUp declared at registration are linked first. EnviarGeometria then
            // finds them unchanged and does not resend their meshes.
            RecuperarConocidos(doc);
            var ajustes = CrearAjustes(doc);
            // Levels are queued before any element event.
            EnviarNiveles(ajustes);
            var omitidos = new List<(Element, SkipReason)>();
            var elementos = ElementExporter.CollectElements(ajustes, omitidos);
            // Rows restart from this collection. Issues whose keys carry the same prefix
            // RecuperarConocidos strips from known ids are removed, so only current skips remain.
            lock (_filas) _filas.Clear();
            lock (_omisiones)
            {
                foreach (var clave in _omisiones.Keys.Where(k => k.StartsWith(StringTable.ResourceString2217(), StringComparison.Ordinal)).ToList())
                    _omisiones.Remove(clave);
            }
            foreach (var (el, motivo) in omitidos)
            {
                var categoria = MiscHelpers.NormalizeWhitespace(el.Category?.Name);
                AnotarFila(ElementExporter.GetUniqueKey(el), categoria, false, motivo);
                // Steel that is switched off and elements included in another element are counted
                // as skipped rows but not listed as issues.
                if (motivo != SkipReason.AceroDesactivado && motivo != SkipReason.IncluidoEnOtro)
                    AnotarOmision(ElementExporter.GetUniqueKey(el), ElementExporter.GetDisplayName(el), categoria, motivo, StringTable.DecodedString195());
            }
            return elementos.Select(e => e.Id).ToList();
        }

        /// <summary>
        /// Runs on the Revit thread for one batch.
        /// </summary>
        private static List<string> LeerLote(List<ElementId> lote)
        {
            var doc = _doc;
            var enviados = new List<string>();
            if (doc == null || !doc.IsValidObject) return enviados;
            var ajustes = CrearAjustes(doc);
            foreach (var id in lote)
            {
                // Ids whose element has been deleted since collection are skipped.
                var el = doc.GetElement(id);
                string enviado;
                // Only elements that were not skipped add their SketchUp id, whether or not an
                // event was needed.
                if (el != null && (enviado = EnviarElemento(ajustes, el, false)) != null) enviados.Add(enviado);
            }
            return enviados;
        }

        /// <summary>Revisa los elementos que cambiaron desde el último tic del temporizador.</summary>
        private static async Task ProcesarPendientesAsync()
        {
            List<ElementId> ids;
            // Pending ids are taken and cleared under the lock, so changes that arrive during
            // processing wait for the next tick.
            lock (_pendientes)
            {
                ids = _pendientes.ToList();
                _pendientes.Clear();
            }
            // When no client is connected, the collected changes are dropped. The next full sync
            // covers them.
            if (ids.Count == 0 || !Conectado) return;
            try
            {
                // The whole change set is processed in one call on the Revit thread.
                var nombres = await RunOnRevitAsync(app => ProcesarCambios(ids)).ConfigureAwait(false);
                if (nombres.Count > 0)
                {
                    // A single name gets its own message; several give a count.
                    AnotarActividad(false, nombres.Count == 1
                        ? string.Format(Lang.Get(StringTable.GetString9079()), nombres[0])
                        : string.Format(Lang.Get(StringTable.GetString9078()), nombres.Count));
                    EstadoCambio?.Invoke();
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and the batch is dropped.
                ErrorLogger.LogWarning(StringTable.DecodedString239(), StringTable.GetString9080() + ex.Message);
            }
        }

        /// <summary>
        /// Cada vez que el modelo cambia avisa de lo borrado y anota el resto para mirarlo en el próximo tic del
        /// temporizador, fuera del evento.
        /// </summary>
        private static void RevitAlCambiar(object sender, DocumentChangedEventArgs e)
        {
            try
            {
                var doc = _doc;
                // Ignores changes while stopped or without a session, and changes to any document
                // other than the linked one.
                if (!(Activo && _sesion != null && doc != null && doc.IsValidObject) || !doc.Equals(e.GetDocument())) return;

                var borrados = new List<string>();
                // Deletions are handled right away, because the elements can no longer be read by
                // the time the timer fires. Only ids that had a link queue a removal event.
                foreach (var id in e.GetDeletedElementIds())
                {
                    var v = _vinculos.RemoveByElementId(id);
                    if (v == null) continue;
                    EncolarEvento(JsonObjeto(w =>
                    {
                        w.WriteString(StringTable.GetCachedString912(), StringTable.GetString9072());
                        w.WriteString(StringTable.GetCachedString881(), v.Id);
                    }));
                    borrados.Add(v.Nombre);
                    // The row of a deleted element is removed along with its link.
                    lock (_filas) _filas.Remove(v.Id);
                }
                if (borrados.Count > 0)
                {
                    AnotarActividad(false, borrados.Count == 1
                        ? string.Format(Lang.Get(StringTable.ResourceString2314()), borrados[0])
                        : string.Format(Lang.Get(StringTable.ResourceString2313()), 0, 0, 0, borrados.Count));
                    EstadoCambio?.Invoke();
                }

                lock (_pendientes)
                {
                    // A set is used, so an element changed repeatedly within the debounce window
                    // is processed once.
                    foreach (var id in e.GetAddedElementIds()) _pendientes.Add(id);
                    foreach (var id in e.GetModifiedElementIds()) _pendientes.Add(id);
                    if (_pendientes.Count == 0) return;
                }
                // The timer is created disabled, then armed as a 200 ms one-shot on every change.
                // Example: edits at 0, 100 and 250 ms are processed together at 450 ms.
                if (_temporizador == null)
                    _temporizador = new System.Threading.Timer(estado => { _ = ProcesarPendientesAsync(); }, null, -1, -1);
                _temporizador.Change(200, -1);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString239(), StringTable.ResourceString2315(), ex);
            }
        }

        /// <summary>
        /// Procesa los elementos cambiados: las copias de objetos de SketchUp reciben id nuevo, los movidos se
        /// comunican y los elementos propios de Revit se envían o se retiran.
        /// </summary>
        private static List<string> ProcesarCambios(List<ElementId> ids)
        {
            // Runs on the Revit thread.
            var nombres = new List<string>();
            var doc = _doc;
            if (doc == null || !doc.IsValidObject) return nombres;

            var nuevos = new List<Element>();
            var materiales = false;
            Transaction tr = null;
            try
            {
                foreach (var id in ids)
                {
                    var el = doc.GetElement(id);
                    if (el == null) continue;
                    // Any material or appearance change resends all materials SketchUp holds,
                    // after the loop.
                    if (el is Material || el is AppearanceAssetElement)
                    {
                        materiales = true;
                        continue;
                    }
                    // Elements carrying an id for this SketchUp model are handled as SketchUp
                    // objects and are never exported back as Revit elements.
                    var sid = IdSketchup(el);
                    if (sid != null)
                    {
                        var t = MatrizDe(el);
                        // Without a readable matrix, the element is skipped.
                        if (t == null) continue;
                        // The link for this id points to another element that still exists, so
                        // this element is a copy that carried the stored id along. It gets a new
                        // id, and SketchUp gets an event naming both the new and the source id
                        // with the copy's matrix.
                        if (_vinculos.TryGetById(sid, out var r) && r.ElementId != el.Id && doc.GetElement(r.ElementId) != null)
                        {
                            // The transaction is opened only when a stored id must be rewritten.
                            // Most change sets need no write.
                            if (tr == null)
                            {
                                tr = new Transaction(doc, Lang.Get(StringTable.ResourceString2316()));
                                tr.Start();
                            }
                            var nuevo = StringTable.ResourceString2317() + Guid.NewGuid().ToString(StringTable.GetCachedString1124());
                            AsignarIdSketchup(el, nuevo);
                            _vinculos.Add(new ElementRecord
                            {
                                Id = nuevo, DeSketchup = true, ElementId = el.Id, Matrix = t,
                                Geometry = r.Geometry, Mat = r.Mat, Nombre = r.Nombre
                            });
                            EncolarEvento(JsonObjeto(w =>
                            {
                                w.WriteString(StringTable.GetCachedString912(), StringTable.GetString9073());
                                w.WriteString(StringTable.GetCachedString881(), nuevo);
                                w.WriteString(StringTable.GetString9074(), sid);
                                EscribirMatriz(w, StringTable.ResourceString2299(), t);
                            }));
                            nombres.Add(r.Nombre);
                        }
                        else if (_vinculos.TryGetById(sid, out r) && r.ElementId == el.Id && !TransformMath.AreEqual(r.Matrix, t))
                        {
                            r.Matrix = t;
                            EnviarMovimiento(sid, t);
                            nombres.Add(r.Nombre);
                        }
                    }
                    else if (RevitASketchup && ElementExporter.IsExportable(el)) nuevos.Add(el);
                }
                // Commits the stored-id rewrites.
                tr?.Commit();
            }
            finally
            {
                // When an exception leaves the loop before the commit, the open transaction is
                // rolled back, so no half-written ids remain.
                if (tr != null && tr.HasStarted() && !tr.HasEnded()) tr.RollBack();
            }

            // Materials are resent before elements, so SketchUp has them when the geometry events
            // arrive.
            if (materiales && RevitASketchup) ReenviarMateriales(doc);
            if (nuevos.Count == 0 || !RevitASketchup) return nombres;

            var ajustes = CrearAjustes(doc);
            foreach (var el in nuevos)
            {
                // An element now excluded by the settings loses its link, and a removal event
                // follows if it was linked.
                if (!ElementExporter.IsIncluded(ajustes, el))
                {
                    var v = _vinculos.RemoveByElementId(el.Id);
                    if (v != null)
                        EncolarEvento(JsonObjeto(w =>
                        {
                            w.WriteString(StringTable.GetCachedString912(), StringTable.GetString9072());
                            w.WriteString(StringTable.GetCachedString881(), v.Id);
                        }));
                }
                else
                {
                    // Comparing the counter before and after shows whether any event was queued
                    // for this element, material events included. Only then is it named in the
                    // activity.
                    var antes = Interlocked.Read(ref _seq);
                    EnviarElemento(ajustes, el, false);
                    if (Interlocked.Read(ref _seq) > antes) nombres.Add(ElementExporter.GetDisplayName(el));
                }
            }
            return nombres;
        }

        /// <summary>Vuelve a mandar los materiales que SketchUp ya tiene, tras un cambio de materiales en Revit.</summary>
        private static void ReenviarMateriales(Document doc)
        {
            // Caches are cleared so edited materials are converted again instead of being served
            // from the cache.
            MaterialConverter.ClearCaches();
            List<string> nombres;
            // Only materials SketchUp already received are resent; new ones go out with the
            // elements that use them.
            lock (_materialesSketchup) nombres = _materialesSketchup.Keys.ToList();
            if (nombres.Count == 0) return;

            // Revit materials are matched by their sanitized name. When several share a name, the
            // first wins.
            var porNombre = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>()
                .GroupBy(m => MaterialConverter.SanitizeMaterialName(m))
                .ToDictionary(g => g.Key, g => g.First());
            // An empty definition holding only these material ids lets EnviarMateriales be reused.
            // Its signature check skips materials that did not change.
            var definicion = new SkpFamilyDefinition();
            foreach (var n in nombres)
                if (porNombre.TryGetValue(n, out var m)) definicion.Materiales.Add(m.Id);
            EnviarMateriales(doc, definicion);
        }

        /// <summary>
        /// Used both to name Revit materials created from SketchUp and to find them again by name.
        /// </summary>
        internal static string BuildSymbolName(string nombre) => StringTable.ResourceString2205() + MiscHelpers.SanitizeFileName(nombre);

        /// <summary>Manda los niveles a SketchUp, solo cuando cambian.</summary>
        private static void EnviarNiveles(SkpImportSettings ajustes)
        {
            // The signature is each level's name and its elevation in feet rounded to 4 decimals,
            // joined. When it equals the last one sent, nothing is queued.
            var firma = string.Join(StringTable.GetString547(),
                ajustes.Niveles.Select(n => n.Nombre + StringTable.CachedStringAt7199() + Math.Round(n.CotaPies, 4).ToString()));
            if (firma == _nivelesEnviados) return;
            _nivelesEnviados = firma;
            EncolarEvento(JsonObjeto(w =>
            {
                w.WriteString(StringTable.GetCachedString912(), StringTable.GetString9064());
                w.WriteStartArray(StringTable.GetString9064());
                foreach (var n in ajustes.Niveles)
                {
                    w.WriteStartObject();
                    w.WriteString(StringTable.GetCachedString886(), n.Nombre);
                    w.WriteString(StringTable.GetString9065(), MiscHelpers.WithHeaderPrefix(n.Nombre));
                    // Elevation is sent in inches, rounded to 4 decimals. Example: 3.5 ft gives
                    // 42.
                    w.WriteNumber(StringTable.GetString9066(), Math.Round(n.CotaPies * 12, 4));
                    w.WriteEndObject();
                }
                w.WriteEndArray();
            }));
        }

        /// <summary>Convierte un elemento de Revit y lo manda; devuelve su id en SketchUp o null si se omite.</summary>
        private static string EnviarElemento(SkpImportSettings ajustes, Element el, bool forzarMalla)
        {
            // The unique key is shared by rows and issues, so a later success clears an earlier
            // skip.
            var clave = ElementExporter.GetUniqueKey(el);
            var categoria = MiscHelpers.NormalizeWhitespace(el.Category?.Name);
            SkpFamilyDefinition definicion;
            SkipReason motivo;
            try
            {
                // Exceptions from the geometry builder are logged and recorded as a read failure,
                // so one bad element does not stop a batch.
                definicion = ElementExporter.BuildGeometry(ajustes, el, out motivo);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString239(), StringTable.ResourceString2309(), ex);
                definicion = null;
                motivo = SkipReason.FalloLectura;
            }
            // A null definition means skipped. The row and issue take the builder's reason, and no
            // id is returned.
            if (definicion == null)
            {
                AnotarFila(clave, categoria, false, motivo);
                AnotarOmision(clave, ElementExporter.GetDisplayName(el), categoria, motivo, StringTable.DecodedString195());
                return null;
            }
            AnotarFila(clave, categoria, true, null);
            QuitarOmision(clave);
            // Materials are queued ahead of the geometry event, so they come earlier in the same
            // stream.
            EnviarMateriales(el.Document, definicion);
            return EnviarGeometria(definicion, forzarMalla);
        }

        /// <summary>Manda los materiales de la geometría que hayan cambiado desde el último envío.</summary>
        private static void EnviarMateriales(Document doc, SkpFamilyDefinition definicion)
        {
            foreach (var id in definicion.Materiales)
            {
                // Ids that are not materials are skipped.
                if (!(doc.GetElement(id) is Material m)) continue;
                var s = MaterialConverter.BuildRenderMaterial(m);
                lock (_materialesSketchup)
                {
                    // A name whose last sent signature matches is skipped. A name seen for the
                    // first time also raises the totals.
                    if (_materialesSketchup.TryGetValue(s.Nombre, out var antigua) && antigua == s.Firma) continue;
                    var nuevo = !_materialesSketchup.ContainsKey(s.Nombre);
                    _materialesSketchup[s.Nombre] = s.Firma;
                    if (nuevo)
                    {
                        _materialesEnviadosTotal++;
                        if (s.Textura != null) _materialesConTextura++;
                    }
                }
                // A missing texture is recorded under a prefixed key per material name, and the
                // material is still sent.
                if (s.TexturaFaltante != null)
                    AnotarOmision(StringTable.ResourceString2310() + s.Nombre, s.Nombre, Lang.Get(StringTable.ResourceString2311()),
                        SkipReason.TexturaNoEncontrada, string.Format(Lang.Get(StringTable.ResourceString2312()), s.TexturaFaltante));
                // The event carries the colour components and, when a texture exists, its path and
                // size in inches rounded to 4 decimals.
                EncolarEvento(JsonObjeto(w =>
                {
                    w.WriteString(StringTable.GetCachedString912(), StringTable.GetString9067());
                    w.WriteString(StringTable.GetCachedString886(), s.Nombre);
                    w.WriteStartArray(StringTable.ResourceString2330());
                    foreach (var b in s.FillColor) w.WriteNumberValue(b);
                    w.WriteEndArray();
                    if (s.Textura != null)
                    {
                        w.WriteString(StringTable.ResourceString2331(), s.Textura);
                        w.WriteNumber(StringTable.ResourceString2332(), Math.Round(s.AnchoPulg, 4));
                        w.WriteNumber(StringTable.ResourceString2333(), Math.Round(s.AltoPulg, 4));
                    }
                }));
            }
        }

        /// <summary>
        /// Manda la geometría si SketchUp no la tiene o si ha cambiado; la malla solo viaja cuando SketchUp no la
        /// conoce o se pide a la fuerza.
        /// </summary>
        private static string EnviarGeometria(SkpFamilyDefinition st, bool forzarMalla)
        {
            var conocido = _vinculos.TryGetById(st.Id, out var previo);
            bool mandarMalla;
            // The mesh is sent when forced or when SketchUp does not list this geometry key.
            lock (_geosSketchup) mandarMalla = forzarMalla || !_geosSketchup.Contains(st.GeometryData);
            // A change exists when no link exists yet, or when the geometry key, matrix, name,
            // category or level differs from the link. Example: an element only moved has a known
            // key and a new matrix, so it sends an event without a mesh.
            var cambio = !(conocido && previo.Geometry == st.GeometryData && TransformMath.AreEqual(previo.Matrix, st.Transform)
                           && previo.Nombre == st.Nombre && previo.Categoria == st.Categoria)
                         || previo.Nivel != st.Nivel;
            // Nothing changed and the mesh is known, so no event is queued; the id is still
            // reported as sent.
            if (!mandarMalla && !cambio) return st.Id;

            EncolarEvento(JsonObjeto(w =>
            {
                w.WriteString(StringTable.GetCachedString912(), StringTable.GetString9068());
                w.WriteString(StringTable.GetCachedString881(), st.Id);
                w.WriteString(StringTable.GetCachedString886(), st.Nombre);
                w.WriteString(StringTable.ResourceString2336(), st.Categoria);
                w.WriteString(StringTable.GetString9065(), MiscHelpers.PrefixedCleanText(st.Categoria));
                if (st.Nivel != null) w.WriteString(StringTable.GetString9069(), st.Nivel);
                w.WriteString(StringTable.ResourceString2340(), st.Definicion);
                if (st.Tipo != null) w.WriteString(StringTable.ResourceString2342(), st.Tipo);
                EscribirMatriz(w, StringTable.ResourceString2299(), st.Transform);
                w.WriteString(StringTable.ResourceString2298(), st.GeometryData);
                if (mandarMalla)
                {
                    w.WritePropertyName(StringTable.GetString9070());
                    st.Malla.WriteJson(w);
                }
            }));
            // The key is recorded after queuing, so the next element with the same geometry, such
            // as another instance, sends no mesh.
            if (mandarMalla)
                lock (_geosSketchup) _geosSketchup.Add(st.GeometryData);
            // The link stores the values just sent, which the next comparison reads.
            _vinculos.Add(new ElementRecord
            {
                Id = st.Id, ElementId = st.ElementId, Matrix = st.Transform, Geometry = st.GeometryData,
                Nombre = st.Nombre, Categoria = st.Categoria, Nivel = st.Nivel
            });
            return st.Id;
        }

        private static void EnviarMovimiento(string id, double[] t)
        {
            // Move events carry only the id and the new matrix.
            EncolarEvento(JsonObjeto(w =>
            {
                w.WriteString(StringTable.GetCachedString912(), StringTable.GetString9071());
                w.WriteString(StringTable.GetCachedString881(), id);
                EscribirMatriz(w, StringTable.ResourceString2299(), t);
            }));
        }

        // -------------------------------------------------------------------------------------------------
        // De SketchUp a Revit
        // -------------------------------------------------------------------------------------------------

        /// <summary>
        /// Aplica en Revit una petición de SketchUp: materiales, familias, objetos creados, movidos y borrados, y los
        /// movimientos de elementos propios de Revit, todo en una transacción que silencia los avisos.
        /// </summary>
        private static string AplicarPeticion(UIApplication app, JsonElement cuerpo)
        {
            var doc = _doc;
            // A request without a valid linked document fails with the same message as connecting
            // to an invalid one.
            if (doc == null || !doc.IsValidObject) throw new InvalidOperationException(Lang.Get(StringTable.ResourceString2292()));
            // Requests from any session other than the current one are refused before anything is
            // applied.
            if (!IsActiveSession(RevitCadena(cuerpo, StringTable.ResourceString2318()))) throw new InvalidOperationException(StringTable.ResourceString2319());
            if (_app == null) _app = app.Application;

            // Meshes are cached by geometry key. A resent key overwrites the older mesh.
            if (cuerpo.TryGetProperty(StringTable.ResourceString2320(), out var mallas) && mallas.ValueKind == JsonValueKind.Object)
                foreach (var m in mallas.EnumerateObject()) _mallas[m.Name] = MeshModel.FromJson(m.Value);
            LeerMateriales(cuerpo);
            LeerFallosSketchup(cuerpo);
            // A full request means SketchUp sent its whole model. That rebuilds the links from
            // stored data and lets unlisted SketchUp objects be deleted.
            var completo = RevitBooleano(cuerpo, StringTable.GetString1322());
            var res = new SyncResult2();
            // Family files are produced before the model transaction opens. A failure is kept on
            // the entry and in FallosFamilia, and such objects later become DirectShapes when a
            // mesh exists.
            var familias = FamiliasPendientes(doc, cuerpo, completo);
            var h = 0;
            foreach (var f in familias)
            {
                AvanzarProgreso(Lang.Get(StringTable.ResourceString2321()), h++, familias.Count);
                try
                {
                    SkpFamilyHelper.ExportFamily(_app, f, f.Nombre, _datosMaterial);
                }
                catch (Exception ex)
                {
                    f.Error = ex.Message;
                    res.FallosFamilia[f.Clave] = ex.Message;
                    ErrorLogger.LogWarning(StringTable.DecodedString239(),
                        StringTable.ResourceString2322() + f.Nombre + StringTable.DecodedString180() + ex.Message);
                }
            }
            // Progress is closed only when it was opened.
            if (familias.Count > 0) TerminarProgreso();

            using (var tr = new Transaction(doc, Lang.Get(StringTable.ResourceString2323())))
            {
                var opciones = tr.GetFailureHandlingOptions();
                // The warning suppressor keeps warning dialogs from interrupting the transaction.
                // Clearing after rollback discards failure messages if it rolls back.
                opciones.SetFailuresPreprocessor(new FailureWarningsSuppressor());
                opciones.SetClearAfterRollback(true);
                tr.SetFailureHandlingOptions(opciones);
                tr.Start();

                if (completo)
                {
                    // Links come back from the ids and states stored on elements, before objects
                    // are matched.
                    RecuperarVinculos(doc);
                    RecuperarConocidos(doc);
                }
                // Materials exist before objects, so each shape can look up its material ids.
                var materiales = CrearMateriales(doc, cuerpo, res);
                // Only entries that produced a file path are loaded. A load failure is stored per
                // family key.
                foreach (var f in familias.Where(x => x.Ruta != null))
                {
                    try
                    {
                        res.Simbolos[f.Clave] = SkpFamilyHelper.LoadFamilySymbol(doc, f, f.Nombre);
                        res.Familias++;
                    }
                    catch (Exception ex)
                    {
                        res.FallosFamilia[f.Clave] = ex.Message;
                    }
                }
                // Taken after loading, so new families are included. The id set lets TipoActual
                // tell families made from SketchUp from other families.
                res.Existentes = SkpFamilyHelper.FamiliesByKey(doc);
                res.IdsFamilias = new HashSet<ElementId>(res.Existentes.Values.Select(x => x.Item1.Id));

                // Deletions are applied before creations and updates. A null id becomes empty,
                // finds no link and is ignored.
                if (cuerpo.TryGetProperty(StringTable.ResourceString2324(), out var borrados) && borrados.ValueKind == JsonValueKind.Array)
                    foreach (var b in borrados.EnumerateArray())
                        BorrarDeSketchup(doc, b.GetString() ?? StringTable.DecodedString195(), res);

                var vistos = new HashSet<string>(StringComparer.Ordinal);
                if (cuerpo.TryGetProperty(StringTable.ResourceString2325(), out var objetos) && objetos.ValueKind == JsonValueKind.Array)
                {
                    foreach (var o in objetos.EnumerateArray())
                    {
                        var id = RevitCadena(o, StringTable.GetCachedString881()) ?? StringTable.DecodedString195();
                        // The id counts as seen even if applying fails, so a failed object is not
                        // deleted as an orphan below.
                        vistos.Add(id);
                        try
                        {
                            // Each object is applied on its own. A failure is logged, listed in
                            // the reply and recorded as an issue, and the remaining objects go on.
                            AplicarObjeto(doc, o, materiales, res);
                            QuitarOmision(id);
                        }
                        catch (Exception ex)
                        {
                            ErrorLogger.LogWarning(StringTable.DecodedString239(),
                                StringTable.ResourceString2326() + id + StringTable.DecodedString180() + ex.Message);
                            res.Errores.Add((RevitCadena(o, StringTable.GetCachedString886()) ?? id) + StringTable.DecodedString180() + ex.Message);
                            AnotarOmision(id, RevitCadena(o, StringTable.GetCachedString886()) ?? id, StringTable.ResourceString2198(),
                                SkipReason.FalloEnRevit, ex.Message);
                        }
                    }
                }

                if (completo)
                {
                    // In a full request, SketchUp-made links whose id was not listed are orphans.
                    // They are unlinked, and their element is deleted when it still exists.
                    foreach (var huerfano in _vinculos.Todos.Where(x => x.DeSketchup && !vistos.Contains(x.Id)).ToList())
                    {
                        _vinculos.Remove(huerfano.Id);
                        if (doc.GetElement(huerfano.ElementId) != null)
                        {
                            doc.Delete(huerfano.ElementId);
                            res.Borrados++;
                        }
                    }
                }

                // Changes SketchUp made to Revit-owned elements are applied only while Revit is
                // sending to SketchUp.
                if (cuerpo.TryGetProperty(StringTable.ResourceString2297(), out var revit) && revit.ValueKind == JsonValueKind.Array && RevitASketchup)
                {
                    foreach (var r in revit.EnumerateArray())
                    {
                        try
                        {
                            AplicarObjetoRevit(doc, r, res);
                        }
                        catch (Exception ex)
                        {
                            res.Errores.Add(RevitCadena(r, StringTable.GetCachedString881()) + StringTable.DecodedString180() + ex.Message);
                        }
                    }
                }

                // Ids SketchUp asks to resend are sent again with the mesh forced.
                if (cuerpo.TryGetProperty(StringTable.ResourceString2327(), out var reenviar) && reenviar.ValueKind == JsonValueKind.Array)
                {
                    var ajustes = CrearAjustes(doc);
                    foreach (var r in reenviar.EnumerateArray())
                        if (_vinculos.TryGetById(r.GetString() ?? StringTable.DecodedString195(), out var vinculo)
                            && doc.GetElement(vinculo.ElementId) is Element el)
                            EnviarElemento(ajustes, el, true);
                }

                // A commit that does not succeed throws. The using block then disposes the
                // transaction, so the request reports failure instead of success.
                if (tr.Commit() != TransactionStatus.Committed)
                    throw new InvalidOperationException(Lang.Get(StringTable.ResourceString2328()));
            }

            // Counts the family keys that start with this model's prefix.
            _familiasSketchup = SkpFamilyHelper.FamiliesByKey(doc).Keys
                .Count(k => k.StartsWith(_modelo + StringTable.DecodedString359(), StringComparison.Ordinal));
            ResumirResultado(res);
            return EscribirJson(w =>
            {
                w.WriteStartObject();
                w.WriteBoolean(StringTable.GetString9075(), true);
                w.WriteStartArray(StringTable.GetString9076());
                // Geometry keys that had no cached mesh, each listed once.
                foreach (var falta in res.Faltan.Distinct()) w.WriteStringValue(falta);
                w.WriteEndArray();
                w.WriteStartArray(StringTable.GetString9077());
                foreach (var error in res.Errores) w.WriteStringValue(error);
                w.WriteEndArray();
                w.WriteEndObject();
            });
        }

        /// <summary>Guarda color, textura y tamaño de los materiales que describe SketchUp.</summary>
        private static void LeerMateriales(JsonElement cuerpo)
        {
            if (!cuerpo.TryGetProperty(StringTable.ResourceString2329(), out var lista) || lista.ValueKind != JsonValueKind.Array) return;
            foreach (var m in lista.EnumerateArray())
            {
                // Materials without a name are skipped.
                var nombre = RevitCadena(m, StringTable.GetCachedString886()) ?? StringTable.DecodedString195();
                if (nombre.Length == 0) continue;
                var info = new TextureInfo();
                // Up to four components are read, each clamped to 0..255. Example: 300 becomes
                // 255, -5 becomes 0, and a fifth value is ignored.
                if (m.TryGetProperty(StringTable.ResourceString2330(), out var rgba) && rgba.ValueKind == JsonValueKind.Array)
                {
                    var i = 0;
                    foreach (var c in rgba.EnumerateArray())
                        if (i < 4) info.Rgba[i++] = (byte)Math.Max(0, Math.Min(255, c.GetInt32()));
                }
                var ruta = RevitCadena(m, StringTable.ResourceString2331());
                // A texture is taken only when its file exists on this machine. It is then copied
                // into the processed families folder.
                if (!string.IsNullOrEmpty(ruta) && File.Exists(ruta)) info.Textura = CopiarTextura(ruta);
                info.AnchoPulg = RevitNumero(m, StringTable.ResourceString2332());
                info.AltoPulg = RevitNumero(m, StringTable.ResourceString2333());
                // Replaces any earlier data for the same material name.
                _datosMaterial[nombre] = info;
            }
        }

        /// <summary>Anota como omisiones los objetos que SketchUp no pudo exportar.</summary>
        private static void LeerFallosSketchup(JsonElement cuerpo)
        {
            if (!cuerpo.TryGetProperty(StringTable.ResourceString2334(), out var lista) || lista.ValueKind != JsonValueKind.Array) return;
            foreach (var f in lista.EnumerateArray())
            {
                // Failures without an id are skipped. The rest are stored under a prefixed key, so
                // they never collide with element issues.
                var id = RevitCadena(f, StringTable.GetCachedString881()) ?? StringTable.DecodedString195();
                if (id.Length == 0) continue;
                AnotarOmision(StringTable.ResourceString2335() + id,
                    RevitCadena(f, StringTable.GetCachedString886()) ?? id,
                    RevitCadena(f, StringTable.ResourceString2336()) ?? StringTable.ResourceString2198(),
                    SkipReason.FalloEnSketchup,
                    RevitCadena(f, StringTable.ResourceString2337()) ?? StringTable.DecodedString195());
            }
        }

        /// <summary>Los componentes que hay que exportar como familia porque no existe o ha cambiado.</summary>
        private static List<MaterialEntry> FamiliasPendientes(Document doc, JsonElement cuerpo, bool completo)
        {
            var lista = new List<MaterialEntry>();
            // Nothing is exported as a family when the option is off, when no Revit application is
            // known yet or when the request has no object list.
            if (!ComponentesComoFamilias || _app == null
                || !cuerpo.TryGetProperty(StringTable.ResourceString2325(), out var objetos)
                || objetos.ValueKind != JsonValueKind.Array) return lista;

            var existentes = SkpFamilyHelper.FamiliesByKey(doc);
            var claves = new HashSet<string>(StringComparer.Ordinal);
            foreach (var o in objetos.EnumerateArray())
            {
                // A missing matrix counts as identity, so only the other flags decide whether this
                // object becomes a family.
                var t = RevitNumeros(o, StringTable.ResourceString2299()) ?? TransformMath.Identity();
                if (TipoDeObjeto(doc, o, t) != ElementKind2.Familia) continue;
                var geo = RevitCadena(o, StringTable.ResourceString2298()) ?? StringTable.DecodedString195();
                // Objects whose mesh is not cached cannot become a family here and are skipped.
                if (!_mallas.TryGetValue(geo, out var malla)) continue;
                var clave = ClaveFamilia(o, malla);
                // Several instances of one component share a key and are exported once.
                if (!claves.Add(clave)) continue;
                // The state joins the geometry key and the instance material. A loaded family with
                // the same state and at least one type needs no new export.
                var estado = geo + StringTable.DecodedString175() + MaterialInstancia(o, malla);
                if (existentes.TryGetValue(clave, out var previa) && previa.Item2 == estado
                    && SkpFamilyHelper.GetFirstSymbol(doc, previa.Item1) != null) continue;
                // An existing family keeps its name. A new one gets a unique name from the
                // definition name, then the object name, then a default.
                lista.Add(new MaterialEntry
                {
                    Clave = clave,
                    Estado = estado,
                    Nombre = existentes.TryGetValue(clave, out var actual)
                        ? actual.Item1.Name
                        : SkpFamilyHelper.UniqueFamilyName(doc,
                            RevitCadena(o, StringTable.ResourceString2338()) ?? RevitCadena(o, StringTable.GetCachedString886()) ?? StringTable.ResourceString2198(),
                            clave),
                    MatInstancia = MaterialInstancia(o, malla),
                    Malla = malla
                });
            }
            return lista;
        }

        /// <summary>El material de la instancia, solo si alguna parte de la malla no trae el suyo.</summary>
        private static string MaterialInstancia(JsonElement o, MeshModel malla) =>
            malla.Partes.Any(p => p.Material == null) ? RevitCadena(o, StringTable.ResourceString2339()) : null;

        private static string ClaveFamilia(JsonElement o, MeshModel malla)
        {
            // The key is the model prefix plus the definition id, or the geometry key when no
            // definition id is given.
            var clave = _modelo + StringTable.DecodedString359()
                        + (RevitCadena(o, StringTable.ResourceString2340()) ?? RevitCadena(o, StringTable.ResourceString2298()) ?? StringTable.DecodedString195());
            // Adds the instance material only when some part lacks its own. One definition painted
            // two ways then becomes two families.
            var mat = MaterialInstancia(o, malla);
            return mat == null ? clave : clave + StringTable.ResourceString2341() + mat;
        }

        /// <summary>Cómo se materializa un objeto: copia de un tipo de Revit, familia o DirectShape.</summary>
        private static ElementKind2 TipoDeObjeto(Document doc, JsonElement o, double[] t)
        {
            // A matrix that is not rigid, for example scaled or sheared, always gives a
            // DirectShape.
            if (!MiscHelpers.IsRigidTransform(t)) return ElementKind2.DirectShape;
            // A reference to a one-level-based family type already in Revit makes the object a
            // copy of that type.
            var tipo = RevitCadena(o, StringTable.ResourceString2342());
            if (tipo != null && doc.GetElement(tipo) is FamilySymbol simbolo
                && simbolo.Family.FamilyPlacementType == FamilyPlacementType.OneLevelBased)
                return ElementKind2.CopiaDeTipo;
            // Otherwise the object becomes a family only when the option is on and the object
            // carries the flag.
            return ComponentesComoFamilias && RevitBooleano(o, StringTable.ResourceString2343())
                ? ElementKind2.Familia : ElementKind2.DirectShape;
        }

        /// <summary>Reconstruye los vínculos con SketchUp a partir de lo guardado en DirectShape y familias.</summary>
        private static void RecuperarVinculos(Document doc)
        {
            // Only DirectShapes with this add-in's application id and this model's prefix are
            // considered.
            var prefijo = _modelo + StringTable.DecodedString359();
            foreach (var ds in new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).Cast<DirectShape>())
            {
                if (ds.ApplicationId != StringTable.ResourceString2219() || ds.ApplicationDataId == null
                    || !ds.ApplicationDataId.StartsWith(prefijo, StringComparison.Ordinal)) continue;
                var id = ds.ApplicationDataId.Substring(prefijo.Length);
                // The id is already linked to another element that still exists, so this
                // DirectShape is a copy. It gets a new id, written back to the element. That write
                // needs the transaction AplicarPeticion has open.
                if (_vinculos.TryGetById(id, out var previo) && previo.ElementId != ds.Id && doc.GetElement(previo.ElementId) != null)
                {
                    id = StringTable.ResourceString2317() + Guid.NewGuid().ToString(StringTable.GetCachedString1124());
                    ds.ApplicationDataId = prefijo + id;
                }
                // Geometry key and material come from the stored state; the matrix comes from the
                // element itself.
                var (geo, mat) = SchemaStorage.GetState(ds);
                _vinculos.Add(new ElementRecord
                {
                    Id = id, DeSketchup = true, ElementId = ds.Id, Matrix = SolidTessellator.GetPlaneFromElement(ds),
                    Geometry = geo, Mat = mat, Nombre = ds.Name
                });
            }

            foreach (var fi in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
            {
                // Instances without a stored key and state are not SketchUp objects and are
                // skipped.
                var guardado = SchemaStorage.GetKey(fi);
                if (!guardado.HasValue) continue;
                var (clave, estado) = guardado.Value;
                if (clave == null || estado == null || !clave.StartsWith(prefijo, StringComparison.Ordinal)) continue;
                var id = clave.Substring(prefijo.Length);
                // Copied instances get a new id, and the stored state is kept.
                if (_vinculos.TryGetById(id, out var previo) && previo.ElementId != fi.Id && doc.GetElement(previo.ElementId) != null)
                {
                    id = StringTable.ResourceString2317() + Guid.NewGuid().ToString(StringTable.GetCachedString1124());
                    SchemaStorage.SetKey(fi, prefijo + id, estado);
                }
                // The state is split at the first line break into geometry key and material. An
                // empty material becomes null. Example: a state with nothing after the break gives
                // a null material.
                var partes = estado.Split(new[] { '\n' }, 2);
                _vinculos.Add(new ElementRecord
                {
                    Id = id, DeSketchup = true, ElementId = fi.Id, Matrix = ElementExporter.GetPlacementFrame(fi),
                    Geometry = partes[0], Mat = partes.Length > 1 && partes[1].Length > 0 ? partes[1] : null, Nombre = fi.Name
                });
            }
        }

        /// <summary>Vincula los elementos de Revit que SketchUp dijo conocer al registrarse.</summary>
        private static void RecuperarConocidos(Document doc)
        {
            // Ids that already have a link are left as they are.
            foreach (var c in _conocidos)
            {
                if (_vinculos.TryGetById(c.Key, out _)) continue;
                // Ids with this prefix carry a Revit unique id after it. Any other id gives an
                // empty string and is not linked.
                var uid = c.Key.StartsWith(StringTable.ResourceString2217(), StringComparison.Ordinal)
                    ? c.Key.Substring(StringTable.ResourceString2217().Length) : StringTable.DecodedString195();
                Element el;
                // The link keeps SketchUp's matrix and geometry key. When Revit still matches
                // them, the next send finds nothing changed.
                if (uid.Length > 0 && (el = doc.GetElement(uid)) != null)
                    _vinculos.Add(new ElementRecord
                    {
                        Id = c.Key, ElementId = el.Id, Matrix = c.Value.T, Geometry = c.Value.geo,
                        Nombre = ElementExporter.GetDisplayName(el)
                    });
            }
        }

        /// <summary>Crea o reutiliza en Revit los materiales de SketchUp; devuelve su id por nombre de SketchUp.</summary>
        private static Dictionary<string, ElementId> CrearMateriales(Document doc, JsonElement cuerpo, SyncResult2 res)
        {
            var mapa = new Dictionary<string, ElementId>(StringComparer.Ordinal);
            // Without a material list there are no mappings, and parts fall back to lookup by
            // name.
            if (!cuerpo.TryGetProperty(StringTable.ResourceString2329(), out var lista) || lista.ValueKind != JsonValueKind.Array) return mapa;

            Dictionary<string, ElementId> existentes = null;
            foreach (var m in lista.EnumerateArray())
            {
                var nombre = RevitCadena(m, StringTable.GetCachedString886()) ?? StringTable.DecodedString195();
                // A SketchUp material that names a Revit material maps straight to it. The
                // sanitized-name dictionary is built only once, on first need.
                var revit = nombre.Length > 0 ? RevitCadena(m, StringTable.ResourceString2297()) : null;
                if (revit != null && revit.Length > 0)
                {
                    if (existentes == null)
                        existentes = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>()
                            .GroupBy(x => MaterialConverter.SanitizeMaterialName(x))
                            .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.Ordinal);
                    if (existentes.TryGetValue(revit, out var idRevit))
                    {
                        mapa[nombre] = idRevit;
                        continue;
                    }
                }
                // Without data from LeerMateriales, the material cannot be built and is skipped.
                if (nombre.Length == 0 || !_datosMaterial.TryGetValue(nombre, out var info)) continue;

                var nombreRevit = BuildSymbolName(nombre);
                // The signature covers colour, texture path, width and height. Any change to one
                // of them rebuilds the material.
                var firma = string.Join<byte>(StringTable.GetString516(), info.Rgba) + StringTable.GetString547() + info.Textura
                            + StringTable.GetString547() + info.AnchoPulg.ToString() + StringTable.GetString547() + info.AltoPulg.ToString();
                try
                {
                    var existente = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>()
                        .FirstOrDefault(x => string.Equals(x.Name, nombreRevit, StringComparison.OrdinalIgnoreCase));
                    // An existing material is reused only if it was built from the same signature
                    // in this run.
                    if (existente != null && _firmaMaterial.TryGetValue(nombreRevit, out var previa) && previa == firma)
                    {
                        mapa[nombre] = existente.Id;
                        continue;
                    }
                    var creado = MaterialConverter.CreateMaterial(doc, _app, nombreRevit, info.Rgba, info.Textura, info.AnchoPulg, info.AltoPulg);
                    // A name built before is counted as an updated material for the summary.
                    if (_firmaMaterial.ContainsKey(nombreRevit)) res.Materiales.Add(nombre);
                    _firmaMaterial[nombreRevit] = firma;
                    mapa[nombre] = creado.Id;
                }
                catch (Exception ex)
                {
                    // A failure is logged and recorded under a prefixed key. Parts then find no
                    // mapping for this name.
                    ErrorLogger.LogWarning(StringTable.DecodedString239(),
                        StringTable.ResourceString2344() + nombre + StringTable.DecodedString180() + ex.Message);
                    AnotarOmision(StringTable.ResourceString2345() + nombre, nombre, Lang.Get(StringTable.ResourceString2311()),
                        SkipReason.FalloEnRevit, ex.Message);
                }
            }
            return mapa;
        }

        /// <summary>Copia la textura a la carpeta de familias procesadas; si falla, se queda con la ruta original.</summary>
        private static string CopiarTextura(string ruta)
        {
            try
            {
                // Textures are gathered in one folder under the processed families root.
                var carpeta = Path.Combine(ProcessedFamiliesService.Root, StringTable.ResourceString2346(), StringTable.DecodedString239());
                Directory.CreateDirectory(carpeta);
                var destino = Path.Combine(carpeta, Path.GetFileName(ruta));
                // No copy is made when the source already is the destination, compared as full
                // paths ignoring case. An existing file with the same name is overwritten.
                if (!string.Equals(Path.GetFullPath(ruta), Path.GetFullPath(destino), StringComparison.OrdinalIgnoreCase))
                    File.Copy(ruta, destino, true);
                return destino;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString239(), StringTable.ResourceString2347(), ex);
                // Any failure keeps the original path, so the material still points to a file.
                return ruta;
            }
        }

        /// <summary>
        /// Borra en Revit lo que se borró en SketchUp. Un elemento propio de Revit solo se borra si está permitido;
        /// si no, se le vuelve a mandar a SketchUp.
        /// </summary>
        private static void BorrarDeSketchup(Document doc, string id, SyncResult2 res)
        {
            // Ids without a link are ignored.
            if (!_vinculos.TryGetById(id, out var v)) return;
            var el = doc.GetElement(v.ElementId);
            // A Revit-owned element whose deletion is not allowed is resent with its mesh, so
            // SketchUp gets it back. The activity records that.
            if (!v.DeSketchup && (!RevitASketchup || !PermitirBorrarEnRevit))
            {
                if (el != null) EnviarElemento(CrearAjustes(doc), el, true);
                AnotarActividad(true, string.Format(Lang.Get(StringTable.ResourceString2348()), v.Nombre));
                return;
            }

            // The link is removed first. An element already gone in Revit needs nothing more.
            _vinculos.Remove(id);
            if (el == null) return;
            try
            {
                // A pinned Revit-owned element is refused through the same failure path as a
                // failed delete.
                if (el.Pinned && !v.DeSketchup) throw new InvalidOperationException(Lang.Get(StringTable.ResourceString2349()));
                doc.Delete(v.ElementId);
                res.Borrados++;
                if (res.Unico == null) res.Unico = string.Format(Lang.Get(StringTable.ResourceString2314()), v.Nombre);
            }
            catch (Exception ex)
            {
                // When deletion fails, the link is restored and the element is resent, so SketchUp
                // shows it again.
                res.Errores.Add(v.Nombre + StringTable.DecodedString180() + ex.Message);
                _vinculos.Add(v);
                EnviarElemento(CrearAjustes(doc), el, true);
            }
        }

        /// <summary>El id de SketchUp guardado en el elemento, o null si no viene de SketchUp.</summary>
        private static string IdSketchup(Element el)
        {
            var prefijo = _modelo + StringTable.DecodedString359();
            string guardado;
            // DirectShapes keep the id in their application data; family instances keep it in
            // stored key data.
            if (el is DirectShape ds && ds.ApplicationId == StringTable.ResourceString2219()) guardado = ds.ApplicationDataId;
            else if (el is FamilyInstance) guardado = SchemaStorage.GetKey(el)?.Item1;
            else guardado = null;
            // Only ids carrying this model's prefix count; the prefix is removed from the result.
            return guardado != null && guardado.StartsWith(prefijo, StringComparison.Ordinal)
                ? guardado.Substring(prefijo.Length) : null;
        }

        private static void AsignarIdSketchup(Element el, string id)
        {
            var prefijo = _modelo + StringTable.DecodedString359();
            // A DirectShape's application data is simply replaced.
            if (el is DirectShape ds)
            {
                ds.ApplicationDataId = prefijo + id;
                return;
            }
            var guardado = SchemaStorage.GetKey(el);
            // A family instance is rewritten only when it already holds a key and a state, and the
            // state is kept.
            if (guardado.HasValue && guardado.Value.Item1 != null && guardado.Value.Item2 != null)
                SchemaStorage.SetKey(el, prefijo + id, guardado.Value.Item2);
        }

        /// <summary>
        /// Family instances report their placement frame; other elements report a frame derived
        /// from their geometry.
        /// </summary>
        private static double[] MatrizDe(Element el) =>
            el is FamilyInstance ? ElementExporter.GetPlacementFrame(el) : SolidTessellator.GetPlaneFromElement(el);

        private static ElementKind2 TipoActual(Element el, SyncResult2 res)
        {
            // Only instances of families from this SketchUp model count as Familia. Other
            // instances count as type copies.
            if (el is FamilyInstance fi)
                return res.IdsFamilias.Contains(fi.Symbol.Family.Id) ? ElementKind2.Familia : ElementKind2.CopiaDeTipo;
            return ElementKind2.DirectShape;
        }

        /// <summary>
        /// Crea o actualiza en Revit un objeto que viene de SketchUp. Si ambos lados lo movieron, gana SketchUp y se
        /// anota el conflicto; si cambia la forma de materializarlo, se borra y se vuelve a crear.
        /// </summary>
        private static void AplicarObjeto(Document doc, JsonElement o, Dictionary<string, ElementId> materiales, SyncResult2 res)
        {
            var id = RevitCadena(o, StringTable.GetCachedString881()) ?? StringTable.DecodedString195();
            // Ids without the SketchUp prefix are ignored; Revit-owned objects go through
            // AplicarObjetoRevit.
            if (!id.StartsWith(StringTable.ResourceString2317(), StringComparison.Ordinal)) return;
            var t = RevitNumeros(o, StringTable.ResourceString2299()) ?? TransformMath.Identity();
            var tBase = RevitNumeros(o, StringTable.ResourceString2350());
            var geo = RevitCadena(o, StringTable.ResourceString2298()) ?? StringTable.DecodedString195();
            var mat = RevitCadena(o, StringTable.ResourceString2339());
            var nombre = MiscHelpers.SanitizeFileName(RevitCadena(o, StringTable.GetCachedString886()) ?? id);
            // The mesh may be missing. Each branch below checks for that before it needs one.
            _mallas.TryGetValue(geo, out var malla);

            // Resolves a part's material, falling back to the instance material. Misses are
            // searched by built name and cached, even as invalid, so each name is searched once
            // per request.
            Func<string, ElementId> material = parte =>
            {
                var n = parte ?? mat;
                if (n == null) return ElementId.InvalidElementId;
                if (materiales.TryGetValue(n, out var encontrado)) return encontrado;
                var m = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>()
                    .FirstOrDefault(x => x.Name == BuildSymbolName(n));
                var resultado = m?.Id ?? ElementId.InvalidElementId;
                materiales[n] = resultado;
                return resultado;
            };

            Element el = null;
            if (_vinculos.TryGetById(id, out var v) && (el = doc.GetElement(v.ElementId)) != null)
            {
                // actual is where Revit has the element now, tBase where SketchUp saw it before
                // its edit and t where SketchUp wants it.
                var actual = MatrizDe(el) ?? v.Matrix ?? t;
                var destino = t;
                // Revit moved it since the base. If SketchUp did not (t equals base), Revit wins
                // and SketchUp gets the move. Otherwise both moved: it is counted as a conflict
                // and SketchUp's matrix stays as the target. Example: base x=0, Revit x=5,
                // SketchUp x=0 gives target x=5.
                if (tBase != null && !TransformMath.AreEqual(actual, tBase))
                {
                    if (TransformMath.AreEqual(t, tBase))
                    {
                        destino = actual;
                        EnviarMovimiento(id, actual);
                    }
                    else
                    {
                        res.Conflictos++;
                        AnotarActividad(true, string.Format(Lang.Get(StringTable.ResourceString2351()), nombre, StringTable.ResourceString2198()));
                    }
                }

                var tipo = TipoDeObjeto(doc, o, destino);
                var tipoActual = TipoActual(el, res);
                // A family without a cached mesh can stay as it is when it already is that family.
                var familiaSinMalla = tipo == ElementKind2.Familia && malla == null && tipoActual == ElementKind2.Familia;
                // Otherwise a family needs a mesh and a type; without them the object falls back
                // to a DirectShape.
                if (!familiaSinMalla && tipo == ElementKind2.Familia && (malla == null || SimboloFamilia(doc, o, malla, res) == null))
                    tipo = ElementKind2.DirectShape;
                // When the kind differs from the current one, the element is deleted and
                // recreated, because one kind cannot be turned into another.
                if (tipo != tipoActual)
                {
                    _vinculos.Remove(id);
                    doc.Delete(el.Id);
                    CrearObjeto(doc, o, id, destino, geo, mat, nombre, malla, material, res);
                    return;
                }

                if (el is FamilyInstance fi)
                {
                    FamilySymbol simbolo;
                    // Switches to the family's current type when it differs, for example after a
                    // re-export.
                    if (tipo == ElementKind2.Familia && malla != null
                        && (simbolo = SimboloFamilia(doc, o, malla, res)) != null && fi.Symbol.Id != simbolo.Id)
                        fi.ChangeTypeId(simbolo.Id);
                    // When the instance cannot be aligned to the target, it is replaced by a
                    // DirectShape at the target.
                    if (!TransformMath.AreEqual(ElementExporter.GetPlacementFrame(fi), destino)
                        && !SkpFamilyHelper.AlignInstance(doc, fi, destino))
                    {
                        _vinculos.Remove(id);
                        doc.Delete(fi.Id);
                        CrearDirectShape(doc, id, destino, geo, mat, nombre, malla, material, RevitCadena(o, StringTable.ResourceString2338()), res);
                        return;
                    }
                    // A geometry or material change counts as redone, which takes precedence over
                    // counting a move.
                    if (v.Geometry != geo || v.Mat != mat)
                    {
                        res.Rehechos++;
                        if (res.Unico == null) res.Unico = string.Format(Lang.Get(StringTable.ResourceString2352()), nombre);
                    }
                    else if (!TransformMath.AreEqual(actual, destino))
                    {
                        res.Movidos++;
                        if (res.Unico == null) res.Unico = string.Format(Lang.Get(StringTable.ResourceString2353()), nombre);
                    }
                    // The stored key and state are updated, so RecuperarVinculos and
                    // FamiliasPendientes see the new geometry and material.
                    SchemaStorage.SetKey(fi, _modelo + StringTable.DecodedString359() + id, geo + StringTable.DecodedString175() + mat);
                    v.Matrix = destino;
                    v.Geometry = geo;
                    v.Mat = mat;
                    v.Nombre = nombre;
                    return;
                }

                if (el is DirectShape ds)
                {
                    // A new geometry or material rebuilds the shape at the target. Without a
                    // cached mesh, the key is reported missing and the link stays as it was.
                    var cambioForma = v.Geometry != geo || v.Mat != mat;
                    if (cambioForma)
                    {
                        if (malla == null)
                        {
                            res.Faltan.Add(geo);
                            return;
                        }
                        ds.SetShape(SolidTessellator.Tessellate(malla, destino, material, true));
                        res.Rehechos++;
                        if (res.Unico == null) res.Unico = string.Format(Lang.Get(StringTable.ResourceString2352()), nombre);
                    }
                    else if (!TransformMath.AreEqual(actual, destino))
                    {
                        // A plain move is tried as a rigid move. If that fails or lands off
                        // target, the shape is rebuilt from the mesh.
                        if (!MoverElemento(doc, ds, actual, destino))
                        {
                            if (malla == null)
                            {
                                res.Faltan.Add(geo);
                                return;
                            }
                            ds.SetShape(SolidTessellator.Tessellate(malla, destino, material, true));
                        }
                        res.Movidos++;
                        if (res.Unico == null) res.Unico = string.Format(Lang.Get(StringTable.ResourceString2353()), nombre);
                    }
                    if (ds.Name != nombre) ds.SetName(nombre);
                    // State is written only when the shape changed; a move leaves the stored
                    // geometry key valid.
                    if (cambioForma) SchemaStorage.SetState(ds, geo, mat);
                    v.Matrix = destino;
                    v.Geometry = geo;
                    v.Mat = mat;
                    v.Nombre = nombre;
                    return;
                }
            }

            // No link, or the linked element no longer exists: a new element is created.
            CrearObjeto(doc, o, id, t, geo, mat, nombre, malla, material, res);
        }

        private static bool SimboloExistente(Document doc, JsonElement o, MeshModel malla, SyncResult2 res, out FamilySymbol simbolo)
        {
            simbolo = null;
            // Without a mesh there is no family key, so no type is found.
            if (malla == null) return false;
            if (res.Existentes.TryGetValue(ClaveFamilia(o, malla), out var familia))
                simbolo = SkpFamilyHelper.GetFirstSymbol(doc, familia.Item1);
            return simbolo != null;
        }

        private static FamilySymbol SimboloFamilia(Document doc, JsonElement o, MeshModel malla, SyncResult2 res)
        {
            var clave = ClaveFamilia(o, malla);
            // Types are cached per family key for the whole request, so objects sharing a family
            // resolve it once.
            if (res.Simbolos.TryGetValue(clave, out var simbolo)) return simbolo;
            if (SimboloExistente(doc, o, malla, res, out var existente) && existente != null)
            {
                res.Simbolos[clave] = existente;
                return existente;
            }
            return null;
        }

        /// <summary>Crea el objeto como ejemplar de familia si se puede y, si no, como DirectShape.</summary>
        private static void CrearObjeto(Document doc, JsonElement o, string id, double[] t, string geo, string mat, string nombre,
            MeshModel malla, Func<string, ElementId> material, SyncResult2 res)
        {
            // The kind is decided from the request's matrix.
            var tipo = TipoDeObjeto(doc, o, t);
            FamilySymbol simbolo = null;
            if (tipo == ElementKind2.CopiaDeTipo)
                simbolo = doc.GetElement(RevitCadena(o, StringTable.ResourceString2342())) as FamilySymbol;
            else if (tipo == ElementKind2.Familia && malla != null)
            {
                simbolo = SimboloFamilia(doc, o, malla, res);
                // When the family's export or load failed, the object gets an issue with that
                // failure message and then falls back to a DirectShape below.
                if (simbolo == null && res.FallosFamilia.TryGetValue(ClaveFamilia(o, malla), out var fallo))
                    AnotarOmision(id, nombre, Lang.Get(StringTable.ResourceString2354()), SkipReason.FalloEnRevit, fallo);
            }

            if (simbolo != null)
            {
                try
                {
                    // Placement failures are only logged and fall through to the DirectShape path.
                    var fi = SkpFamilyHelper.PlaceInstance(doc, simbolo, t);
                    // Key and state are stored on the instance, so the link can be rebuilt later.
                    SchemaStorage.SetKey(fi, _modelo + StringTable.DecodedString359() + id, geo + StringTable.DecodedString175() + mat);
                    _vinculos.Add(new ElementRecord
                    {
                        Id = id, DeSketchup = true, ElementId = fi.Id, Matrix = t, Geometry = geo, Mat = mat,
                        Nombre = nombre, Def = RevitCadena(o, StringTable.ResourceString2340())
                    });
                    // Type copies and family instances are counted apart for the summary.
                    if (tipo == ElementKind2.CopiaDeTipo) res.Copias++;
                    else res.Ejemplares++;
                    res.Creados++;
                    if (res.Unico == null) res.Unico = string.Format(Lang.Get(StringTable.ResourceString2355()), nombre);
                    return;
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogWarning(StringTable.DecodedString239(),
                        StringTable.ResourceString2356() + nombre + StringTable.DecodedString180() + ex.Message);
                }
            }

            // Without a mesh nothing can be built, and the key goes into the missing list of the
            // reply.
            if (malla == null) res.Faltan.Add(geo);
            else CrearDirectShape(doc, id, t, geo, mat, nombre, malla, material, RevitCadena(o, StringTable.ResourceString2338()), res);
        }

        /// <summary>Crea el objeto como DirectShape de modelo genérico; si algo falla, lo borra.</summary>
        private static void CrearDirectShape(Document doc, string id, double[] t, string geo, string mat, string nombre,
            MeshModel malla, Func<string, ElementId> material, string definicion, SyncResult2 res)
        {
            if (malla == null)
            {
                res.Faltan.Add(geo);
                return;
            }
            // Shapes from SketchUp are always created in the generic model category.
            var categoria = new ElementId(BuiltInCategory.OST_GenericModel);
            var ds = DirectShape.CreateElement(doc, categoria);
            try
            {
                // The application id and the prefixed data id are what RecuperarVinculos and
                // IdSketchup later search for.
                ds.ApplicationId = StringTable.ResourceString2219();
                ds.ApplicationDataId = _modelo + StringTable.DecodedString359() + id;
                ds.SetShape(SolidTessellator.Tessellate(malla, t, material, true));
                ds.SetName(nombre);
                // A named type is used per definition, or per object name when there is none.
                var tipo = TipoDirectShape(doc, definicion ?? nombre, categoria);
                if (tipo != null) ds.SetTypeId(tipo);
                SchemaStorage.SetState(ds, geo, mat);
            }
            catch
            {
                // A half-built shape is deleted and the error is rethrown to the per-object
                // handler. The link is added only after every step succeeds.
                doc.Delete(ds.Id);
                throw;
            }
            _vinculos.Add(new ElementRecord
            {
                Id = id, DeSketchup = true, ElementId = ds.Id, Matrix = t, Geometry = geo, Mat = mat, Nombre = nombre
            });
            res.Creados++;
            if (res.Unico == null) res.Unico = string.Format(Lang.Get(StringTable.ResourceString2355()), nombre);
        }

        private static ElementId TipoDirectShape(Document doc, string nombre, ElementId categoria)
        {
            try
            {
                // An existing type with the same name and category is reused, otherwise one is
                // created. Any failure returns null, and the shape keeps its default type.
                var nombreTipo = StringTable.ResourceString2205() + MiscHelpers.SanitizeFileName(nombre);
                var tipo = new FilteredElementCollector(doc).OfClass(typeof(DirectShapeType)).Cast<DirectShapeType>()
                               .FirstOrDefault(x => x.Name == nombreTipo && x.Category?.Id == categoria)
                           ?? DirectShapeType.Create(doc, nombreTipo, categoria);
                return tipo.Id;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString239(), StringTable.ResourceString2357(), ex);
                return null;
            }
        }

        /// <summary>
        /// Mueve y gira el elemento de <paramref name="actual"/> a <paramref name="destino"/>, si el cambio es rígido.
        /// En un DirectShape comprueba después que quedó donde debía.
        /// </summary>
        private static bool MoverElemento(Document doc, Element el, double[] actual, double[] destino)
        {
            // A non-invertible current matrix gives false, and the caller rebuilds instead.
            var inversa = TransformMath.Invert(actual);
            if (inversa == null) return false;
            // delta is the transform that carries the current placement onto the target. A delta
            // that is not rigid cannot be done by rotating and moving, so false is returned.
            var delta = TransformMath.Multiply(destino, inversa);
            if (!TransformMath.IsRigid(delta)) return false;
            TransformMath.ToAxisAngle(delta, out var eje, out var angulo, out var traslacion);
            // Rotation is about an axis through the origin and is skipped below 1e-9. Example:
            // current at x=10 and target at x=15, unrotated, give only a move of 5.
            if (angulo > 1e-9) ElementTransformUtils.RotateElement(doc, el.Id, Line.CreateBound(XYZ.Zero, eje), angulo);
            if (!traslacion.IsZeroLength()) ElementTransformUtils.MoveElement(doc, el.Id, traslacion);
            if (el is DirectShape)
            {
                // DirectShapes are regenerated and checked against the target, because a result
                // that is off target must be rebuilt from the mesh.
                doc.Regenerate();
                return TransformMath.AreEqual(SolidTessellator.GetPlaneFromElement(el), destino);
            }
            return true;
        }

        /// <summary>
        /// Aplica a un elemento propio de Revit lo que se hizo con él en SketchUp: moverlo, o reenviarlo si hay
        /// conflicto o si SketchUp lo pide.
        /// </summary>
        private static void AplicarObjetoRevit(Document doc, JsonElement o, SyncResult2 res)
        {
            var id = RevitCadena(o, StringTable.GetCachedString881()) ?? StringTable.DecodedString195();
            // Only Revit-owned links are handled; unknown ids and SketchUp-made objects are
            // ignored.
            if (!_vinculos.TryGetById(id, out var v) || v.DeSketchup) return;
            var el = doc.GetElement(v.ElementId);
            // The element is gone in Revit: the link is dropped, and SketchUp gets a removal
            // event.
            if (el == null)
            {
                _vinculos.Remove(id);
                EncolarEvento(JsonObjeto(w =>
                {
                    w.WriteString(StringTable.GetCachedString912(), StringTable.GetString9072());
                    w.WriteString(StringTable.GetCachedString881(), id);
                }));
                return;
            }

            var t = RevitNumeros(o, StringTable.ResourceString2299());
            // Without a base from SketchUp, the last matrix recorded in the link serves as base.
            var tBase = RevitNumeros(o, StringTable.ResourceString2350()) ?? v.Matrix;
            var actual = ElementExporter.GetPlacementFrame(el);
            var ajustes = CrearAjustes(doc);
            // Acts only when SketchUp's matrix differs from the current placement.
            if (t != null && !TransformMath.AreEqual(t, actual))
            {
                // Revit also moved it since the base, so Revit wins. The conflict is counted, the
                // stored matrix is cleared and the element is resent.
                if (tBase != null && !TransformMath.AreEqual(actual, tBase))
                {
                    res.Conflictos++;
                    AnotarActividad(true, string.Format(Lang.Get(StringTable.ResourceString2351()), v.Nombre, StringTable.GetString670()));
                    v.Matrix = null;
                    EnviarElemento(ajustes, el, false);
                }
                else
                {
                    var movido = false;
                    try
                    {
                        // Pinned elements are not moved. A thrown error is recorded, and the
                        // element is then treated as not moved.
                        movido = !el.Pinned && MoverElemento(doc, el, actual, t);
                    }
                    catch (Exception ex)
                    {
                        res.Errores.Add(v.Nombre + StringTable.DecodedString180() + ex.Message);
                    }
                    // After a successful move, the link takes SketchUp's matrix and the move is
                    // counted as a Revit move.
                    if (movido)
                    {
                        v.Matrix = t;
                        res.Revit++;
                        if (res.Unico == null) res.Unico = string.Format(Lang.Get(StringTable.ResourceString2353()), v.Nombre);
                    }
                    else
                    {
                        // A move that could not be done is reported, and the element is resent so
                        // SketchUp returns to Revit's position.
                        AnotarActividad(true, string.Format(Lang.Get(StringTable.ResourceString2358()), v.Nombre));
                        v.Matrix = null;
                        EnviarElemento(ajustes, el, false);
                    }
                }
            }
            if (RevitBooleano(o, StringTable.ResourceString2359()))
            {
                // Emptying the geometry key makes EnviarGeometria see a change, and the mesh is
                // forced. The element is therefore always resent in full.
                v.Geometry = StringTable.DecodedString195();
                EnviarElemento(ajustes, el, true);
                AnotarActividad(true, string.Format(Lang.Get(StringTable.ResourceString2360()), v.Nombre));
            }
        }

        /// <summary>Resume en la actividad lo que hizo una petición.</summary>
        private static void ResumirResultado(SyncResult2 r)
        {
            // Revit-owned moves count toward the total and are shown with the other moves.
            var total = r.Creados + r.Movidos + r.Rehechos + r.Borrados + r.Revit;
            // Only when nothing else changed is a list of rebuilt materials shown.
            if (total == 0 && r.Materiales.Count > 0)
                AnotarActividad(true, string.Format(Lang.Get(StringTable.ResourceString2361()), string.Join(StringTable.GetCachedString1145(), r.Materiales)));
            // Exactly one change shows its specific message; more show the counts.
            if (total == 1 && r.Unico != null) AnotarActividad(true, r.Unico);
            else if (total > 1)
                AnotarActividad(true, string.Format(Lang.Get(StringTable.ResourceString2313()), r.Creados, r.Movidos + r.Revit, r.Rehechos, r.Borrados));
            // The family line appears when families were loaded or more than one instance or copy
            // was placed.
            if (r.Familias > 0 || r.Ejemplares + r.Copias > 1)
                AnotarActividad(true, string.Format(Lang.Get(StringTable.ResourceString2362()), r.Familias, r.Ejemplares, r.Copias));
            // At most three errors and two distinct family failures reach the activity list, so
            // one request cannot flood it.
            foreach (var e in r.Errores.Take(3))
                AnotarActividad(true, string.Format(Lang.Get(StringTable.ResourceString2363()), e));
            foreach (var f in r.FallosFamilia.Values.Distinct().Take(2))
                AnotarActividad(true, string.Format(Lang.Get(StringTable.ResourceString2363()), f));
        }

        // -------------------------------------------------------------------------------------------------
        // Tipos auxiliares
        // -------------------------------------------------------------------------------------------------

        /// <summary>Borra los avisos para que no abran el diálogo de Revit durante la transacción.</summary>
        private sealed class FailureWarningsSuppressor : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor a)
            {
                // Only warnings are deleted. Errors stay for Revit's own handling, which can still
                // make the commit fail.
                foreach (var f in a.GetFailureMessages())
                    if (f.GetSeverity() == FailureSeverity.Warning) a.DeleteWarning(f);
                return FailureProcessingResult.Continue;
            }
        }

        /// <summary>Lo que ha hecho una petición de SketchUp.</summary>
        private sealed class SyncResult2
        {
            /// <summary>
            /// Created, moved, redone and deleted count SketchUp objects. Revit counts Revit-owned
            /// elements moved from SketchUp.
            /// </summary>
            public int Creados;
            public int Movidos;
            public int Rehechos;
            public int Borrados;
            public int Revit;
            public int Conflictos;
            public int Familias;
            public int Ejemplares;
            public int Copias;
            /// <summary>
            /// The message for the first change. It is shown only when the request made exactly one
            /// change.
            /// </summary>
            public string Unico;
            /// <summary>
            /// Names of SketchUp materials whose Revit material was rebuilt.
            /// </summary>
            public readonly List<string> Materiales = new List<string>();
            /// <summary>
            /// Geometry keys that had no cached mesh, returned to SketchUp in the reply.
            /// </summary>
            public readonly List<string> Faltan = new List<string>();
            public readonly List<string> Errores = new List<string>();
            /// <summary>
            /// Family key mapped to the type to place, filled by loading and by lookups.
            /// </summary>
            public readonly Dictionary<string, FamilySymbol> Simbolos = new Dictionary<string, FamilySymbol>(StringComparer.Ordinal);
            /// <summary>
            /// Family key mapped to the export or load failure message.
            /// </summary>
            public readonly Dictionary<string, string> FallosFamilia = new Dictionary<string, string>(StringComparer.Ordinal);
            /// <summary>
            /// Family key mapped to the family and its stored state, as read after loading.
            /// </summary>
            public Dictionary<string, (Family, string)> Existentes = new Dictionary<string, (Family, string)>(StringComparer.Ordinal);
            public HashSet<ElementId> IdsFamilias = new HashSet<ElementId>();
        }

        private enum ElementKind2
        {
            /// <summary>
            /// The three ways a SketchUp object can exist in Revit, as chosen by TipoDeObjeto and
            /// read back by TipoActual.
            /// </summary>
            DirectShape = 0,
            Familia = 1,
            CopiaDeTipo = 2,
        }
    }
}
