/*
 * Builds timber wall formwork as DirectShape pieces inside one Revit transaction, started through
 * an external event so the model is edited in a valid API context. EjecutarEncofrado stores the
 * document, the wall contexts and the parsed parameters, claims a busy flag and raises the event.
 * Execute then runs the pressure design, turns each wall into a WallRef (height range, centred
 * axis, straight segments, opening boxes) and builds boards, wales, studs, ties, braces or stakes,
 * and end caps from it. Every solid goes through the shared EncofradoWriter, which trims against
 * the model, resolves collisions, replaces earlier pieces and commits. All geometry is in feet;
 * ParametrosMuro converts the panel's inches, metres and centimetres once, and per-wall state such
 * as _hayTerreno must be set before the brace builders read it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MelmeBex.Localization;
using MelmeBex.Models.Encofra.Diseno;
using MelmeBex.Services;
using ae = MelmeBex.Services.MetricsService;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace MelmeBex.Helpers.Encofra
{
    /// <summary>
    /// ExternalEventHandler para aplicar encofrado a MUROS.
    /// </summary>
    public class ApplyEncofradoMuroEventHandler : IExternalEventHandler
    {
        private const string LOG_PREFIX = "[Encofra - Muro Handler]";
        /// <summary>
        /// Single transaction name for the whole selection, so every piece created, trimmed or
        /// replaced in one run is undone as one step.
        /// </summary>
        private const string TRANSACTION_NAME = "Encofrado Muro Enterprise";

        // Tolerancia única del procesador de muros (coordenadas en pies)
        private const double TOL = 0.0001;

        /// <summary>Tope de teselas por muro curvo: 96 → a lo sumo 97 vértices.</summary>
        private const int MAX_CURVE_SEGMENTS = 96;

        /// <summary>Tamaño mínimo de referencia de un tramo (0,3 ft).</summary>
        private const double MIN_SEGMENT_LEN_FT = 0.3;

        /// <summary>
        /// Set once through SetExternalEvent; while it is null, EjecutarEncofrado cannot defer the
        /// work and reports an internal error instead.
        /// </summary>
        private ExternalEvent?                 _externalEvent;
        /// <summary>
        /// Document and contexts are captured by EjecutarEncofrado and read later by Execute;
        /// nothing clears them after a run.
        /// </summary>
        private Document?                      _document;
        private List<LinkedElementContext>?    _wallContexts;
        /// <summary>
        /// Parsed once per request; AplicarDisenoACI may overwrite its spacing fields in place, so
        /// every later step of the same run sees the design values.
        /// </summary>
        private ParametrosMuro                 _parametros;
        /// <summary>
        /// Complete mode flag from EncofradoOpciones.Completo; Execute hands its negation to the
        /// writer as RespetarModelo.
        /// </summary>
        private bool                           _completo;
        /// <summary>
        /// Assigned at the start of each Execute and passed to the writer for every shape it
        /// creates.
        /// </summary>
        private ElementId                      _categoryId;
        /// <summary>
        /// Timber material, resolved inside the transaction on each run; it is also the fallback
        /// behind MaterialAcero.
        /// </summary>
        private ElementId                      _materialId       = ElementId.InvalidElementId;
        /// <summary>
        /// Steel parts (tie rods, cones, washers, nails) use the steel material when one was
        /// resolved, otherwise the timber one.
        /// </summary>
        private ElementId MaterialAcero
            => _materialAceroId != ElementId.InvalidElementId ? _materialAceroId : _materialId;
        /// <summary>
        /// Defaults to Muro and can be changed with ParaElemento; the writer and PiezasPrevias
        /// receive it to classify this run's pieces and find earlier ones.
        /// </summary>
        private ElementoEncofrado              _elemento         = ElementoEncofrado.Muro;
        private ElementId _materialAceroId = ElementId.InvalidElementId;
        /// <summary>
        /// Recomputed for each wall in ProcesarMuro before any brace is built;
        /// UsarArriostreContraTerreno reads it, so that order must hold.
        /// </summary>
        private bool                           _hayTerreno;
        /// <summary>Cota del terreno interpolada: los marcos del arriostre van sobre ella.</summary>
        private ContractDocuments.InverseDistanceInterpolator? _campoTerreno;

        /// <summary>Sustitución + blindaje + ReportBuilder comunes (EncofradoWriter).</summary>
        private EncofradoWriter _writer = null!;
        /// <summary>
        /// Timber pieces pass no material and leave the choice to the writer, which received the
        /// timber material when it was built; DSAcero differs only by passing MaterialAcero.
        /// </summary>
        private DirectShape DS(Solid s, PiezaEncofrado pieza, string? subtipo = null, DimensionesPieza? dims = null)
            => _writer.Crear(s, pieza, subtipo, dims, null);
        private DirectShape DSAcero(Solid s, PiezaEncofrado pieza, string? subtipo = null, DimensionesPieza? dims = null)
            => _writer.Crear(s, pieza, subtipo, dims, MaterialAcero);

        /// <summary>
        /// Busy flag: 1 from the moment a request is accepted until Execute finishes, 0 otherwise;
        /// it is claimed atomically with CompareExchange and released by plain assignment.
        /// </summary>
        private int                            _ocupado;

        /// <summary>
        /// Must be called with the ExternalEvent created for this handler before any
        /// EjecutarEncofrado; without it every request ends in an error notification.
        /// </summary>
        public void SetExternalEvent(ExternalEvent externalEvent)
            => _externalEvent = externalEvent;

        /// <summary>Fija el elemento de acero (muro/viga/columna) para categorizar los componentes ACI.</summary>
        public void ParaElemento(ElementoEncofrado elemento) => _elemento = elemento;

        /// <summary>
        /// Método para iniciar el proceso de encofrado con un muro (ejecuta en contexto validado)
        /// </summary>
        public void EjecutarEncofrado(
            Document document,
            List<LinkedElementContext> wallContexts,
            Dictionary<string, object> parametros)
        {
            // An empty or null selection warns and returns before the busy flag is taken, so there
            // is nothing to release on this path.
            if (document == null || wallContexts == null || !wallContexts.Any())
            {
                Services.NotificationService.Warning(
                    Lang.Get("Common_Warning"),
                    Lang.Get("Encofra_SelectAtLeastOne"),
                    Services.NotificationType.Navigation);
                return;
            }

            // Guardia alineada con EncofradoExecutor
            if (Interlocked.CompareExchange(ref _ocupado, 1, 0) != 0)
            {
                // Reached when an earlier request is still pending or running: CompareExchange
                // found the flag at 1 and left it there, so the earlier run keeps ownership.
                Services.NotificationService.Warning(
                    Lang.Get("Common_Warning"),
                    Lang.Get("Encofra_Busy"),
                    Services.NotificationType.Navigation);
                return;
            }

            // From here this call owns the flag; every exit other than a successful Raise must
            // release it, because only Execute clears it afterwards.
            try
            {
                _document = document;
                _wallContexts = wallContexts;

                // Parsing uses Convert on the dictionary values and can throw on a value of the
                // wrong kind; the catch below then releases the flag and rethrows.
                _parametros = ParametrosMuro.From(parametros);
                _completo = EncofradoOpciones.Completo(parametros);

                if (_externalEvent != null)
                {
                    // Raise only queues the request; Revit calls Execute later, which is why the
                    // inputs were stored in fields first.
                    _externalEvent.Raise();
                    EncofradoUtils.Log(LOG_PREFIX, "ExternalEvent disparado para muro");
                }
                else
                {
                    // With no event to raise, Execute will never run to clear the flag, so it is
                    // released here before reporting the error.
                    _ocupado = 0;
                    Services.NotificationService.Error(
                        Lang.Get("Common_Error"),
                        Lang.Get("Encofra_InternalEventError"),
                        Services.NotificationType.Persistent);
                }
            }
            catch
            {
                // An exception before the event was raised leaves no pending Execute, so the flag
                // is released before the exception propagates.
                _ocupado = 0;
                throw;
            }
        }

        public void EjecutarEncofrado(
            Document document,
            List<Element> selectedWalls,
            Dictionary<string, object> parametros)
        {
            // Host-model overload: null elements are dropped and each wall is wrapped as a host
            // context; a null list gives a null contexts list, which the main overload answers
            // with the selection warning.
            var contexts = selectedWalls?
                .Where(e => e != null)
                .Select(e => LinkedElementContext.FromHost(e))
                .ToList();

            EjecutarEncofrado(document, contexts, parametros);
        }

// Parámetros del encofrado para muros
        public class ParametrosMuro
        {
            // Caras encofradas: 0 = ambas, 1 = solo la exterior, 2 = solo la interior
            public int LadoEncofrado { get; set; }

            // Niveles del muro
            public double OffsetTopM { get; set; }
            /// <summary>
            /// Read in metres and stored in feet, like OffsetTopM; it lifts the bottom of boards,
            /// wales and caps above the wall base, while studs, sills and braces still start at the
            /// real base.
            /// </summary>
            public double OffsetBaseM { get; set; }

            // Tablas
            public double EspesorTablas { get; set; }
            /// <summary>
            /// Board width in feet; a face is split into whole boards and the leftover is spread
            /// over them, so real widths are at least this value unless the face is narrower than
            /// one board.
            /// </summary>
            public double AnchoTablas { get; set; }

            // Soleras
            public double EspesorSoleras { get; set; }
            public double AnchoSoleras { get; set; }
            /// <summary>
            /// Target spacing of wale levels in feet; zero yields no levels, which also removes the
            /// ties and the stud nails that depend on those levels.
            /// </summary>
            public double DistanciaSoleras { get; set; }
            /// <summary>
            /// Height of the lowest wale above the offset base, in feet.
            /// </summary>
            public double OffsetPrimeraSolera { get; set; }

            // Pies derechos
            public double EspesorPies { get; set; }
            public double AnchoPies { get; set; }
            /// <summary>
            /// Stud spacing along the axis; zero yields no studs and therefore no braces, since
            /// brace positions snap to stud positions.
            /// </summary>
            public double DistanciaPies { get; set; }

            // Tirantes (amarre entre las dos caras del muro)
            public bool ColocarTirantes { get; set; }
            public double DiametroTirante { get; set; }
            /// <summary>
            /// Target spacing of ties along the axis; tie positions are then snapped to the nearest
            /// studs.
            /// </summary>
            public double DistanciaTirantes { get; set; }

            // Puntales (estabilidad perpendicular)
            public bool ColocarPuntales { get; set; }
            public double EspesorPuntales { get; set; }
            public double AnchoPuntales { get; set; }
            /// <summary>
            /// Horizontal setback of the lowest brace foot from the stud face; each higher level
            /// steps out by a further 35 % of it.
            /// </summary>
            public double SeparacionBasePuntales { get; set; }
            /// <summary>
            /// Vertical spacing of brace levels passed to NivelesPuntal.Alturas; the automatic
            /// bracing mode also uses it as the height threshold for ground bracing.
            /// </summary>
            public double AlturaApoyoPuntales { get; set; }
            public double DistanciaPuntales { get; set; }

            /// <summary>Modo de arriostre: 0 Automático (ACI 347), 1 Contra terreno (Figura 6), 2 Escalonado (Figura 7).</summary>
            public int ModoArriostre { get; set; }

            /// <summary>Amarre del encofrado: 0 barras roscadas (Fig. 5), 1 espárrago roscado (Fig. 8), 2 alambre galvanizado (Fig. 9).</summary>
            public int TipoAmarre { get; set; }

            /// <summary>Diámetro del amarre en pies (pulgadas ÷ 12).</summary>
            public double AmarreDiam { get; set; }

            /// <summary>true: espárrago roscado; false: liso.</summary>
            public bool EsparragoRoscado { get; set; } = true;

            /// <summary>Clavado de uñas a puntales/tornapuntas (0 = sin clavos).</summary>
            public double ClavoDiam  { get; set; }
            /// <summary>
            /// Converted from inches; each nailing routine caps it by the thickness of the pieces
            /// the nail crosses.
            /// </summary>
            public double ClavoLargo { get; set; }          // hincado útil en la madera (pies)
            /// <summary>
            /// Read from centimetres under the key ClavoVueloCm and stored in feet.
            /// </summary>
            public double ClavoVuelo { get; set; }          // saliente sobre la cara

            /// <summary>Punta enterrada de la estaca (tramo de sección reducida).</summary>
            public double PuntaEstaca { get; set; }

            /// <summary>Profundidad máx. de estaca + collarín bajo el terreno; el resto aflora.</summary>
            public double EstacaEnterradaMax { get; set; }

            /// <summary>Tramo de estaca y collarín que aflora sobre el arriostre (pies).</summary>
            public double EstacaSobresale { get; set; }

            /// <summary>Datos de servicio para el diseño ACI 347R.</summary>
            public double VelocidadVaciadoMH { get; set; } = 2.0;

            /// <summary>
            /// Placement temperature in degrees Celsius, passed unchanged to the pressure design.
            /// </summary>
            public double TemperaturaC { get; set; } = 20.0;

            public double DensidadKgM3 { get; set; } = 2400.0;

            /// <summary>true: además del diseño completo se aplican las separaciones calculadas por ACI.</summary>
            public bool UsarCalculoACI { get; set; }

            /// <summary>
            /// Converts the panel dictionary to feet: section sizes arrive in inches (×1/12),
            /// distances and offsets in metres (×FT_M), and stake and nail overhangs in centimetres
            /// (÷100, then ×FT_M). Missing keys become zero or the stated default.
            /// </summary>
            public static ParametrosMuro From(System.Collections.Generic.Dictionary<string, object> d)
            {
                // A missing key reads as 0, which later switches the matching component off
                // through the TOL checks in the builders.
                double ReadDouble(string k) => d.ContainsKey(k) ? Convert.ToDouble(d[k]) : 0;
                bool ReadBool(string k) => d.ContainsKey(k) && Convert.ToBoolean(d[k]);
                double ReadDoubleOr(string k, double def) => d.ContainsKey(k) ? Convert.ToDouble(d[k]) : def;

                const double PULG = 1.0 / 12.0;
                // Feet per metre: a 2 m spacing becomes 6.56 ft, and 1 in becomes 0.0833 ft
                // through PULG.
                const double FT_M = 3.280839895013123;
                // Worked defaults: ClavoLargo 3 in becomes 0.25 ft, EstacaEnterradaMaxCm 60
                // becomes 0.6 × 3.2808 ≈ 1.97 ft. EsparragoRoscado is true when its key is absent
                // and otherwise follows the stored value.
                return new ParametrosMuro
                {
                    ModoArriostre = (int)ReadDoubleOr("ModoArriostre", 0),
                    TipoAmarre = (int)ReadDoubleOr("TipoAmarre", 0),
                    AmarreDiam = ReadDoubleOr("AmarreDiam", 0) * PULG,
                    EsparragoRoscado = !d.ContainsKey("EsparragoRoscado") || Convert.ToBoolean(d["EsparragoRoscado"]),
                    ClavoDiam = ReadDoubleOr("ClavoDiam", 0.135) * PULG,
                    ClavoLargo = ReadDoubleOr("ClavoLargo", 3.0) * PULG,
                    ClavoVuelo = ReadDoubleOr("ClavoVueloCm", 1.0) / 100.0 * FT_M,
                    PuntaEstaca = ReadDoubleOr("PuntaEstacaCm", 10) / 100.0 * FT_M,
                    EstacaEnterradaMax = ReadDoubleOr("EstacaEnterradaMaxCm", 60) / 100.0 * FT_M,
                    EstacaSobresale = ReadDoubleOr("EstacaSobresaleCm", 20) / 100.0 * FT_M,
                    UsarCalculoACI = ReadBool("UsarCalculoACI"),
                    VelocidadVaciadoMH = ReadDoubleOr("VelocidadVaciadoMH", 2.0),
                    TemperaturaC = ReadDoubleOr("TemperaturaC", 20.0),
                    DensidadKgM3 = ReadDoubleOr("DensidadKgM3", 2400.0),
                    LadoEncofrado = d.ContainsKey("LadoEncofrado") ? (int)Convert.ToDouble(d["LadoEncofrado"]) : 0,
                    OffsetTopM = ReadDouble("OffsetTopM") * FT_M,
                    OffsetBaseM = ReadDouble("OffsetBaseM") * FT_M,
                    EspesorTablas = ReadDouble("EspesorTablas") * PULG,
                    AnchoTablas = ReadDouble("AnchoTablas") * PULG,
                    EspesorSoleras = ReadDouble("EspesorSoleras") * PULG,
                    AnchoSoleras = ReadDouble("AnchoSoleras") * PULG,
                    DistanciaSoleras = ReadDouble("DistanciaSoleras") * FT_M,
                    OffsetPrimeraSolera = ReadDouble("OffsetPrimeraSolera") * FT_M,
                    EspesorPies = ReadDouble("EspesorPies") * PULG,
                    AnchoPies = ReadDouble("AnchoPies") * PULG,
                    DistanciaPies = ReadDouble("DistanciaPies") * FT_M,
                    ColocarTirantes = ReadBool("ColocarTirantes"),
                    DiametroTirante = ReadDouble("DiametroTirante") * PULG,
                    DistanciaTirantes = ReadDouble("DistanciaTirantes") * FT_M,
                    ColocarPuntales = ReadBool("ColocarPuntales"),
                    EspesorPuntales = ReadDouble("EspesorPuntales") * PULG,
                    AnchoPuntales = ReadDouble("AnchoPuntales") * PULG,
                    SeparacionBasePuntales = ReadDouble("SeparacionBasePuntales") * FT_M,
                    AlturaApoyoPuntales = ReadDouble("AlturaApoyoPuntales") * FT_M,
                    DistanciaPuntales = ReadDouble("DistanciaPuntales") * FT_M
                };
            }
        }

        /// <summary>Tramo recto del eje del muro con su sistema local.</summary>
        private class WallSeg
        {
            /// <summary>
            /// Start of the segment on the wall axis, flattened to the wall base elevation.
            /// </summary>
            public XYZ BaseCenter;
            /// <summary>
            /// Unit direction of the segment in plan.
            /// </summary>
            public XYZ Along;
            /// <summary>
            /// Unit plan normal, Along rotated 90° counter-clockwise; +Normal is the side the
            /// builders call exterior.
            /// </summary>
            public XYZ Normal;
            /// <summary>
            /// Plan length in feet; the sum over all segments is the axis parameter t used by every
            /// positioning routine.
            /// </summary>
            public double Length;
        }

        /// <summary>Geometría del muro preparada para el encofrado.</summary>
        private class WallRef
        {
            public Wall Wall;
            /// <summary>
            /// Host-coordinate base elevation, taken from the bounding box or, for host walls whose
            /// box disagrees, from level, base offset and height.
            /// </summary>
            public double ZBase;
            public double ZTop;
            public double Height;
            /// <summary>
            /// Wall width in feet, or 0.5 ft when the wall reports no width, so face offsets stay
            /// positive.
            /// </summary>
            public double Thickness;
            public double SlantAngleRad;
            public XYZ SlantTilt;
            /// <summary>
            /// Straight pieces of the axis in order, one for a line, a chord polyline for curves.
            /// </summary>
            public List<WallSeg> Segments;
            /// <summary>
            /// Axis curve after centring; null for walls without a location curve. Any curve that
            /// is not a line switches boards and wales to the curved builders.
            /// </summary>
            public Curve? Centro;
            /// <summary>
            /// Empty for linked walls, so on linked walls no board, stud or tie is ever skipped for
            /// an opening.
            /// </summary>
            public List<BoundingBoxXYZ> OpeningsBB;
        }

        /// <summary>
        /// Ejecución del evento: valida, asegura categoría y parámetros, procesa muros en una Transaction
        /// y genera el informe de piezas.
        /// </summary>
        public void Execute(UIApplication app)
        {
            using var swTotal = ae.Time();
            // ExecuteInterno has several early returns; the finally releases the busy flag on all
            // of them, exceptions included, so the next request is accepted.
            try { ExecuteInterno(app); }
            finally { _ocupado = 0; }
        }

        private void ExecuteInterno(UIApplication app)
        {
            // Guards against an Execute with no prepared input, for example a Raise after a
            // rejected request.
            if (_document == null || _wallContexts == null || !_wallContexts.Any())
                return;

            // Asegurar parámetros de proyecto (idempotente) — la marca "Encofra_Component" va en cada pieza
            bool paramsQuant = EncofradoParameters.Asegurar(_document, app);

            _categoryId = new ElementId(BuiltInCategory.OST_GenericModel);
            _campoTerreno = null;

            // One transaction for the whole selection: every piece created, trimmed and replaced
            // below commits or rolls back together.
            using var trans = new Transaction(_document, TRANSACTION_NAME);
            try
            {
                trans.Start();

                // Materials are resolved inside the started transaction on every run, before the
                // writer is built with the timber id.
                _materialId = MaterialesEncofrado.DeMadera(_document);

                _materialAceroId = MaterialesEncofrado.DeAcero(_document);
                // Writer centralizado: sustitución por firma + backups + blindaje idempotente + contexto de anfitrión
                _writer = new EncofradoWriter(_document, _elemento, _categoryId, _materialId);
                _writer.RespetarModelo = !_completo;
                _writer.Blindar(trans);
                // Missing quantity parameters do not stop the run; they only add a warning to the
                // report.
                if (!paramsQuant) _writer.Advertir(Lang.Get("Encofra_NotQuantifiable"));

                // Must run before any wall: it may replace DistanciaSoleras, DistanciaPies and
                // DistanciaTirantes, which CalcularZSoleras, CalcularPosicionesPies and
                // CrearTirantes read.
                AplicarDisenoACI();

                // Pieces from earlier runs are collected before any new piece exists, so the
                // replacement step further down removes only those and never this run's output.
                var previas  = EncofradoWriter.PiezasPrevias(_document, _elemento,
                    _wallContexts.Where(c => c?.Element is Autodesk.Revit.DB.Wall));

                // Contador local de muros procesados
                int procesados = 0;
                // Each wall is isolated: an exception is logged and the loop moves on, so one bad
                // wall does not undo the pieces already built for the others.
                foreach (var context in _wallContexts)
                {
                    // Non-wall contexts are skipped silently and are not counted as processed.
                    if (context?.Element is not Autodesk.Revit.DB.Wall wall) continue;

                    // Sets the host context on the writer for the pieces created next; it must
                    // precede ProcesarMuro for each wall.
                    _writer.ParaAnfitrion(context);
                    try
                    {
                        ProcesarMuro(wall, context.LinkTransform);
                        procesados++;
                    }
                    catch (Exception ex)
                    {
                        EncofradoUtils.Log(LOG_PREFIX, $"Error: {ex.Message}", EncofradoUtils.LogLevel.Error);
                    }
                }

                // Recorte final contra la geometría real del modelo: ningún muro ni estructura atraviesa el encofrado
                _writer.RecortarContraModelo(_wallContexts);
                // Order matters: trimming and collision resolution act on this run's pieces before
                // the old ones are removed, and the number replaced feeds the report.
                _writer.ResolverColisiones();
                int sustituidas = _writer.SustituirPrevias(previas);

                // When the writer does not confirm the transaction, the method returns without the
                // completion log or the report.
                if (!_writer.Confirmar(trans)) return;

                EncofradoUtils.Log(LOG_PREFIX, $"Completado: {_writer.Total} piezas");
                _writer.Informar(LOG_PREFIX, procesados, _wallContexts.Count, sustituidas);
            }
            catch (Exception ex)
            {
                // Only a started transaction can be rolled back; a failure before Start leaves
                // nothing to undo.
                if (trans.GetStatus() == TransactionStatus.Started)
                    trans.RollBack();

                EncofradoUtils.Log(LOG_PREFIX, $"Error: {ex.Message}", EncofradoUtils.LogLevel.Error);
                NotificationService.Error(Lang.Get("Common_Error"),
                    string.Format(Lang.Get("Encofra_GenericErrorFmt"), ex.Message),
                    NotificationType.Persistent);
            }

        }

        public string GetName() => "ApplyEncofradoMuroEventHandler";

        /// <summary>
        /// Dimensiona el encofrado del muro según ACI 347R y, si se pide, aplica las separaciones calculadas.
        /// </summary>
        private void AplicarDisenoACI()
        {
            try
            {
                // The tallest wall of the selection governs the design; an empty selection or
                // walls without height give 0 and the design is skipped.
                double hMuro = AlturaMuroGobernanteFt();
                if (hMuro <= TOL) return;

                // All inputs are in feet; the double wale and the L/360 deflection limit are fixed
                // here rather than taken from the panel.
                var entrada = new MelmeBex.Models.Encofra.Diseno.EntradaDisenoVertical
                {
                    AlturaFt = hMuro,
                    EspesorForroFt = _parametros.EspesorTablas,
                    BarroteDim1Ft = _parametros.EspesorPies,
                    BarroteDim2Ft = _parametros.AnchoPies,
                    SoleraDim1Ft = _parametros.EspesorSoleras,
                    SoleraDim2Ft = _parametros.AnchoSoleras,
                    SoleraDoble = true, RelacionDeflexion = 360.0,
                    VelocidadVaciadoMH = _parametros.VelocidadVaciadoMH,
                    TemperaturaC = _parametros.TemperaturaC,
                    DensidadKgM3 = _parametros.DensidadKgM3,
                    Forma = MelmeBex.Models.Encofra.Diseno.TipoFormaVaciado.Muro
                };

                var salida = MelmeBex.Models.Encofra.Diseno.PuenteDisenoEncofrado.Vertical(entrada);
                // The calculation memo is attached to the report in every mode, whether or not the
                // computed spacings are applied below.
                _writer.AdjuntarMemoria(salida.Memoria);
                // A failing tie check only adds a warning; the pieces are still built with the
                // current spacings.
                if (!salida.TiranteCumple)
                    _writer.Advertir(Lang.Get("Encofra_Muro_TiranteNoCumple"));

                // Opcional: la separación calculada sobreescribe el valor del panel
                if (_parametros.UsarCalculoACI)
                {
                    // Each computed spacing replaces the panel value only when it is positive, so
                    // a zero from the design keeps what the user entered.
                    if (salida.SepSolerasFt > TOL) _parametros.DistanciaSoleras = salida.SepSolerasFt;
                    if (salida.SepBarrotesFt > TOL) _parametros.DistanciaPies = salida.SepBarrotesFt;
                    if (salida.SepTirantesFt > TOL) _parametros.DistanciaTirantes = salida.SepTirantesFt;
                    EncofradoUtils.Log(LOG_PREFIX,
                        $"Modo cálculo ACI: soleras={salida.SepSolerasFt:F2}ft, pies={salida.SepBarrotesFt:F2}ft, "
                        + $"tirantes={salida.SepTirantesFt:F2}ft, p={salida.PresionKPa:F1}kPa",
                        EncofradoUtils.LogLevel.Info);
                }
            }
            catch (Exception ex)
            {
                // El cálculo es informativo: si falla, el proceso continúa con los valores del panel
                EncofradoUtils.Log(LOG_PREFIX, $"Diseño ACI omitido: {ex.Message}", EncofradoUtils.LogLevel.Warning);
            }
        }

        /// <summary>Altura del muro más alto de la selección: gobierna el dimensionado (ACI 347R).</summary>
        private double AlturaMuroGobernanteFt()
        {
            // Uses the bounding-box height of each wall, without the level-based correction
            // ConstruirWallRef applies; a wall that throws is logged and skipped.
            double h = 0;
            foreach (var c in _wallContexts)
            {
                if (c?.Element is not Autodesk.Revit.DB.Wall w) continue;
                try
                {
                    var bb = w.get_BoundingBox(null);
                    if (bb == null) continue;
                    if (c.IsLinked) bb = c.TransformBBox(bb);   // al mismo sistema que las coordenadas del propio procesado
                    double alt = bb.Max.Z - bb.Min.Z;
                    if (alt > h) h = alt;
                }
                catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Encofra", "ApplyEncofradoMuroEventHandler.AlturaMuroGobernanteFt", ex); }
            }
            return h;
        }

        /// <summary>Método principal para procesar un muro individual</summary>
        private void ProcesarMuro(Autodesk.Revit.DB.Wall wall, Transform? linkTransform = null)
        {
            string tipoElem = linkTransform != null ? "[vinculado]" : "[anfitrión]";
            EncofradoUtils.Log(LOG_PREFIX, $"Procesando muro {tipoElem}: {wall.Name} (ID: {wall.Id})", EncofradoUtils.LogLevel.Info);

            // Missing geometry ends this wall with a warning but no exception, so the caller still
            // counts it as processed.
            var wr = ConstruirWallRef(wall, linkTransform);
            if (wr == null || wr.Segments.Count == 0)
            {
                EncofradoUtils.Log(LOG_PREFIX, $"No se pudo extraer geometría del muro {wall.Id}",
                    EncofradoUtils.LogLevel.Warning);
                return;
            }

            // Cota del terreno bajo el muro (modelo anfitrión): base de los puntales con estaca
            var bbWall = new LinkedElementContext(wall, linkTransform, null)
                .TransformBBox(wall.get_BoundingBox(null));
            // Evaluated per wall from its transformed box and base elevation; _hayTerreno must be
            // set here before UsarArriostreContraTerreno reads it.
            _hayTerreno = EncofradoUtils.HayTerrenoParaEstacas(_document, wr.ZBase, bbWall);

            EncofradoUtils.Log(LOG_PREFIX,
                $"Muro: H={wr.Height:F2}ft, T={wr.Thickness:F2}ft, segs={wr.Segments.Count}, " +
                $"slant={wr.SlantAngleRad * 180 / Math.PI:F2}°, terreno={_hayTerreno}", EncofradoUtils.LogLevel.Info);

            // LadoEncofrado 0 sets both flags, 1 only exterior, 2 only interior; any other value
            // also sets both.
            bool exterior = _parametros.LadoEncofrado != 2;
            bool interior = _parametros.LadoEncofrado != 1;

            // Niveles de soleras y posiciones de pies: comunes a ambas caras
            var zSoleras = CalcularZSoleras(wr);
            // Wale levels and stud positions are computed once and shared by both faces, the end
            // caps, the ties and the braces, so all pieces line up across the wall.
            var posPies = CalcularPosicionesPies(wr);

            // Layers are offset from the axis by the thicknesses of the layers inside them: boards
            // first, then wales outside the boards, then studs outside the wales.
            if (exterior) CrearTablasDeCara(wr, true);
            if (interior) CrearTablasDeCara(wr, false);

            // Tapas laterales: sólo con tablero a ambas caras se cierran los extremos libres
            if (exterior && interior) CrearTapasLaterales(wr, wall, zSoleras);

            if (exterior) CrearSoleras(wr, zSoleras, true);
            if (interior) CrearSoleras(wr, zSoleras, false);
            if (exterior) CrearPiesDerechos(wr, posPies, zSoleras, true);
            if (interior) CrearPiesDerechos(wr, posPies, zSoleras, false);
            // Tirantes: sólo con tablero a ambas caras — ancla de amarre al otro lado del muro
            if (_parametros.ColocarTirantes && exterior && interior) CrearTirantes(wr, zSoleras, posPies);
            if (_parametros.ColocarPuntales)
            {
                // Brace positions snap to stud positions, so a wall without studs gets no braces.
                var posPuntales = CalcularPosicionesPuntales(wr, posPies);
                // Ground stakes or stepped braces are chosen once per wall and applied to each
                // braced face; sign 1 is the exterior side, −1 the interior.
                if (UsarArriostreContraTerreno(wr))
                {
                    if (_parametros.LadoEncofrado != 2) CrearEstacasLaterales(wr, posPuntales, 1);
                    if (_parametros.LadoEncofrado != 1) CrearEstacasLaterales(wr, posPuntales, -1);
                }
                else
                {
                    if (_parametros.LadoEncofrado != 2) CrearPuntalesYCunas(wr, posPuntales, 1);
                    if (_parametros.LadoEncofrado != 1) CrearPuntalesYCunas(wr, posPuntales, -1);
                }
            }

            // Solera de piso: piezas rectas a lo largo del muro al pie de cada cara
            if (exterior) CrearSoleraDePiso(wr, true);
            if (interior) CrearSoleraDePiso(wr, false);

            EncofradoUtils.Log(LOG_PREFIX, $"Muro {wall.Id} procesado", EncofradoUtils.LogLevel.Info);
        }

        // =====================================================================
        //  CONSTRUCCIÓN WALLREF
        // =====================================================================

        /// <summary>Construye WallRef para cualquier muro (recto o con slant/batter)</summary>
        private WallRef? ConstruirWallRef(Autodesk.Revit.DB.Wall wall, Transform? linkTransform = null)
        {
            bool isLinked = linkTransform != null;

            // Without a bounding box there is nothing to measure and the wall is reported as
            // unreadable by ProcesarMuro.
            var bbox = wall.get_BoundingBox(null);
            if (bbox == null) return null;

            var lc = new LinkedElementContext(wall, linkTransform, null);
            // Box corners are mapped into host coordinates so ZBase and ZTop compare directly with
            // host levels and terrain.
            var bbTransformed = lc.TransformBBox(bbox);

            double zBase = bbTransformed.Min.Z;
            double zTop = bbTransformed.Max.Z;

            // El BoundingBox del muro puede incluir remates en sus extremos: en el modelo anfitrión la altura
            // neta se toma del nivel, el desfase de base y la altura del muro.
            if (!isLinked)
            {
                try
                {
                    var pBase = wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET);
                    var pAlt  = wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
                    if (wall.LevelId != ElementId.InvalidElementId
                        && _document.GetElement(wall.LevelId) is Level nivelMuro)
                    {
                        // Net base is level elevation plus base offset; without a height parameter
                        // the box top sets the height, which then matches the box and leaves it
                        // unchanged.
                        double baseNeta = nivelMuro.Elevation + (pBase?.AsDouble() ?? 0);
                        double altParam = pAlt?.AsDouble() ?? zTop - baseNeta;
                        // The parameters override the box only when they disagree with the box top
                        // by more than 0.05 ft. Example: level 10 ft, offset 0, height 12 ft, box
                        // top 22.8 ft → range 10 to 22 ft.
                        if (altParam > TOL && Math.Abs(baseNeta + altParam - zTop) > 0.05)
                        {
                            zBase = baseNeta;
                            zTop  = baseNeta + altParam;
                        }
                    }
                }
                catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Encofra", "ApplyEncofradoMuroEventHandler.ConstruirWallRef", ex); }
            }

            double height = zTop - zBase;
            // A wall with no vertical extent has nothing to form and yields null.
            if (height < TOL) return null;

            double thickness = wall.Width;
            if (thickness < TOL) thickness = 0.5;

            // Ángulo y dirección del slant del muro
            double slantAngleRad = 0;
            XYZ slantTilt = XYZ.Zero;
            try
            {
                var slantParam = wall.get_Parameter(BuiltInParameter.WALL_SINGLE_SLANT_ANGLE_FROM_VERTICAL);
                if (slantParam != null)
                    slantAngleRad = slantParam.AsDouble();
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Encofra", "ApplyEncofradoMuroEventHandler.ConstruirWallRef", ex); }

            // Centro: de la LocationCurve; si no existe (muro de forma libre), derivar de la
            // caja envolvente del muro.
            Autodesk.Revit.DB.Curve? centro = null;
            // Walls with a location curve use it, mapped into host coordinates when linked, then
            // moved onto the true axis; others fall back to a straight axis estimated from the
            // box.
            if (wall.Location is LocationCurve lc2)
            {
                centro = isLinked ? lc2.Curve.CreateTransformed(linkTransform!) : lc2.Curve;
                // Centrar en el muro: la curva de ubicación suele ser una cara; el encofrado va sobre
                // el eje real, a mitad de espesor. Medido contra la sección del sólido del muro.
                centro = CentrarEnMuro(wall, centro, linkTransform, zBase, zTop);
            }
            // Segmentación sobre el centro real (recto → un tramo, curvo → teselación)
            var segs = new List<WallSeg>();
            // A straight axis becomes exactly one segment; arcs and other curves become a polyline
            // of chords.
            if (centro != null)
                TeselarCurva(centro, zBase, segs);
            else
            {
                var polilinea = ExtraerCenterlineDesdeSolido(wall, isLinked ? linkTransform : null);
                if (polilinea != null)
                    foreach (var trazo in polilinea) TeselarCurva(trazo, zBase, segs);
            }

            if (segs.Count == 0) return null;

            // Dirección de inclinación: la orientación del muro en planta
            if (Math.Abs(slantAngleRad) > TOL)
            {
                var orientation = wall.Orientation;
                if (isLinked)
                    orientation = linkTransform!.OfVector(orientation);

                slantTilt = new XYZ(orientation.X, orientation.Y, 0);
                if (slantTilt.GetLength() > TOL)
                    slantTilt = slantTilt.Normalize();
            }

            // Opening boxes are collected only for host walls and stay in host coordinates, the
            // same system as the segments.
            return new WallRef
            {
                Wall = wall,
                ZBase = zBase,
                ZTop = zTop,
                Height = height,
                Thickness = thickness,
                SlantAngleRad = slantAngleRad,
                SlantTilt = slantTilt,
                Segments = segs,
                Centro = centro,
                OpeningsBB = isLinked ? new List<BoundingBoxXYZ>() : ColectarOpenings(wall)
            };
        }

        /// <summary>
        /// La curva de ubicación del muro suele ser una de sus caras y no su eje. Se verifica contra la
        /// sección real del sólido del muro: una cuerda perpendicular a la curva debe atravesarlo en todo
        /// su espesor; si cuadra, la curva se desplaza al eje real.
        /// </summary>
        private Autodesk.Revit.DB.Curve CentrarEnMuro(Autodesk.Revit.DB.Wall wall, Autodesk.Revit.DB.Curve eje,
            Transform? linkTransform, double zBase, double zTop)
        {
            // Any failure while measuring keeps the original curve.
            try
            {
                // The joined solid is mapped into host coordinates for linked walls so it matches
                // the curve the caller already transformed.
                var solido = SeccionReal.SolidoUnido(wall);
                if (solido == null) return eje;
                if (linkTransform != null && !linkTransform.IsIdentity)
                    solido = SolidUtils.CreateTransformed(solido, linkTransform);

                // The test chord is laid at mid-height of the wall's vertical range.
                double zCorte = (zBase + zTop) * 0.5;
                // Normalized parameters tried in order, middle first (0.3 is the value of
                // MIN_SEGMENT_LEN_FT); a parameter is rejected when the chord there does not cross
                // the wall square to its faces.
                foreach (double parametro in new[] { 0.5, MIN_SEGMENT_LEN_FT, 0.7, 0.15, 0.85 })
                {
                    var deriv = eje.ComputeDerivatives(parametro, true);
                    var dirPlano = new XYZ(deriv.BasisX.X, deriv.BasisX.Y, 0);
                    if (dirPlano.GetLength() < TOL) continue;
                    dirPlano = dirPlano.Normalize();
                    // Left-hand plan normal at that point; the chord runs 50 ft each way along it.
                    var normal = new XYZ(-dirPlano.Y, dirPlano.X, 0);
                    var punto = new XYZ(deriv.Origin.X, deriv.Origin.Y, zCorte);

                    var cuerda = Line.CreateBound(punto - normal * 50, punto + normal * 50);
                    // Only the parts of the chord inside the solid are returned, one segment per
                    // crossing.
                    var cortes = solido.IntersectWithCurve(cuerda,
                        new SolidCurveIntersectionOptions { ResultType = SolidCurveIntersectionMode.CurveSegmentsInside });

                    // Cuerda perpendicular al muro: el tramo más cercano al punto lo atraviesa de cara a cara
                    // y su longitud es el espesor; si no, se prueba otro parámetro.
                    XYZ? mejor = null;
                    double distMejor = double.MaxValue, longMejor = 0;
                    for (int s = 0; s < cortes.SegmentCount; s++)
                    {
                        var tramo = cortes.GetCurveSegment(s);
                        var mid = (tramo.GetEndPoint(0) + tramo.GetEndPoint(1)) * 0.5;
                        double d = mid.DistanceTo(punto);
                        // The inside segment whose midpoint is closest to the sample point is
                        // taken as the wall section at that point.
                        if (d < distMejor) { distMejor = d; mejor = mid; longMejor = tramo.Length; }
                    }
                    // Accepted only if its length equals the wall width within max(0.02 ft, 5 %):
                    // for a 1 ft wall a 1.04 ft crossing passes and a 1.06 ft one does not.
                    if (mejor == null || Math.Abs(longMejor - wall.Width) > Math.Max(0.02, wall.Width * 0.05))
                        continue;       // este corte no era normal al muro; otro parámetro lo será

                    // Signed offset of the section midpoint along the normal, which is how far and
                    // to which side the curve must move; a curve lying on one face of a 1 ft wall
                    // gives about ±0.5.
                    double signo = (mejor - punto).DotProduct(normal);
                    // Within 0.001 ft the curve already is the axis and is returned unchanged.
                    if (Math.Abs(signo) < 0.001) return eje;           // ya coincide con el eje
                    EncofradoUtils.Log(LOG_PREFIX,
                        $"Línea de ubicación a {signo / 3.280839895013123:F3} m del eje del muro: se encofra sobre el eje real.");
                    // Only lines and arcs can be offset; for any other curve type Desplazar gives
                    // null and the original curve is kept.
                    return Desplazar(eje, signo) ?? eje;
                }
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Encofra", "ApplyEncofradoMuroEventHandler.CentrarEnMuro", ex); }
            return eje;                                                // no medible: la ubicación del muro
        }

        /// <summary>Desplaza la curva perpendicular a su plano (los arcos quedan concéntricos)</summary>
        private static Autodesk.Revit.DB.Curve? Desplazar(Autodesk.Revit.DB.Curve eje, double distancia)
        {
            // Point at normalized parameter f moved sideways by distancia along the same left-hand
            // plan normal CentrarEnMuro measured against; its elevation is kept.
            XYZ PuntoEnFraccion(double f)
            {
                var deriv = eje.ComputeDerivatives(f, true);
                var dir = new XYZ(deriv.BasisX.X, deriv.BasisX.Y, 0).Normalize();
                return deriv.Origin + new XYZ(-dir.Y, dir.X, 0) * distancia;
            }
            switch (eje)
            {
                case Autodesk.Revit.DB.Line:
                    return Autodesk.Revit.DB.Line.CreateBound(PuntoEnFraccion(0), PuntoEnFraccion(1));
                case Autodesk.Revit.DB.Arc:
                    // An arc is rebuilt through its offset ends and offset midpoint, giving a
                    // concentric arc whose radius changes by the offset.
                    return Autodesk.Revit.DB.Arc.Create(PuntoEnFraccion(0), PuntoEnFraccion(1), PuntoEnFraccion(0.5));
                default:
                    return null;
            }
        }

        /// <summary>¿Tiene eje curvo?</summary>
        private static bool EsCurvo(WallRef wr)
            => wr.Centro != null && wr.Centro is not Autodesk.Revit.DB.Line;

        /// <summary>Cara del encofrado: el eje desplazado ±medio espesor y partido en cuerdas finas</summary>
        private LadoCurvo LadoCara(WallRef wr, int sign)
        {
            // Requires Centro; it is reached only from the curved branches, which run only when
            // EsCurvo is true.
            var eje = wr.Centro!;
            // Arcs get one chord per 2° of sweep (at least 8); other curves one per 0.05 ft of
            // length, between 16 and 2000. Example: a 90° arc gives 45 chords.
            int segs = eje is Autodesk.Revit.DB.Arc arc
                ? Math.Max(8, (int)Math.Ceiling(arc.Length / Math.Max(arc.Radius, TOL) / (2.0 * Math.PI / 180.0)))   // 2°
                : Math.Max(16, Math.Min(2000, (int)Math.Ceiling(eje.Length / 0.05)));                                // 0,05 ft
            var puntos = new List<Punto2>(segs + 1);
            for (int i = 0; i <= segs; i++)
            {
                var deriv = eje.ComputeDerivatives((double)i / segs, true);
                var dirPlano = new XYZ(deriv.BasisX.X, deriv.BasisX.Y, 0).Normalize();
                // sign +1 shifts the sample half the thickness to the exterior face along the left
                // normal, −1 to the interior face.
                var desplazado = deriv.Origin + new XYZ(-dirPlano.Y, dirPlano.X, 0) * (sign * wr.Thickness / 2);
                puntos.Add(new Punto2(desplazado.X, desplazado.Y));
            }
            // Arcs keep their true centre and radius so the section stays a circular arc; other
            // curves become a polyline through the sampled points.
            var seg = eje is Autodesk.Revit.DB.Arc a
                ? SegmentoSeccion.Arco(new Punto2(a.Center.X, a.Center.Y), new Punto2(a.Center.X, a.Center.Y).Distancia(puntos[0]), puntos)
                : SegmentoSeccion.Curva(puntos);
            // The LadoCurvo receives the opposite sign of the face; callers then measure radial
            // ranges from this face, 0 to espTab for boards and espTab onward for wales.
            return new LadoCurvo(seg, -sign);
        }

        /// <summary>Clava la solera al forro contra la cara del muro: un clavo cada 2·AnchoTablas</summary>
        private void ClavarSoleraCurva(LadoCurvo lado, double y, double z, string subtipo)
        {
            if (!HayClavos) return;
            try
            {
                double diam = _parametros.ClavoDiam;
                // Nail length is capped at the wale plus 85 % of the board, so the nail stops
                // inside the board.
                double largo = Math.Min(_parametros.ClavoLargo, _parametros.EspesorSoleras + _parametros.EspesorTablas * 0.85);
                // Spacing is twice the board width with a floor of about 0.98 ft; the count is
                // floor(length / spacing) clamped to 1–40. Example: 12 ft face, 6 in boards →
                // spacing 1 ft → 12 nails.
                double sep = Math.Max(_parametros.AnchoTablas * 2.0, 0.9842519685039368);
                int n = Math.Max(1, Math.Min((int)Math.Floor(lado.Longitud / sep), 40));
                for (int i = 0; i < n; i++)
                {
                    // Nails sit at the middle of n equal parts, never at the very ends of the
                    // wale.
                    double s = (i + 0.5) * lado.Longitud / n;
                    var punto = lado.En(s, y);
                    var normal = lado.Normal(s);      // mira a la cara del forro (contra la tabla)
                    EncofradoUtils.AgregarClavos(_writer, new List<XYZ> { new XYZ(punto.X, punto.Y, z) },
                        new XYZ(-normal.X, -normal.Y, 0), largo, _parametros.ClavoVuelo, diam, MaterialAcero, subtipo);
                }
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, "Clavos de solera: " + ex.Message, EncofradoUtils.LogLevel.Warning);
            }
        }

        // =====================================================================
        //  TABLAS CURVAS (muros arqueados)
        // =====================================================================

        /// <summary>
        /// Forro de un muro curvo: la cara se parte en rebanadas a lo largo de su desarrollo y cada
        /// rebanada se extruye sobre la sección real de la cara.
        /// </summary>
        private void CrearTablasCurvas(WallRef wr, bool isExterior,
            double extIni, double extFin, double zB, double zT, double espTab, double anchoTab)
        {
            var lado = LadoCara(wr, isExterior ? 1 : -1);
            // The developed length is extended past both ends by the joint extensions, so the
            // start extension becomes a negative arc position.
            double a0 = -extIni, a1 = lado.Longitud + extFin;
            double total = a1 - a0;
            if (total < TOL) return;
            // Same whole-board rule as straight faces: floor(total / width) boards at equal pitch,
            // and at least one.
            int n = Math.Max(1, (int)Math.Floor(total / anchoTab));
            double paso = total / n;
            for (int i = 0; i < n; i++)
            {
                double s0 = a0 + paso * i, s1 = s0 + paso;
                var mid = lado.En((s0 + s1) * 0.5, 0);
                // The opening test uses the slice midpoint at the bottom elevation against the
                // openings' plan boxes.
                if (TablaSobreOpening(wr, new XYZ(mid.X, mid.Y, zB), zB, zT)) continue;
                // Each slice is extruded radially from the face by the board thickness between zB
                // and zT; a null solid skips that slice.
                var solid = SeccionReal.Extruir(lado, s0, s1, 0, espTab, zB, zT - zB, _materialId);
                if (solid == null) continue;
                // The reported length is the mid-thickness length of the curved slice, not its
                // chord.
                DS(solid, PiezaEncofrado.Tablon, "Cara",
                    DimensionesPieza.De(espTab, SeccionReal.LargoMedio(lado, new Tramo(s0, s1), 0, espTab), zT - zB));
            }
        }

        /// <summary>Solera curva sobre una cara: sigue el contorno del muro</summary>
        private void CrearSoleraCurva(WallRef wr, bool isExterior, double zMin, double alto, string subtipo, string subtipoClavo)
        {
            double espSol = _parametros.EspesorSoleras;
            double espTab = _parametros.EspesorTablas;
            var lado = LadoCara(wr, isExterior ? 1 : -1);
            // One continuous wale covers the whole curved face from arc position 0 to its end,
            // with no joint extension, lying outside the boards from espTab to espTab + espSol.
            var solid = SeccionReal.Extruir(lado, 0, lado.Longitud, espTab, espTab + espSol, zMin, alto, _materialId);
            if (solid == null) return;
            // Nails are added only when the writer returned a shape, and they go at mid-height of
            // the wale.
            if (DS(solid, PiezaEncofrado.Solera, subtipo, DimensionesPieza.De(espSol, alto, SeccionReal.LargoMedio(lado, new Tramo(0, lado.Longitud), espTab, espTab + espSol))) != null)
                ClavarSoleraCurva(lado, espTab + espSol, zMin + alto * 0.5, subtipoClavo);
        }

        /// <summary>Teselado de una curva (eje) en subsegmentos rectos con su sistema local.</summary>
        private void TeselarCurva(Autodesk.Revit.DB.Curve c, double zBase, List<WallSeg> segs)
        {
            if (c == null) return;

            if (c is Autodesk.Revit.DB.Line)
            {
                // Endpoints are flattened to zBase so every segment lies in the base plane
                // whatever the curve's own elevation.
                var p0 = c.GetEndPoint(0); var p1 = c.GetEndPoint(1);
                p0 = new XYZ(p0.X, p0.Y, zBase); p1 = new XYZ(p1.X, p1.Y, zBase);
                var rawV = p1 - p0;
                double len = rawV.GetLength();
                // A zero-length line adds no segment.
                if (len < TOL) return;
                rawV = rawV.Normalize();
                // Local normal = rotate X axis 90° CCW in XY plane: (-Y, X, 0)
                var localNorm = new XYZ(-rawV.Y, rawV.X, 0).Normalize();
                // The left-hand normal computed above is the sign convention every builder uses
                // for the exterior side.
                segs.Add(new WallSeg { BaseCenter = p0, Along = rawV, Normal = localNorm, Length = len });
                return;
            }

            // Curva: teselar en puntos 3D y construir una polilínea de subsegmentos rectos.
            var puntosCurva = c.Tessellate();
            // Tessellation points are flattened, thinned so consecutive points are more than 0.15
            // ft apart, and then capped at MAX_CURVE_SEGMENTS chords.
            if (puntosCurva == null || puntosCurva.Count < 2) return;

            var puntosR = new List<XYZ>();
            foreach (var pt in puntosCurva)
            {
                var ptR = new XYZ(pt.X, pt.Y, zBase);
                // Colapsar puntos casi coincidentes (<0.15 ft) antes de acotar la malla
                if (puntosR.Count == 0 || puntosR[puntosR.Count - 1].DistanceTo(ptR) > 0.15)
                    puntosR.Add(ptR);
            }
            if (puntosR.Count < 2) return;

            // Decimation keeps the first point, the last point and every paso-th point between.
            // Example: 200 points → paso 3 → indices 0, 3, …, 198 and 199, 68 points in all.
            if (puntosR.Count > MAX_CURVE_SEGMENTS + 1)
            {
                var nuevos = new List<XYZ> { puntosR[0] };
                int paso = (int)Math.Ceiling(puntosR.Count / (double)MAX_CURVE_SEGMENTS);
                for (int k = paso; k < puntosR.Count - 1; k += paso) nuevos.Add(puntosR[k]);
                nuevos.Add(puntosR[puntosR.Count - 1]);
                puntosR = nuevos;
            }

            for (int i = 0; i < puntosR.Count - 1; i++)
            {
                var pp = puntosR[i]; var pq = puntosR[i + 1];
                var d = pq - pp;
                double lDelt = d.GetLength();
                if (lDelt < TOL) continue;
                d = d.Normalize();
                // Same left-hand normal as the straight case, so the exterior side stays
                // consistent along the whole polyline.
                var norm = new XYZ(-d.Y, d.X, 0).Normalize();
                segs.Add(new WallSeg { BaseCenter = pp, Along = d, Normal = norm, Length = lDelt });
            }
        }

        /// <summary>
        /// Eje del muro estimado desde su caja envolvente y su orientación, en coordenadas del modelo
        /// anfitrión (muros sin curva de ubicación). Nulo si no es interpretable.
        /// </summary>
        private List<Autodesk.Revit.DB.Curve>? ExtraerCenterlineDesdeSolido(Autodesk.Revit.DB.Wall wall, Transform? aMundo)
        {
            try
            {
                var bb = wall.get_BoundingBox(null);
                if (bb == null) return null;
                var dir = wall.Orientation;                 // dirección normal al muro (cara a cara)
                // For linked walls both the facing vector and the box are mapped into host
                // coordinates before use.
                if (aMundo != null) { dir = aMundo.OfVector(dir); bb = TransformarCaja(bb, aMundo); }
                dir = new XYZ(dir.X, dir.Y, 0);
                if (dir.GetLength() < TOL) return null;
                dir = dir.Normalize();
                // The along-wall direction is the facing vector rotated 90° in plan.
                var along = XYZ.BasisZ.CrossProduct(dir).Normalize();

                var esquinas = new[] {
                    new XYZ(bb.Min.X, bb.Min.Y, 0), new XYZ(bb.Max.X, bb.Min.Y, 0),
                    new XYZ(bb.Min.X, bb.Max.Y, 0), new XYZ(bb.Max.X, bb.Max.Y, 0) };
                // Extent along the wall is the projection of the four plan corners of the box; a
                // box with no extent along that direction yields null.
                double min = esquinas.Min(p => p.DotProduct(along));
                double max = esquinas.Max(p => p.DotProduct(along));
                if (max - min < TOL) return null;

                // Eje = recta por el centro de la caja en planta, a la cota inferior, a lo largo del muro
                var anchoCentroX = (bb.Min.X + bb.Max.X) * 0.5;
                var anchoCentroY = (bb.Min.Y + bb.Max.Y) * 0.5;
                // The axis passes through the plan centre of the box at its bottom. Example: box
                // 0–10 by 0–1 with facing +Y gives a line from (10, 0.5) to (0, 0.5).
                var pc = new XYZ(anchoCentroX, anchoCentroY, bb.Min.Z);
                double t0 = pc.DotProduct(along);
                var p0 = pc + along * (min - t0);
                var p1 = pc + along * (max - t0);
                return new List<Autodesk.Revit.DB.Curve> { Autodesk.Revit.DB.Line.CreateBound(p0, p1) };
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Encofra", "ApplyEncofradoMuroEventHandler.ExtraerCenterlineDesdeSolido", ex); return null; }
        }

        /// <summary>Caja envolvente de la caja tras aplicar la transformación del vínculo.</summary>
        private static BoundingBoxXYZ TransformarCaja(BoundingBoxXYZ bb, Transform t)
        {
            // All eight corners are transformed because a rotated box can reach its extremes at
            // any corner; the result is the axis-aligned box around them.
            var esq = new[] {
                new XYZ(bb.Min.X, bb.Min.Y, bb.Min.Z), new XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z),
                new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z), new XYZ(bb.Max.X, bb.Max.Y, bb.Min.Z),
                new XYZ(bb.Min.X, bb.Min.Y, bb.Max.Z), new XYZ(bb.Max.X, bb.Min.Y, bb.Max.Z),
                new XYZ(bb.Min.X, bb.Max.Y, bb.Max.Z), new XYZ(bb.Max.X, bb.Max.Y, bb.Max.Z) }
                .Select(t.OfPoint).ToList();
            return new BoundingBoxXYZ
            {
                Min = new XYZ(esq.Min(p => p.X), esq.Min(p => p.Y), esq.Min(p => p.Z)),
                Max = new XYZ(esq.Max(p => p.X), esq.Max(p => p.Y), esq.Max(p => p.Z))
            };
        }

        /// <summary>Bounding boxes sin transformar de los huecos anidados en el muro (puertas, ventanas)</summary>
        private List<BoundingBoxXYZ> ColectarOpenings(Autodesk.Revit.DB.Wall wall)
        {
            var list = new List<BoundingBoxXYZ>();
            try
            {
                // With all four flags true, FindInserts returns rectangular openings, shadows,
                // embedded walls and shared embedded inserts; each one's model box becomes a skip
                // zone.
                foreach (var inId in wall.FindInserts(true, true, true, true))
                {
                    var el = _document.GetElement(inId);
                    if (el == null) continue;
                    var bb = el.get_BoundingBox(null);
                    if (bb != null) list.Add(bb);
                }
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Encofra", "ApplyEncofradoMuroEventHandler.ColectarOpenings", ex); }
            return list;
        }

        // =====================================================================
        //  TABLAS (cara exterior / interior)
        // =====================================================================

        /// <summary>Forro de una cara del muro: tablas verticales a lo largo de cada tramo.</summary>
        private void CrearTablasDeCara(WallRef wr, bool isExterior)
        {
            double anchoTab = _parametros.AnchoTablas;
            double espTab = _parametros.EspesorTablas;
            // A zero board width or thickness disables the face silently.
            if (anchoTab < TOL || espTab < TOL) return;

            // Boards span the wall height minus the base and top offsets.
            double zBase = wr.ZBase + _parametros.OffsetBaseM;
            double zTop = wr.ZTop - _parametros.OffsetTopM;
            double alturaNeta = zTop - zBase;
            if (alturaNeta < TOL) return;

            int sign = isExterior ? 1 : -1;
            double normalOffset = wr.Thickness / 2.0;
            // El forro de cada lado se prolonga en las juntas hasta enrasar con el muro vecino.
            double extIni = ExtensionEnJunta(wr.Wall, 0, espTab);
            // Example: a neighbour 1 ft thick at that end and 1 in boards give 0.5 + 0.083 ≈ 0.58
            // ft of overhang beyond the axis end.
            double extFin = ExtensionEnJunta(wr.Wall, 1, espTab);

            if (EsCurvo(wr))
            {
                // Curvo: cada tabla es una rebanada de la cara recortada a la sección real
                CrearTablasCurvas(wr, isExterior, extIni, extFin, zBase, zTop, espTab, anchoTab);
                return;
            }

            for (int si = 0; si < wr.Segments.Count; si++)
            {
                var seg = wr.Segments[si];
                // En los extremos, el forro rebasa la junta según ExtensionEnJunta
                double iIni = si == 0 ? -extIni : 0;
                // Only the first segment extends back and only the last extends forward, so
                // interior polyline joints add no overlap.
                double iFin = seg.Length + (si == wr.Segments.Count - 1 ? extFin : 0);
                double span = iFin - iIni;
                if (span < TOL) continue;

                // Dividir el tramo en tablas individuales
                int nTablas = Math.Max(1, (int)Math.Floor(span / anchoTab));
                // Example: a 10 ft span with 0.75 ft boards gives 13 boards of 0.769 ft; a span
                // shorter than one board gives a single narrower board.
                double anchoReal = span / nTablas;

                // Origen del forro sobre la cara del tramo
                var origen = seg.BaseCenter + seg.Normal * ((double)sign * normalOffset) + seg.Along * iIni;

                // The origin lies on the face plane, half the thickness along ±Normal from the
                // axis, shifted back by the start extension on the first segment; each board's
                // corners are measured from it.
                for (int i = 0; i < nTablas; i++)
                {
                    var a0 = origen + seg.Along * (anchoReal * i);
                    var a1 = origen + seg.Along * (anchoReal * (i + 1));

                    // Punto medio de la tabla para el chequeo de opening
                    var posTablaMid = (a0 + a1) * 0.5;

                    // No crear tablas en zonas con openings
                    if (TablaSobreOpening(wr, posTablaMid, zBase, zTop))
                        continue;

                    // Boards whose midpoint lies over an opening covering more than 40 % of their
                    // height were skipped above; the rest are created one at a time.
                    CrearTablaVertical(seg, isExterior, a0, a1, zBase, zTop, espTab);
                }
            }
        }

        /// <summary>
        /// Cuánto debe rebasar el forro en el extremo para enrasar con el muro unido en esa junta:
        /// la mitad del mayor espesor de los muros vecinos más el espesor de la tabla. Sin vecino → 0.
        /// </summary>
        private double ExtensionEnJunta(Autodesk.Revit.DB.Wall wall, int extremo, double espesorTabla)
        {
            try
            {
                // Only walls joined at that end count; the wall itself is excluded and non-wall
                // elements are ignored.
                if (wall?.Location is not LocationCurve lc) return 0;
                var colindantes = lc.get_ElementsAtJoin(extremo);
                if (colindantes == null) return 0;
                double mayor = 0;
                foreach (var el in colindantes)
                    if (el is Autodesk.Revit.DB.Wall vecino && vecino.Id != wall.Id)
                        mayor = Math.Max(mayor, vecino.Width / 2.0);
                // With no neighbour wall the result is 0, not the board thickness alone.
                return mayor > TOL ? mayor + espesorTabla : 0;
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Encofra", "ApplyEncofradoMuroEventHandler.ExtensionEnJunta", ex);
                return 0;
            }
        }

        /// <summary>Crea tabla de forro vertical: recta con 4 puntos exactos</summary>
        private void CrearTablaVertical(
            WallSeg seg,
            bool isExterior,
            XYZ a0, XYZ a1,
            double zB, double zT,
            double espTab)
        {
            try
            {
                // Vector vertical para subir
                var vectorVertical = CalcularVectorVertical(zT - zB);

                // Puntos de la tabla en 3D (misma XY para esquinas inferiores y superiores)
                var p0 = new XYZ(a0.X, a0.Y, zB);
                // Both bottom corners share the base elevation and the top corners are the same
                // points raised, so the board is a vertical rectangle.
                var p1 = new XYZ(a1.X, a1.Y, zB);
                var p2 = p1 + vectorVertical;
                var p3 = p0 + vectorVertical;

                // Dirección perpendicular para el espesor
                int sign = isExterior ? 1 : -1;
                // The board is extruded from the face plane outward, away from the concrete, by
                // its thickness.
                var vecEspesor = seg.Normal * sign;

                var sol = EncofradoUtils.CrearSolidoDesde4Puntos(p0, p1, p2, p3, vecEspesor, espTab, _materialId);
                // Dimensions are reported as thickness, width along the face and height.
                DS(sol, PiezaEncofrado.Tablon, "Cara",
                    DimensionesPieza.De(espTab, p0.DistanceTo(p1), p1.DistanceTo(p2)));
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, "Error: " + ex.Message, EncofradoUtils.LogLevel.Warning);
            }
        }

        /// <summary>Calcula vector vertical para subida de tablas</summary>
        private XYZ CalcularVectorVertical(double height)
        {
            return new XYZ(0.0, 0.0, height);
        }

        /// <summary>Verifica si una posición está sobre un opening (puerta/ventana del muro)</summary>
        private bool TablaSobreOpening(WallRef wr, XYZ midXY, double zB, double zT)
        {
            if (wr.OpeningsBB == null || wr.OpeningsBB.Count == 0)
                return false;

            foreach (var ob in wr.OpeningsBB)
            {
                // The plan test uses the opening box in X and Y, so any point inside that box
                // counts, whichever face it is on.
                if (midXY.X < ob.Min.X - TOL || midXY.X > ob.Max.X + TOL) continue;
                if (midXY.Y < ob.Min.Y - TOL || midXY.Y > ob.Max.Y + TOL) continue;
                if (zT < ob.Min.Z - TOL || zB > ob.Max.Z + TOL) continue;

                double overlapZ = Math.Min(zT, ob.Max.Z) - Math.Max(zB, ob.Min.Z);
                // A piece is skipped only when the opening covers over 40 % of the tested height.
                // Example: board 0–10 ft and door 0–7 ft → overlap 7 > 4, skipped; window 8–10 ft
                // → overlap 2, kept.
                if (overlapZ > (zT - zB) * 0.4) return true;
            }

            return false;
        }

        // =====================================================================
        //  SOLERAS (horizontales)
        // =====================================================================

        /// <summary>Calcula altura de primera solera y patrón de repartición</summary>
        private List<double> CalcularZSoleras(WallRef wr)
        {
            var result = new List<double>();
            // Zero spacing returns no levels, which also leaves the walls without ties and the
            // studs without nails.
            if (_parametros.DistanciaSoleras < TOL) return result;

            double zBase = wr.ZBase + _parametros.OffsetBaseM;
            double zTop = wr.ZTop - _parametros.OffsetTopM;
            double offsetInicial = _parametros.OffsetPrimeraSolera;

            // The top level is kept half a wale width below the offset top so the top wale stays
            // within the boards.
            double alturaTop = zTop - _parametros.AnchoSoleras / 2.0;
            double alturaInicio = zBase + offsetInicial;

            // A wall too short for the first-wale offset gets no wales.
            if (alturaTop < alturaInicio) return result;

            // Levels come from NivelesYugo.Repartir between the first offset and the top limit at
            // the target spacing, with 1.5 wale widths as its last argument.
            result.AddRange(MelmeBex.Models.Encofra.Diseno.NivelesYugo.Repartir(
                alturaInicio, alturaTop, _parametros.DistanciaSoleras, 1.5 * _parametros.AnchoSoleras));

            return result;
        }

        /// <summary>Crea las soleras horizontales de una cara en cada cota</summary>
        // Cada solera se clava al forro de ese lado
        private void CrearSoleras(WallRef wr, List<double> zList, bool isExterior)
        {
            double espSol = _parametros.EspesorSoleras;
            double anchoSol = _parametros.AnchoSoleras;
            // Wales are skipped for a zero thickness or width or when there are no levels.
            if (espSol < TOL || anchoSol < TOL || zList.Count == 0) return;

            int sign = isExterior ? 1 : -1;
            // Wales lie outside the boards: half the wall thickness plus one board thickness from
            // the axis.
            double normalOffset = wr.Thickness / 2.0 + _parametros.EspesorTablas;

            foreach (double zSolera in zList)
            {
                // Each level is the wale's centre; the wale spans half its width above and below
                // it.
                double zMin = zSolera - anchoSol / 2.0;
                double zMax = zSolera + anchoSol / 2.0;

                // Curved walls get one continuous curved wale per level on this face and skip the
                // segment loop.
                if (EsCurvo(wr))
                { CrearSoleraCurva(wr, isExterior, zMin, anchoSol, "Horizontal", "Clavo Solera-Forro"); continue; }

                foreach (var seg in wr.Segments)
                {
                    // Straight walls get one wale per segment, without the joint extension the
                    // boards receive.
                    var basePosBase = seg.BaseCenter + seg.Normal * ((double)sign * normalOffset);

                    var p0 = new XYZ(basePosBase.X, basePosBase.Y, zMin);
                    var p1 = p0 + seg.Along * seg.Length;
                    var p2 = new XYZ(p1.X, p1.Y, zMax);
                    var p3 = new XYZ(p0.X, p0.Y, zMax);

                    var vecEspesor = seg.Normal * (double)sign;

                    try
                    {
                        var sol = EncofradoUtils.CrearSolidoDesde4Puntos(p0, p1, p2, p3, vecEspesor, espSol, _materialId);
                        // Nails are placed only when the writer actually produced the wale.
                        if (DS(sol, PiezaEncofrado.Solera, "Horizontal",
                            DimensionesPieza.De(espSol, p0.DistanceTo(p3), p0.DistanceTo(p1))) != null)
                            ClavarSolera(p0, p1, (zMin + zMax) / 2.0, vecEspesor, "Clavo Solera-Forro");
                    }
                    catch (Exception ex)
                    {
                        EncofradoUtils.Log(LOG_PREFIX, "Error: " + ex.Message, EncofradoUtils.LogLevel.Warning);
                    }
                }
            }
        }

        /// <summary>
        /// Solera de piso: pieza recta, horizontal y corrida a lo largo del muro, al pie de cada cara.
        /// </summary>
        private void CrearSoleraDePiso(WallRef wr, bool isExterior)
        {
            double espSol = _parametros.EspesorSoleras;
            double anchoSol = _parametros.AnchoSoleras;
            if (espSol < TOL || anchoSol < TOL) return;

            int sign = isExterior ? 1 : -1;
            double normalOffset = wr.Thickness / 2.0 + _parametros.EspesorTablas;   // por fuera de las tablas
            // The sill occupies the bottom wale-width band starting at the real wall base, not at
            // the offset base.
            double baseMin = wr.ZBase;
            double baseMax = wr.ZBase + anchoSol;

            if (EsCurvo(wr))
            { CrearSoleraCurva(wr, isExterior, baseMin, anchoSol, "Piso", "Clavo Solera-Piso"); return; }

            foreach (var seg in wr.Segments)
            {
                var origenBase = seg.BaseCenter + seg.Normal * ((double)sign * normalOffset);

                var p0 = new XYZ(origenBase.X, origenBase.Y, baseMin);
                var p1 = p0 + seg.Along * seg.Length;
                var p2 = new XYZ(p1.X, p1.Y, baseMax);
                var p3 = new XYZ(p0.X, p0.Y, baseMax);

                var vecEspesor = seg.Normal * (double)sign;

                try
                {
                    var sol = EncofradoUtils.CrearSolidoDesde4Puntos(p0, p1, p2, p3, vecEspesor, espSol, _materialId);
                    if (DS(sol, PiezaEncofrado.Solera, "Piso",
                        DimensionesPieza.De(espSol, p0.DistanceTo(p3), p0.DistanceTo(p1))) != null)
                        ClavarSolera(p0, p1, (baseMin + baseMax) / 2.0, vecEspesor, "Clavo Solera-Piso");
                }
                catch (Exception ex)
                {
                    EncofradoUtils.Log(LOG_PREFIX, "Error: " + ex.Message, EncofradoUtils.LogLevel.Warning);
                }
            }
        }

        /// <summary>Posiciones de los pies derechos a lo largo del eje; uno centrado si el muro es corto</summary>
        private List<double> CalcularPosicionesPies(WallRef wr)
        {
            var result = new List<double>();
            double dist = _parametros.DistanciaPies;
            if (dist < TOL) return result;

            // Positions are distances along the summed axis length, measured from the axis start.
            double largoTotal = wr.Segments.Sum(s => s.Length);
            double medioPie = _parametros.AnchoPies * 0.5;
            double ini = medioPie;
            double fin = largoTotal - medioPie;
            // If the length between half-stud margins is under 1.5 stud widths, one stud goes at
            // the middle. Example: 0.4 ft wall, 0.3 ft studs → 0.1 < 0.45 → one stud at 0.2 ft.
            if (fin - ini < 1.5 * _parametros.AnchoPies)
            {
                result.Add(largoTotal * 0.5);
                return result;
            }

            result.AddRange(MelmeBex.Models.Encofra.Diseno.NivelesYugo.Repartir(
                ini, fin, dist, 1.5 * _parametros.AnchoPies));
            return result;
        }

        // =====================================================================
        //  CLAVADO
        // =====================================================================

        /// <summary>Clavado de la armadura: sólo si está configurado</summary>
        private bool HayClavos => _parametros.ClavoDiam > TOL && _parametros.ClavoLargo > TOL;

        /// <summary>
        /// Clava cada pie a la solera en cada nivel: uña que sale de la cara del pie y se clava
        /// hacia el forro.
        /// </summary>
        private void ClavarPieDerecho(XYZ basePt, List<double> solerasZ, XYZ haciaAfuera)
        {
            if (!HayClavos || solerasZ == null || solerasZ.Count == 0) return;
            try
            {
                double diam = _parametros.ClavoDiam;
                // Length is capped at stud plus wale plus 85 % of the board, so the nail ends
                // inside the board.
                double largo = Math.Min(_parametros.ClavoLargo, _parametros.EspesorPies + _parametros.EspesorSoleras + _parametros.EspesorTablas * 0.85);
                // Only the first 40 wale levels receive nails.
                var puntos = solerasZ.Count <= 40 ? solerasZ : solerasZ.GetRange(0, 40);   // tope de seguridad
                var hacia = haciaAfuera.Normalize();
                double dFace = _parametros.EspesorPies;   // la uña sale de la cara del pie
                var origen = new List<XYZ>(puntos.Count);
                foreach (var z in puntos)
                    origen.Add(new XYZ(basePt.X + hacia.X * dFace, basePt.Y + hacia.Y * dFace, z));
                // One nail per wale level, starting on the outer face of the stud and driven back
                // toward the wall.
                EncofradoUtils.AgregarClavos(_writer, origen, hacia.Negate(),
                    largo, _parametros.ClavoVuelo, diam,
                    MaterialAcero, "Clavo Pie-Forro");
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, "Clavos pie derecho: " + ex.Message, EncofradoUtils.LogLevel.Warning);
            }
        }

        /// <summary>
        /// Clava una solera al forro: uñas desde la cara de la solera que se clavan casi
        /// totalmente en el espesor de la tabla.
        /// </summary>
        private void ClavarSolera(XYZ desde, XYZ hasta, double z, XYZ haciaAfuera, string subtipo)
        {
            if (!HayClavos) return;
            try
            {
                double diam = _parametros.ClavoDiam;
                double largo = Math.Min(_parametros.ClavoLargo, _parametros.EspesorSoleras + _parametros.EspesorTablas * 0.85);
                double sep = Math.Max(_parametros.AnchoTablas * 2.0, 0.9842519685039368);
                double dx = hasta.X - desde.X, dy = hasta.Y - desde.Y;
                // Spacing is measured on the plan length only; every nail is placed at the given
                // elevation.
                double longitud = Math.Sqrt(dx * dx + dy * dy);
                if (longitud < TOL) return;
                int n = Math.Max(1, Math.Min((int)Math.Floor(longitud / sep), 40));
                double ux = dx / longitud, uy = dy / longitud;
                var hacia = haciaAfuera.Normalize();
                double dFace = _parametros.EspesorSoleras;   // la uña sale de la cara de la solera
                var origen = new List<XYZ>(n);
                for (int i = 0; i < n; i++)
                {
                    // Example: a 3 ft wale with 1 ft spacing gets 3 nails at 0.5, 1.5 and 2.5 ft.
                    double s = (i + 0.5) * (longitud / n);
                    // Each nail starts one wale thickness outward, on the wale's outer face, and
                    // points back into it.
                    origen.Add(new XYZ(desde.X + ux * s + hacia.X * dFace,
                                       desde.Y + uy * s + hacia.Y * dFace, z));
                }
                EncofradoUtils.AgregarClavos(_writer, origen, hacia.Negate(),
                    largo, _parametros.ClavoVuelo, diam,
                    MaterialAcero, subtipo);
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, "Clavos de solera: " + ex.Message, EncofradoUtils.LogLevel.Warning);
            }
        }

        // =====================================================================
        //  PIES DERECHOS (verticales)
        // =====================================================================

        /// <summary>Crea pies derechos verticales en las posiciones dadas sobre el eje del muro</summary>
        private void CrearPiesDerechos(WallRef wr, List<double> posT, List<double> solerasZ, bool isExterior)
        {
            double espPies = _parametros.EspesorPies;
            double anchoPies = _parametros.AnchoPies;
            if (espPies < TOL || anchoPies < TOL || posT.Count == 0) return;

            // Studs run from the real wall base, not the offset base, up to the offset top.
            double zBase = wr.ZBase;
            double zTop = wr.ZTop - _parametros.OffsetTopM;
            if (zTop - zBase < TOL) return;

            int sign = isExterior ? 1 : -1;
            // Studs lie outside boards and wales: half the wall plus one board and one wale
            // thickness.
            double normalOffset = wr.Thickness / 2.0 + _parametros.EspesorTablas + _parametros.EspesorSoleras;

            foreach (double t in posT)
            {
                // Positions that cannot be placed on the axis are skipped.
                if (!ProyectarSobreCenterline(wr, t, out var pC, out var rawV, out var localN)) continue;

                var basePosBase = pC + localN * ((double)sign * normalOffset);

                // Omitir pies sobre openings
                if (TablaSobreOpening(wr, basePosBase, zBase, zTop))
                    continue;

                // The stud is centred on its position, half its width each way along the axis.
                var basePos = new XYZ(
                    basePosBase.X - rawV.X * anchoPies / 2.0,
                    basePosBase.Y - rawV.Y * anchoPies / 2.0,
                    zBase);

                var basePosR = new XYZ(
                    basePosBase.X + rawV.X * anchoPies / 2.0,
                    basePosBase.Y + rawV.Y * anchoPies / 2.0,
                    zBase);

                var endPosR = new XYZ(basePosR.X, basePosR.Y, zTop);
                var endPos = new XYZ(basePos.X, basePos.Y, zTop);

                var p0R = basePos;
                var p1R = basePosR;
                var p2R = endPosR;
                var p3R = endPos;

                // Extruded outward by the stud thickness, away from the wales.
                var vecEspesor = localN * (double)sign;

                try
                {
                    var sol = EncofradoUtils.CrearSolidoDesde4Puntos(
                        p0R, p1R, p2R, p3R, vecEspesor, espPies, _materialId);
                    // Each stud is nailed at every wale level, but only when the writer created
                    // it.
                    if (DS(sol, PiezaEncofrado.PieDerecho, "Vertical",
                        DimensionesPieza.De(espPies, anchoPies, zTop - zBase)) != null)
                        ClavarPieDerecho(basePosBase, solerasZ, vecEspesor);
                }
                catch (Exception ex)
                {
                    EncofradoUtils.Log(LOG_PREFIX, "Error: " + ex.Message, EncofradoUtils.LogLevel.Warning);
                }
            }
        }

        /// <summary>
        /// Punto del eje y sus vectores (longitudinal y normal) en el parámetro de longitud t.
        /// En muros curvos sale de la derivada del eje real.
        /// </summary>
        private bool ProyectarSobreCenterline(WallRef wr, double t,
            out XYZ point, out XYZ along, out XYZ normal)
        {
            point = null; along = null; normal = null;
            if (EsCurvo(wr))
            {
                // Curved axis: t becomes a fraction of the summed chord length and is evaluated on
                // the true curve. Example: t 5 on chords totalling 20 → fraction 0.25. A
                // degenerate tangent falls through to the segment walk below.
                double aCurva = wr.Segments.Sum(s => s.Length);
                double fraccion = aCurva > TOL ? Math.Max(0, Math.Min(1, t / aCurva)) : 0;
                var deriv = wr.Centro.ComputeDerivatives(fraccion, true);
                var dirPlano = new XYZ(deriv.BasisX.X, deriv.BasisX.Y, 0);
                if (dirPlano.GetLength() > TOL)
                {
                    along = dirPlano.Normalize();
                    normal = new XYZ(-along.Y, along.X, 0);
                    // The point is dropped to the wall base, like the segment points.
                    point = new XYZ(deriv.Origin.X, deriv.Origin.Y, wr.ZBase);
                    return true;
                }
            }

            // Straight case: walks the segments to the one containing t and clamps the offset
            // inside it.
            double a0 = 0;
            foreach (var seg in wr.Segments)
            {
                if (t <= a0 + seg.Length + TOL)
                {
                    double a = Math.Max(0, Math.Min(seg.Length, t - a0));
                    point = seg.BaseCenter + seg.Along * a;
                    along = seg.Along;
                    normal = seg.Normal;
                    return true;
                }
                a0 += seg.Length;
            }
            // A t beyond the axis end gives the end point of the last segment.
            if (wr.Segments.Count > 0)
            {
                var last = wr.Segments[wr.Segments.Count - 1];
                point = last.BaseCenter + last.Along * last.Length;
                along = last.Along;
                normal = last.Normal;
                return true;
            }
            // False only for a wall with no segments.
            return false;
        }
        // =====================================================================
        //  TIRANTES (amarres entre las dos caras)
        // =====================================================================

        /// <summary>
        /// Posiciones de amarre: repartidas centradas cada <paramref name="dist"/> y ajustadas al pie
        /// derecho más cercano. Siempre crea al menos una.
        /// </summary>
        private List<double> PosicionesAmarre(double total, double dist, List<double> posPies)
        {
            var result = new List<double>();
            if (dist < TOL) return result;

            // Places nin + 1 targets at spacing dist, centred so the leftover is split between
            // both ends. Example: total 10, dist 3 → nin 3, ini 0.5 → targets 0.5, 3.5, 6.5 and
            // 9.5.
            int nin = Math.Max(1, (int)Math.Floor(total / dist));
            double ini = (total - nin * dist) / 2.0;
            for (int i = 0; i <= nin; i++)
            {
                // Targets are clamped to the axis; without studs they are used as they are.
                double t = Math.Max(0, Math.Min(total, ini + i * dist));
                if (posPies == null || posPies.Count == 0)
                {
                    result.Add(t);
                    continue;
                }
                double masCercano = posPies[0];
                double dMin = Math.Abs(posPies[0] - t);
                foreach (var p in posPies)
                {
                    double d = Math.Abs(p - t);
                    if (d < dMin) { dMin = d; masCercano = p; }
                }
                // Several targets may snap to the same stud; only one position is kept there.
                if (!result.Any(r => Math.Abs(r - masCercano) < TOL))
                    result.Add(masCercano);
            }
            return result;
        }

        /// <summary>
        /// Amarre del encofrado entre sus dos caras (Figura 5 del ACI 347R): barras roscadas
        /// con conos y arandelas, o espárrago roscado / alambre. Solo con tablero a ambos lados.
        /// </summary>
        private void CrearTirantes(
            WallRef wr,
            List<double> zList,
            List<double> posPies)
        {
            double diamTirante = _parametros.DiametroTirante;
            double distTirantes = _parametros.DistanciaTirantes;
            if (diamTirante < TOL || distTirantes < TOL || zList.Count == 0)
                return;

            double esLatDetras = 0.1;   // sobresaliente de la barra por cada lado
            // Timber depth behind each face of the wall: board, wale and stud.
            double espDetras = _parametros.EspesorTablas + _parametros.EspesorSoleras + _parametros.EspesorPies;
            // Rod length is the wall plus both timber stacks plus 0.1 ft beyond each side.
            // Example: 0.66 ft wall, 0.08 + 0.17 + 0.17 per side → 0.66 + 0.84 + 0.2 = 1.7 ft.
            double tirLen = wr.Thickness + 2.0 * espDetras + (2.0 * esLatDetras);
            // Cone and washer sizes all scale with the rod diameter.
            double coneLen = diamTirante * 1.8;
            double coneOut = diamTirante * 3.0;
            double coneIn = diamTirante * 1.1;
            double arandDiam = diamTirante * 3.0;
            double arandThick = diamTirante * MIN_SEGMENT_LEN_FT;
            double largoTotal = wr.Segments.Sum(s => s.Length);
            // Tie positions along the axis are computed once and reused at every wale level.
            var posTirantes = PosicionesAmarre(largoTotal, distTirantes, posPies);

            foreach (var zSolera in zList)
            {
                foreach (var t in posTirantes)
                {
                    if (!ProyectarSobreCenterline(wr, t, out var pC, out _, out var localN)) continue;

                    // Omitir amarres sobre openings
                    if (TablaSobreOpening(wr, pC, zSolera - 0.05, zSolera + 0.05))
                        continue;

                    // Tie centre on the axis at the wale's elevation.
                    var inicio = new XYZ(pC.X, pC.Y, zSolera);

                    double wHalf = wr.Thickness / 2.0;
                    // c1 and c2 are the two concrete faces; the cones start there and widen or
                    // narrow outward along ±localN.
                    var c1 = inicio + localN * wHalf;
                    var c2 = inicio - localN * wHalf;

                    // p3 and p4 are the outer faces of the stud stacks, where washers or wire ends
                    // bear.
                    var p3 = inicio + localN * (wHalf + espDetras);
                    var p4 = inicio - localN * (wHalf + espDetras);

                    var zPlaneStart = inicio - localN * (tirLen / 2.0);
                    var zPlaneEnd = inicio + localN * (tirLen / 2.0);

                    // Types 1 and 2 replace rod, cones and washers with a single threaded stud or
                    // a wire between the outer faces, then move to the next position.
                    if (_parametros.TipoAmarre != 0)
                    {
                        // Espárrago roscado o alambre galvanizado (ACI 347R)
                        bool alambre = _parametros.TipoAmarre == 2;
                        // Without an explicit diameter, wire uses 0.162 in and threaded stud 0.625
                        // in, both converted to feet.
                        double diamA = _parametros.AmarreDiam > TOL ? _parametros.AmarreDiam : (alambre ? 0.162 : 0.625) * (1.0 / 12.0);
                        if (alambre)
                            EncofradoUtils.AgregarAlambreEntre(_writer, p4, p3, diamA, MaterialAcero,
                                _parametros.AnchoPies / 2.0, 0);
                        else
                            EncofradoUtils.AgregarEsparragoEntre(_writer, p4, p3, diamA, MaterialAcero,
                                _parametros.EsparragoRoscado, 0);
                        continue;
                    }

                    try
                    {
                        // The rod runs the full tirLen centred on the axis, as a 12-sided
                        // cylinder.
                        var rod = EncofradoUtils.CrearCilindroTessellated(zPlaneStart, zPlaneEnd, diamTirante / 2.0, _materialId, 12);
                        DSAcero(rod, PiezaEncofrado.Tirante, "Barra");

                        var cone1 = EncofradoUtils.CrearFrustumTessellated(c1, c1 + localN * coneLen,
                            coneOut / 2.0, coneIn / 2.0, _materialId, 12);
                        DSAcero(cone1, PiezaEncofrado.Cono, "ConoExt");

                        var cone2 = EncofradoUtils.CrearFrustumTessellated(c2, c2 - localN * coneLen,
                            coneOut / 2.0, coneIn / 2.0, _materialId, 12);
                        DSAcero(cone2, PiezaEncofrado.Cono, "ConoInt");

                        // Washers sit just beyond p3 and p4, centred half a washer thickness
                        // outward so they do not overlap the studs.
                        var ext = EncofradoUtils.CrearDiscoTessellated(p3 + localN * (arandThick / 2.0), localN,
                            arandDiam, arandThick, _materialId, 10);
                        DSAcero(ext, PiezaEncofrado.Arandela, "ArandelaExt");

                        var intp = EncofradoUtils.CrearDiscoTessellated(p4 - localN * (arandThick / 2.0), localN,
                            arandDiam, arandThick, _materialId, 10);
                        DSAcero(intp, PiezaEncofrado.Arandela, "ArandelaInt");
                    }
                    catch (Exception ex)
                    {
                        EncofradoUtils.Log(LOG_PREFIX, "Error: " + ex.Message, EncofradoUtils.LogLevel.Warning);
                    }
                }
            }
        }

        // =====================================================================
        //  PUNTALES (estabilidad perpendicular, diagonal)
        // =====================================================================

        /// <summary>
        /// Posiciones de puntales: repartidas cada DistanciaPuntales y ajustadas al pie derecho
        /// más cercano, sin repetir.
        /// </summary>
        private List<double> CalcularPosicionesPuntales(WallRef wr, List<double> posPies)
        {
            var result = new List<double>();
            // Zero spacing or no studs gives no braces.
            if (_parametros.DistanciaPuntales < TOL || posPies == null || posPies.Count == 0)
                return result;

            double largoTotal = wr.Segments.Sum(s => s.Length);
            double dist = _parametros.DistanciaPuntales;
            // Same centred-and-snapped rule as PosicionesAmarre, using the brace spacing and
            // always snapping to studs.
            int nd = Math.Max(1, (int)Math.Floor(largoTotal / dist));
            double ini = (largoTotal - nd * dist) / 2.0;

            foreach (int i in Enumerable.Range(0, nd + 1))
            {
                double t = Math.Max(0, Math.Min(largoTotal, ini + i * dist));

                double masCercano = posPies[0];
                double dMin = Math.Abs(posPies[0] - t);
                foreach (var p in posPies)
                {
                    double d = Math.Abs(p - t);
                    if (d < dMin) { dMin = d; masCercano = p; }
                }

                if (!result.Any(r => Math.Abs(r - masCercano) < TOL))
                    result.Add(masCercano);
            }
            return result;
        }


        /// <summary>
        /// Puntales diagonales por niveles: cada uno arranca en el suelo, desplazado hacia fuera
        /// (más lejos cuanto más alto el nivel), y llega a la cara de los pies derechos a la altura
        /// de su nivel. Cada puntal apoya sobre un durmiente.
        /// </summary>
        private void CrearPuntalesYCunas(WallRef wr, List<double> posT, int signoPuntal = 1)
        {
            double espPun = _parametros.EspesorPuntales;
            double anchoPun = _parametros.AnchoPuntales;
            double sepBase = _parametros.SeparacionBasePuntales;
            var altApoyo = _parametros.AlturaApoyoPuntales;

            if (espPun < TOL || anchoPun < TOL || sepBase < TOL) return;
            if (altApoyo < TOL) return;

            int sign = signoPuntal;
            // Braces bear on the outer face of the stud stack.
            double normalOffset = wr.Thickness / 2.0 + _parametros.EspesorTablas + _parametros.EspesorSoleras + _parametros.EspesorPies;
            // Brace feet start one brace thickness above the base, the top of the sill.
            double zBaseGround = wr.ZBase + Math.Max(_parametros.EspesorPuntales, 0);
            double wallHeightM = wr.Height / 3.280839895013123;

            // Alturas de apoyo de los puntales en el muro
            var alturas = NivelesPuntal.Alturas(wr.Height, altApoyo, 6);
            // Brace levels come from NivelesPuntal.Alturas with wall height, level spacing and 6
            // as arguments; the log reports the count.
            int numApoyos = alturas.Count;

            EncofradoUtils.Log(LOG_PREFIX,
                $"Puntales muro H={wallHeightM:F2}m → {numApoyos} nivel(es) cada " +
                $"{(numApoyos > 0 ? EncofradoUtils.FeetToMeters(wr.Height / numApoyos):0):F2}m");

            foreach (double t in posT)
            {
                if (!ProyectarSobreCenterline(wr, t, out var pC, out var localD, out var localN)) continue;

                var baseOrigin = pC + localN * ((double)sign * normalOffset);

                for (int j = 0; j < numApoyos; j++)
                {
                    // Each brace head is clamped just under the wall top.
                    double endZap = Math.Min(wr.ZBase + alturas[j], wr.ZTop - TOL);

                    double retroceso = sepBase * (1.0 + j * 0.35); // Desfase progresivo para dejar pendiente
                    // Example: setback 3 ft puts feet at 3, 4.05 and 5.1 ft from the stud face for
                    // levels 1 to 3, giving higher braces a flatter slope.
                    var startPos = pC + localN * ((double)sign * (normalOffset + retroceso));
                    startPos = new XYZ(startPos.X, startPos.Y, zBaseGround);

                    var endPoint = new XYZ(baseOrigin.X, baseOrigin.Y, endZap);
                    var span = endPoint - startPos;
                    double spanLen = span.GetLength();

                    if (spanLen < TOL) continue;

                    // Durmiente de apoyo del puntal en el suelo
                    var apoyoSuelo = new XYZ(startPos.X, startPos.Y, wr.ZBase);
                    // The sill goes under the foot first; its size depends on the brace's vertical
                    // component.
                    CrearParanteBase(apoyoSuelo, localD, localN * sign, span.Normalize().Z);

                    // Diagonal del puntal desde el durmiente hasta su nivel de apoyo, con cortes en ambos extremos
                    var startPos1 = new XYZ(startPos.X, startPos.Y, wr.ZBase + espPun);

                    try
                    {
                        // Diagonal from the sill top to the stud face, cut flat at the foot and
                        // against the face at the head, and lowered so no corner passes the wall
                        // top.
                        var rodSol = CrearDiagonalConCortes(startPos1, endPoint, localD, localN * sign, espPun, anchoPun, wr.ZTop);
                        if (DS(rodSol, PiezaEncofrado.Puntal, $"Puntal_N{j + 1}",
                            DimensionesPieza.De(espPun, anchoPun, startPos1.DistanceTo(endPoint))) != null)
                            ClavarPuntalDiagonal(startPos1, endPoint, localD, localN * sign, espPun, anchoPun, _parametros.EspesorPies);
                    }
                    catch (Exception ex)
                    {
                        EncofradoUtils.Log(LOG_PREFIX, "Error: " + ex.Message, EncofradoUtils.LogLevel.Warning);
                    }
                }
            }
        }

        // =====================================================================
        //  ARRIOSTRE CONTRA TERRENO (Figura 6) / ESCALONADO (Figura 7)
        // =====================================================================

        /// <summary>
        /// Decide el arriostre de los puntales: contra terreno si hay terreno y la altura del muro no
        /// supera la altura de apoyo (automático), escalonado si no, o el forzado por el usuario.
        /// </summary>
        private bool UsarArriostreContraTerreno(WallRef wr)
        {
            // Mode 1 forces ground bracing even without terrain (with a warning), mode 2 forces
            // stepped braces, and any other value is automatic.
            switch (_parametros.ModoArriostre)
            {
                case 1:
                    if (!_hayTerreno) _writer.Advertir(Lang.Get("Encofra_Muro_SinTerreno"));
                    return true;
                case 2:
                    return false;
            }

            const double FT_M = 3.280839895013123;
            // Automatic threshold is the brace level spacing, or 2 m when unset. Example: a 2.5 m
            // wall with 3 m spacing and terrain present uses ground bracing.
            double altura = _parametros.AlturaApoyoPuntales > TOL ? _parametros.AlturaApoyoPuntales : 2.0 * FT_M;
            bool cabeEnHueco = wr.Height <= altura + TOL;
            bool usarTerreno = _hayTerreno && cabeEnHueco;
            EncofradoUtils.Log(LOG_PREFIX,
                $"Arriostre automático: H={wr.Height / FT_M:F2}m, " +
                $"umbral={altura / FT_M:F2}m, terreno={_hayTerreno} " +
                $"→ {(usarTerreno ? "contra terreno" : "escalonado")}");
            return usarTerreno;
        }

        /// <summary>
        /// Clavado del puntal: en el pie, uña vertical hacia el durmiente; en la cabeza, uña
        /// horizontal hacia el pie derecho, acortada para no salir del apoyo.
        /// </summary>
        private void ClavarPuntalDiagonal(XYZ pie, XYZ cabeza, XYZ lat, XYZ haciaAfuera,
            double esp, double anch, double espDetras)
        {
            if (!HayClavos) return;
            try
            {
                double diam = _parametros.ClavoDiam;
                double largo = _parametros.ClavoLargo;
                var dirPuntal = cabeza - pie;
                if (dirPuntal.IsZeroLength()) return;
                double longPuntal = dirPuntal.GetLength();
                var u = dirPuntal.Normalize();
                var hacia = haciaAfuera.Normalize();
                // n is the brace's width direction, perpendicular to its axis and the lateral
                // axis; it is flipped upward so nails start on the upper face.
                var n = u.CrossProduct(lat.Normalize());
                if (n.IsZeroLength()) return;
                n = n.Normalize() * (anch * 0.5);
                if (n.Z < 0) n = n.Negate();   // la cara superior del puntal

                // Inset from each end is MIN_SEGMENT_LEN_FT × width or three nail diameters,
                // whichever is larger, but never more than a quarter of the brace.
                double durmienteT = Math.Min(Math.Max(anch * MIN_SEGMENT_LEN_FT, diam * 3.0), longPuntal * 0.25);

                // Pie: uña vertical hacia el durmiente
                var arranqueArriba = pie + u * durmienteT + n;
                // Foot nail is driven straight down into the sill, its length capped at its height
                // above the foot plus 60 % of the brace thickness.
                double opAlturaArriba = arranqueArriba.Z - pie.Z;
                if (opAlturaArriba > TOL)
                {
                    EncofradoUtils.AgregarClavos(_writer, new[] { arranqueArriba }, XYZ.BasisZ.Negate(), Math.Min(largo, opAlturaArriba + esp * 0.6),
                        _parametros.ClavoVuelo, diam, MaterialAcero, "Clavo Puntal-Parante");
                }

                // Cabeza: uña horizontal hacia el pie derecho
                double opLong = -u.DotProduct(haciaAfuera.Normalize());
                // opLong is how far the brace runs back toward the wall per unit length; it
                // converts the head inset into horizontal travel.
                double opApoyo = n.DotProduct(haciaAfuera.Normalize());
                double opLargo = durmienteT;
                double opHueco = largo - espDetras * 0.8 - opApoyo;
                // When the nail budget left after the stud and the face offset is shorter than
                // that travel, the inset is reduced to fit, never below zero.
                if (opLong > TOL && opHueco < opLargo * opLong)
                    opLargo = Math.Max(0, opHueco / opLong);
                var arranqueAbajo = cabeza - u * opLargo + n;
                double h = (arranqueAbajo - cabeza).DotProduct(hacia);
                // The head nail is made only when its start lies outward of the head point.
                if (h > TOL)
                {
                    EncofradoUtils.AgregarClavos(_writer, new[] { arranqueAbajo }, hacia.Negate(), Math.Min(largo, h + espDetras * 0.8),
                        _parametros.ClavoVuelo, diam, MaterialAcero, "Clavo Puntal-Pie");
                }
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, "Clavos de puntal: " + ex.Message, EncofradoUtils.LogLevel.Warning);
            }
        }

        /// <summary>Clavado de una tornapunta: una uña en cada extremo, saliendo de la cara del mismo lado.</summary>
        private void ClavarTornapunta(XYZ pie, XYZ cabeza, XYZ lateral, double esp, double anch)
        {
            double diam = _parametros.ClavoDiam;
            double largo = _parametros.ClavoLargo;
            if (diam < TOL || largo < TOL) return;
            try
            {
                var hacia = lateral.Normalize();
                // Useful length is capped at the thickness plus half the width.
                double largoUtil = Math.Min(largo, esp + anch * 0.5);

                // Inset from each end is 0.35 × width or four nail diameters, whichever is larger.
                double t = Math.Max(anch * 0.35, diam * 4.0);
                // eje de la tornapunta
                var ejeHacia = cabeza - pie;
                if (ejeHacia.IsZeroLength()) return;
                var e = ejeHacia.Normalize();
                // Two nails, one near each end, each starting half a thickness out on the lateral
                // side and driven back.
                var origen = new List<XYZ>
                {
                    pie    + e * t + hacia * (esp * 0.5),
                    cabeza - e * t + hacia * (esp * 0.5)
                };
                EncofradoUtils.AgregarClavos(_writer, origen, hacia.Negate(),
                    largoUtil, _parametros.ClavoVuelo, diam, MaterialAcero, "Clavo Tornapunta");
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, "Clavos de tornapunta: " + ex.Message, EncofradoUtils.LogLevel.Warning);
            }
        }

        /// <summary>
        /// Arriostre contra terreno por cada puntal: estaca hincada en el terreno, refuerzo horizontal
        /// del marco entre el pie derecho y la estaca, y tornapunta desde lo alto del muro hasta la
        /// cabeza del marco.
        /// </summary>
        private void CrearEstacasLaterales(WallRef wr, List<double> posT, int sign)
        {
            double espPun = _parametros.EspesorPuntales;
            double anchoPun = _parametros.AnchoPuntales;
            double sepBase = _parametros.SeparacionBasePuntales;
            // Unlike stepped braces, this path needs no setback or level spacing; zero setback
            // lets the height rule alone set the stake distance.
            if (espPun < TOL || anchoPun < TOL) return;

            double normalOffset = wr.Thickness / 2.0 + _parametros.EspesorTablas + _parametros.EspesorSoleras + _parametros.EspesorPies;
            var alturaMuro = Math.Max(wr.Height, TOL);
            // Distancia de la estaca al pie del muro: al menos H·tan 30°, acotada a 2,5 m
            double distDur = Math.Max(sepBase, alturaMuro * 0.5773502691896258);
            // Example: a 3 m wall (9.84 ft) gives 5.68 ft; an 8 m wall would give 15.2 ft and is
            // capped at 8.2 ft.
            distDur = Math.Min(distDur, 8.202099737532807);
            // Profundidad enterrada: 60 % de la altura, mínimo 0,25 m, con tope EstacaEnterradaMax
            double dEnt = Math.Min(Math.Max(wr.Height * 0.60, 0.8202099737532808), _parametros.EstacaEnterradaMax);
            // The tip is at most 35 % of the buried depth. Example: 1.97 ft buried with a 10 cm
            // tip → 0.33 ft tip and 1.64 ft of full section.
            double dPunta = Math.Min(_parametros.PuntaEstaca, dEnt * 0.35);   // punta = tramo de sección reducida
            double tramoEnterrado = dEnt - dPunta;
            // No stakes when nothing of full section would be buried.
            if (tramoEnterrado <= TOL) return;

            foreach (double t in posT)
            {
                if (!ProyectarSobreCenterline(wr, t, out var pC, out var eLat, out var localN)) continue;

                // durmiente is the outer face of the studs at this position; costado is the stake
                // location, distDur further out.
                var durmiente = pC + localN * ((double)sign * (normalOffset));
                var costado = new XYZ(durmiente.X, durmiente.Y, wr.ZBase) + localN * ((double)sign * (distDur));
                var posPie = new XYZ(costado.X, costado.Y, wr.ZBase);
                var plumb = eLat.Normalize();
                var haciaAfuera = (localN * sign).Normalize();
                // Terrain elevation at both points; the frame sits on the higher one so it never
                // ends up below ground.
                double cotaDur = CotaTerrenoEn(durmiente.X, durmiente.Y, wr.ZBase);
                double cotaCosto = CotaTerrenoEn(costado.X, costado.Y, wr.ZBase);
                double baseMarco = Math.Max(cotaDur, cotaCosto);
                double cabezaPor = Math.Max(_parametros.EstacaSobresale, 0);
                // The stake head is the terrain at the stake plus the protrusion.
                double cabezaL = cotaCosto + cabezaPor;

                // ---- Estaca: enterrada bajo la cota del terreno y aflorando sobre ella
                try
                {
                    // Shaft length above the tip is the buried part plus the protrusion; the
                    // reported length adds the tip.
                    double largoE = tramoEnterrado + cabezaPor;
                    // Square section centred on the stake point, oriented to the axis direction
                    // and the outward normal.
                    var basePuntaEstaca = new XYZ(posPie.X, posPie.Y, cotaCosto - tramoEnterrado);
                    var e0 = basePuntaEstaca + plumb * (anchoPun / 2.0) + haciaAfuera * (espPun / 2.0);
                    var e1 = basePuntaEstaca - plumb * (anchoPun / 2.0) + haciaAfuera * (espPun / 2.0);
                    var e2 = basePuntaEstaca - plumb * (anchoPun / 2.0) - haciaAfuera * (espPun / 2.0);
                    var e3 = basePuntaEstaca + plumb * (anchoPun / 2.0) - haciaAfuera * (espPun / 2.0);
                    var estaca = EncofradoUtils.CrearEstacaConPunta(e0, e1, e2, e3, largoE, dPunta, _materialId);
                    DS(estaca, PiezaEncofrado.Estaca, "Lateral",
                        DimensionesPieza.De(espPun, anchoPun, largoE + dPunta));
                }
                catch (Exception ex)
                {
                    EncofradoUtils.Log(LOG_PREFIX, "Error: " + ex.Message, EncofradoUtils.LogLevel.Warning);
                }

                // ---- Refuerzo del marco: pieza horizontal entre el pie derecho y la estaca
                double marcoCota = baseMarco + cabezaPor * 0.5;
                double baseCota = Math.Max(marcoCota - anchoPun * 0.5, baseMarco);
                try
                {
                    var refMarco0 = new XYZ(durmiente.X, durmiente.Y, baseCota);
                    // Runs from the stud face to the far side of the stake.
                    var refMarco1 = new XYZ(posPie.X, posPie.Y, baseCota) + haciaAfuera * (espPun * 0.5);
                    var refDir = refMarco1 - refMarco0;
                    double refLen = refDir.GetLength();
                    if (refLen > TOL)
                    {
                        var refU = refDir.Normalize();
                        var q0 = refMarco0 + plumb * (espPun / 2.0);
                        var q1 = refMarco0 - plumb * (espPun / 2.0);
                        var q2 = q1 + refU * refLen;
                        var q3 = q0 + refU * refLen;
                        var solRef = EncofradoUtils.CrearSolidoRectangular(q0, q1, q2, q3, anchoPun, _materialId);
                        if (DS(solRef, PiezaEncofrado.Arriostre, "Refuerzo Marco",
                            DimensionesPieza.De(espPun, anchoPun, refLen)) != null)
                            ClavarTornapunta(refMarco0, refMarco1, plumb, espPun, anchoPun);
                    }
                }
                catch (Exception ex)
                {
                    EncofradoUtils.Log(LOG_PREFIX, "Refuerzo marco: " + ex.Message, EncofradoUtils.LogLevel.Warning);
                }

                // ---- Tornapunta: desde lo alto del muro hasta la cabeza del marco, sobre el refuerzo
                try
                {
                    // The brace reaches the stud face just under the wall top, never lower than
                    // one brace thickness above the base.
                    double extremoBrazo = Math.Max(wr.ZTop - TOL, wr.ZBase + espPun);
                    var pBrazo = new XYZ(durmiente.X, durmiente.Y, extremoBrazo);
                    // The brace foot sits on the stake at one brace width above the frame's base
                    // or at the stake head, whichever is lower.
                    var cabezaPuntal = new XYZ(posPie.X, posPie.Y, Math.Min(baseCota + anchoPun, cabezaL));
                    // Drawn from the stake up to the wall, so the foot is cut level at the stake
                    // and the head against the wall face.
                    var rodSol = CrearDiagonalConCortes(cabezaPuntal, pBrazo, eLat, localN * sign,
                        espPun, anchoPun, wr.ZTop);
                    if (DS(rodSol, PiezaEncofrado.Tornapunta, "Lateral",
                        DimensionesPieza.De(espPun, anchoPun, cabezaPuntal.DistanceTo(pBrazo))) != null)
                        ClavarPuntalDiagonal(cabezaPuntal, pBrazo, eLat, localN * sign,
                            espPun, anchoPun, _parametros.EspesorPies);
                }
                catch (Exception ex)
                {
                    EncofradoUtils.Log(LOG_PREFIX, "Error: " + ex.Message, EncofradoUtils.LogLevel.Warning);
                }
            }
        }

        /// <summary>
        /// Sólido de una pieza diagonal con corte horizontal en el pie y corte vertical contra la cara
        /// en la cabeza. Con <paramref name="zTope"/> la cabeza se rebaja para no pasar de esa cota.
        /// </summary>
        private Solid CrearDiagonalConCortes(XYZ pie, XYZ cabeza, XYZ along, XYZ haciaAfuera,
            double esp, double anch, double? zTope = null)
        {
            // With a ceiling, a trial polygon is built first; if its highest corner exceeds zTope,
            // the head point is lowered by the excess before the solid is built.
            if (zTope.HasValue)
            {
                // La pieza no debe sobrepasar la parte superior del encofrado
                var verts = ConstruirDiagonal(pie, cabeza, along, haciaAfuera, anch);
                if (verts != null)
                {
                    double zCabezaReal = verts.Max(p => p.Z);
                    double extension = zCabezaReal - zTope.Value;
                    if (extension > TOL)
                        cabeza = new XYZ(cabeza.X, cabeza.Y, cabeza.Z - extension);
                }
            }

            var dir = cabeza - pie;
            // Null when the ends coincide, the axis is parallel to along, or the piece is
            // horizontal or parallel to the face.
            if (dir.IsZeroLength()) return null;
            var u = dir.Normalize();
            var astraline = along.Normalize();
            var lateralFleje = u.CrossProduct(astraline);
            if (lateralFleje.IsZeroLength()) return null;
            // Half-width offset within the brace's plane, perpendicular to both its axis and
            // along.
            lateralFleje = lateralFleje.Normalize() * (anch * 0.5);

            var hacia = haciaAfuera.Normalize();
            double denomZ = u.Z;
            double denomOut = u.DotProduct(hacia);
            if (Math.Abs(denomZ) < TOL || Math.Abs(denomOut) < TOL) return null;

            var baseT = pie + lateralFleje;
            var baseI = pie - lateralFleje;
            double zApoyo = pie.Z;

            // Pie: corte horizontal a la cota de apoyo; cabeza: corte contra el plano de la cara
            XYZ PuntoFinal(XYZ desde) => desde + u * ((zApoyo - desde.Z) / denomZ);
            // PuntoFinal slides a point along the axis to the foot elevation; PuntoCabeza slides
            // it to the plane through cabeza whose normal is haciaAfuera, the stud face.
            XYZ PuntoCabeza(XYZ desde) => desde + u * ((cabeza - desde).DotProduct(hacia) / denomOut);

            // Shifted back half the thickness so the extrusion along along is centred on the axis.
            var offset = astraline * (-esp * 0.5);

            var p0T = PuntoFinal(baseT) + offset;
            var p1T = PuntoFinal(baseI) + offset;
            var p2T = PuntoCabeza(baseI) + offset;
            var p3T = PuntoCabeza(baseT) + offset;

            return EncofradoUtils.CrearSolidoDesde4Puntos(p0T, p1T, p2T, p3T, astraline, esp, _materialId);
        }

        /// <summary>
        /// Polígono de la cara de la pieza diagonal: en el pie, corte horizontal a la cota de apoyo;
        /// en la cabeza, corte contra el plano de la cara.
        /// </summary>
        private List<XYZ> ConstruirDiagonal(XYZ pie, XYZ cabeza, XYZ along, XYZ haciaAfuera, double anch)
        {
            // Same four corners as CrearDiagonalConCortes before the thickness shift; it is used
            // only to find the highest corner.
            var dir = cabeza - pie;
            if (dir.IsZeroLength()) return null;
            var u = dir.Normalize();
            var w = along.Normalize();
            var lateral = u.CrossProduct(w);
            if (lateral.IsZeroLength()) return null;
            lateral = lateral.Normalize() * (anch * 0.5);

            var hacia = haciaAfuera.Normalize();
            double denomP = u.Z;
            double denomQ = u.DotProduct(hacia);
            if (Math.Abs(denomP) < TOL || Math.Abs(denomQ) < TOL) return null;

            var baseT = pie + lateral;
            var baseI = pie - lateral;
            double zApoyo = pie.Z;
            return new List<XYZ>
            {
                // 1) En el pie: corte a la cota de apoyo
                baseT + u * ((zApoyo - baseT.Z) / denomP),
                baseI + u * ((zApoyo - baseI.Z) / denomP),
                // 2) En la cabeza: corte contra la cara
                baseI + u * ((cabeza - baseI).DotProduct(hacia) / denomQ),
                baseT + u * ((cabeza - baseT).DotProduct(hacia) / denomQ)
            };
        }

        // =====================================================================
        //  TAPAS LATERALES (cierre frontal del encofrado)
        // =====================================================================

        /// <summary>
        /// Cierra cada extremo libre del muro con tapa, soleras, pies derechos y puntales. Solo si
        /// ningún otro muro se une a ese extremo.
        /// </summary>
        private void CrearTapasLaterales(WallRef wr, Autodesk.Revit.DB.Wall wall,
            List<double> solerasZ)
        {
            if (wr.Segments == null || wr.Segments.Count == 0) return;
            try
            {
                double largoTotal = wr.Segments.Sum(s => s.Length);
                // Axis ends at t = 0 and t = total length; the start cap faces backward along the
                // axis and the end cap forward.
                if (!ProyectarSobreCenterline(wr, 0, out var p0, out var lat0, out var normal0)) return;
                if (!ProyectarSobreCenterline(wr, largoTotal, out var p1, out var lat1, out var normal1)) return;

                // A cap is made only at an end with no joined element.
                if (ExtremoLibre(wall, 0)) CrearTapa(wr, p0, lat0.Negate(), normal0, solerasZ);
                if (ExtremoLibre(wall, 1)) CrearTapa(wr, p1, lat1, normal1, solerasZ);
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, "Tapas laterales: " + ex.Message, EncofradoUtils.LogLevel.Warning);
            }
        }

        /// <summary>Cota del terreno bajo un punto, interpolada desde los puntos del terreno</summary>
        private double CotaTerrenoEn(double x, double y, double fallback)
        {
            // Built on first use in each run from all topography points and kept in the field, so
            // later walls of the same run reuse the same points.
            if (_campoTerreno == null)
                _campoTerreno = ContractDocuments.InverseDistanceInterpolator.Create(RecolectarPuntosTerreno(), fallback);
            // With no terrain points the caller's fallback, the wall base, is returned.
            return _campoTerreno.Cantidad == 0 ? fallback : _campoTerreno.Interpolate(x, y);
        }

        /// <summary>Vértices de la topografía del proyecto para interpolar</summary>
        private List<XYZ> RecolectarPuntosTerreno()
        {
            var pts = new List<XYZ>();
            try
            {
                // Only the topography category is scanned; each element is read on its own, so one
                // failure loses only that element's points.
                var categorias = new[] { BuiltInCategory.OST_Topography };
                foreach (var cat in categorias)
                {
                    var lista = new FilteredElementCollector(_document)
                        .OfCategory(cat).WhereElementIsNotElementType();
                    foreach (var e in lista)
                    {
                        try
                        {
                            var puntos = ContractDocuments.TopographyPoints.GetPoints(e);
                            if (puntos != null && puntos.Count > 0) pts.AddRange(puntos);
                        }
                        catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Encofra", "ApplyEncofradoMuroEventHandler.RecolectarPuntosTerreno", ex); }
                    }
                }
                EncofradoUtils.Log(LOG_PREFIX, $"Terreno: {pts.Count} vértice(s) para interpolar la cota de los marcos");
            }
            catch (Exception ex) { EncofradoUtils.Log(LOG_PREFIX, "Puntos de terreno: " + ex.Message, EncofradoUtils.LogLevel.Warning); }
            return pts;
        }

        /// <summary>
        /// true si ningún otro muro se une al extremo: el borde del encofrado es libre y merece tapa.
        /// extremo 0 = inicio de la curva de ubicación, 1 = final.
        /// </summary>
        private static bool ExtremoLibre(Autodesk.Revit.DB.Wall wall, int extremo)
        {
            try
            {
                // A wall without a location curve counts as free at both ends, and so does any
                // error.
                if (wall.Location is not LocationCurve lc) return true;
                var colindantes = lc.get_ElementsAtJoin(extremo);
                if (colindantes == null) return true;
                // Any other element joined at that end, wall or not, makes it not free;
                // ExtensionEnJunta, by contrast, counts only walls.
                foreach (var el in colindantes)
                    if (el != null && el.Id != wall.Id) return false;
                return true;
            }
            catch { return true; }
        }

        /// <summary>Tapa del extremo libre: tablero que cierra el muro de cara a cara, con su respaldo.</summary>
        private void CrearTapa(WallRef wr, XYZ extremo, XYZ haciaAfuera, XYZ normal, List<double> solerasZ)
        {
            double espTab = _parametros.EspesorTablas;
            if (espTab < TOL || wr.Height < TOL) return;

            // The cap spans the wall and both board layers: half the thickness plus one board on
            // each side.
            double medio = wr.Thickness / 2.0 + espTab;
            var lat = normal.Normalize();
            var afuera = haciaAfuera.Normalize();

            double zB = wr.ZBase + _parametros.OffsetBaseM;
            double zT = wr.ZTop - _parametros.OffsetTopM;
            double alto = zT - zB;
            if (alto < TOL) return;

            // Plan outline runs across the wall at the axis end and one board thickness outward;
            // the solid is then given the offset height.
            var baseExtremo = new XYZ(extremo.X, extremo.Y, zB);
            var p0 = baseExtremo + lat * medio;
            var p1 = baseExtremo - lat * medio;
            var p2 = p1 + afuera * espTab;
            var p3 = p0 + afuera * espTab;

            try
            {
                var sol = EncofradoUtils.CrearSolidoRectangular(p0, p1, p2, p3, alto, _materialId);
                DS(sol, PiezaEncofrado.Tablon, "Tapa Lateral",
                    DimensionesPieza.De(espTab, medio * 2.0, alto));
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, "Tapa lateral: " + ex.Message, EncofradoUtils.LogLevel.Warning);
            }

            // Backing is added even if the cap board itself failed.
            CrearRespaldoDeTapa(wr, baseExtremo, lat, afuera, medio, zB, zT, solerasZ);
        }

        /// <summary>Soleras, pies derechos y puntales que respaldan la tapa de un extremo libre.</summary>
        private void CrearRespaldoDeTapa(WallRef wr, XYZ baseExtremo, XYZ lat, XYZ afuera, double medio,
            double zB, double zT, List<double> solerasZ)
        {
            double espTab = _parametros.EspesorTablas;
            double espSol = _parametros.EspesorSoleras;
            double anchoSol = _parametros.AnchoSoleras;
            double espPies = _parametros.EspesorPies;
            double anchoPies = _parametros.AnchoPies;

            // Soleras a lo ancho de la tapa, a las mismas cotas que las del muro
            if (espSol > TOL && anchoSol > TOL && solerasZ != null && solerasZ.Count > 0)
            {
                // Cap wales lie against the outside of the cap board at the wall's wale levels and
                // span its full width.
                var caraSolera = baseExtremo + afuera * espTab;
                foreach (double zSolera in solerasZ)
                {
                    double zMin = zSolera - anchoSol / 2.0;
                    double zMax = zSolera + anchoSol / 2.0;
                    var p0 = new XYZ(caraSolera.X - lat.X * medio, caraSolera.Y - lat.Y * medio, zMin);
                    var p1 = new XYZ(caraSolera.X + lat.X * medio, caraSolera.Y + lat.Y * medio, zMin);
                    var p2 = new XYZ(p1.X, p1.Y, zMax);
                    var p3 = new XYZ(p0.X, p0.Y, zMax);
                    try
                    {
                        var sol = EncofradoUtils.CrearSolidoDesde4Puntos(p0, p1, p2, p3, afuera, espSol, _materialId);
                        if (DS(sol, PiezaEncofrado.Solera, "Tapa",
                            DimensionesPieza.De(espSol, anchoSol, medio * 2.0)) != null)
                            ClavarSolera(p0, p1, zSolera, afuera, "Clavo Solera-Tapa");
                    }
                    catch (Exception ex)
                    {
                        EncofradoUtils.Log(LOG_PREFIX, "Solera de tapa: " + ex.Message, EncofradoUtils.LogLevel.Warning);
                    }
                }
            }

            // Pies derechos por fuera de las soleras de la tapa
            if (espPies > TOL && anchoPies > TOL && zT - zB > TOL)
            {
                // Cap studs sit outside the cap wales, at lateral offsets from
                // PosicionesPiesDeTapa.
                var caraPies = baseExtremo + afuera * (espTab + espSol);
                foreach (double desp in PosicionesPiesDeTapa(medio * 2.0, anchoPies))
                {
                    double cx = caraPies.X + lat.X * desp;
                    double cy = caraPies.Y + lat.Y * desp;
                    var p0 = new XYZ(cx - lat.X * anchoPies / 2.0, cy - lat.Y * anchoPies / 2.0, zB);
                    var p1 = new XYZ(cx + lat.X * anchoPies / 2.0, cy + lat.Y * anchoPies / 2.0, zB);
                    var p2 = new XYZ(p1.X, p1.Y, zT);
                    var p3 = new XYZ(p0.X, p0.Y, zT);
                    try
                    {
                        var sol = EncofradoUtils.CrearSolidoDesde4Puntos(p0, p1, p2, p3, afuera, espPies, _materialId);
                        if (DS(sol, PiezaEncofrado.PieDerecho, "Tapa",
                            DimensionesPieza.De(espPies, anchoPies, zT - zB)) != null)
                            ClavarPieDerecho(new XYZ(cx, cy, zB), solerasZ, afuera);
                    }
                    catch (Exception ex)
                    {
                        EncofradoUtils.Log(LOG_PREFIX, "Pie derecho de tapa: " + ex.Message, EncofradoUtils.LogLevel.Warning);
                    }
                }
            }

            // Cap braces follow the same switch as the wall braces.
            if (_parametros.ColocarPuntales) CrearPuntalDeTapa(wr, baseExtremo, lat, afuera);
        }

        /// <summary>Desplazamientos laterales de los pies de la tapa, centrados y separados a lo sumo DistanciaPies.</summary>
        private List<double> PosicionesPiesDeTapa(double anchoTapa, double anchoPie)
        {
            var result = new List<double>();
            if (anchoTapa < TOL) return result;

            double dist = _parametros.DistanciaPies;
            // util is the width available to stud centres once half a stud is kept clear at each
            // edge.
            double util = anchoTapa - anchoPie;
            if (dist < TOL || util <= TOL)
            {
                result.Add(0);
                return result;
            }

            // Count chosen so no gap exceeds DistanciaPies; 1e-9 keeps an exact multiple from
            // adding a stud. Example: cap 2 ft, 0.25 ft studs, 1 ft spacing → util 1.75 → 3 studs
            // at −0.875, 0 and 0.875.
            int n = (int)Math.Ceiling(util / dist - 1e-9) + 1;
            if (n <= 1)
            {
                result.Add(0);
                return result;
            }

            double paso = util / (n - 1);
            for (int i = 0; i < n; i++) result.Add(-util / 2.0 + i * paso);
            return result;
        }

        /// <summary>Puntales diagonales que apuntalan la tapa del extremo libre, uno por nivel.</summary>
        private void CrearPuntalDeTapa(WallRef wr, XYZ baseExtremo, XYZ lat, XYZ afuera)
        {
            double espPun = _parametros.EspesorPuntales;
            double anchoPun = _parametros.AnchoPuntales;
            double sepBase = _parametros.SeparacionBasePuntales;
            double altApoyo = _parametros.AlturaApoyoPuntales;
            if (espPun < TOL || anchoPun < TOL || sepBase < TOL || altApoyo < TOL) return;

            double espDetras = _parametros.EspesorTablas + _parametros.EspesorSoleras + _parametros.EspesorPies;
            var alturas = NivelesPuntal.Alturas(wr.Height, altApoyo, 6);
            // Cap braces reach the outer face of the cap's board, wale and stud stack.
            var cara = baseExtremo + afuera * espDetras;

            for (int i = 0; i < alturas.Count; i++)
            {
                double zApoyo = Math.Min(wr.ZBase + alturas[i], wr.ZTop - TOL);
                // Same stepped setback as the wall braces: each level steps a further 35 % of the
                // base setback away from the cap.
                double retroceso = sepBase * (1.0 + i * 0.35);
                var suelo = baseExtremo + afuera * (espDetras + retroceso);
                var apoyoSuelo = new XYZ(suelo.X, suelo.Y, wr.ZBase);
                var pie = new XYZ(suelo.X, suelo.Y, wr.ZBase + espPun);
                var cabeza = new XYZ(cara.X, cara.Y, zApoyo);
                var span = cabeza - pie;
                if (span.IsZeroLength()) continue;

                // The sill goes under each foot before its brace, sized by the brace's vertical
                // component.
                CrearParanteBase(apoyoSuelo, lat, afuera, span.Normalize().Z);
                try
                {
                    var sol = CrearDiagonalConCortes(pie, cabeza, lat, afuera, espPun, anchoPun, wr.ZTop);
                    if (DS(sol, PiezaEncofrado.Puntal, $"Tapa_N{i + 1}",
                        DimensionesPieza.De(espPun, anchoPun, pie.DistanceTo(cabeza))) != null)
                        ClavarPuntalDiagonal(pie, cabeza, lat, afuera, espPun, anchoPun, _parametros.EspesorPies);
                }
                catch (Exception ex)
                {
                    EncofradoUtils.Log(LOG_PREFIX, "Puntal de tapa: " + ex.Message, EncofradoUtils.LogLevel.Warning);
                }
            }
        }

        /// <summary>Durmiente en el suelo sobre el que apoya el pie de un puntal.</summary>
        private void CrearParanteBase(XYZ baseGround, XYZ along, XYZ normalOut, double componenteVerticalEje)
        {
            double espPun = _parametros.EspesorPuntales;
            double anchoPun = _parametros.AnchoPuntales;
            double alto = espPun;
            if (espPun < TOL || anchoPun < TOL) return;
            try
            {
                // The sill's offset outward from the foot point and its length come from
                // ApoyoDePuntal.Calcular, fed the brace width, its vertical component, the
                // thickness and half the thickness.
                var apoyo = ApoyoDePuntal.Calcular(anchoPun, componenteVerticalEje, espPun, espPun * 0.5);
                var hacia = normalOut.Normalize();
                var origen = baseGround + hacia * apoyo.Desde;
                // The sill is a brace-width band across the given direction, one brace thickness
                // tall, extruded outward by its computed length.
                var p0 = origen - along * (anchoPun / 2.0);
                var p1 = origen + along * (anchoPun / 2.0);
                var p2 = new XYZ(p1.X, p1.Y, baseGround.Z + alto);
                var p3 = new XYZ(p0.X, p0.Y, baseGround.Z + alto);
                var sol = EncofradoUtils.CrearSolidoDesde4Puntos(p0, p1, p2, p3, hacia, apoyo.Largo, _materialId);
                DS(sol, PiezaEncofrado.Parante, "Base",
                    DimensionesPieza.De(alto, anchoPun, apoyo.Largo));
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log(LOG_PREFIX, "Error: " + ex.Message, EncofradoUtils.LogLevel.Warning);
            }
        }
    }
}
