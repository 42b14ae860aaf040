/*
 * Builds timber formwork around chosen structural footings in one Revit transaction, or deletes
 * formwork made by earlier runs. ExecutarEncofrado or Quitar takes a busy flag, stores the request
 * in fields and raises the external event. Revit then calls Execute, which checks the document,
 * runs generation or removal and always clears the flag. Generation reads each footing's vertical
 * walls as planar or cylindrical faces and gives each a plank-thick skin trimmed against nearby
 * concrete and at corners. It then lays courses, stakes, braces, ledgers, anchor stakes and nails.
 * Encajar clips each piece against neighbours and pieces already placed on that footing before the
 * shared writer records it.
 */
using Annotations;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Helpers.Encofra;
using MelmeBex.Helpers.EncofraModelado;
using MelmeBex.Localization;
using MelmeBex.Models.Encofra.Diseno;
using ContractDocuments;
using Diagnostics2;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace MelmeBex.Helpers.Encofra
{
    /// <summary>
    /// Encofrado de zapatas.
    ///
    /// Sobre cada pared libre de la zapata se colocan tablones en hiladas, estacas hincadas
    /// entre las juntas, tornapuntas con su solera, estacas de anclaje y clavos. Lo que choca
    /// con el concreto vecino o con lo ya colocado se recorta o se omite.
    /// </summary>
    public class ApplyEncofradoZapataEventHandler : IExternalEventHandler
    {
        #region --- Constantes -----------------------------------------------------
        // Unidades: los pies internos de Revit.

        const string LOG_PREFIX = "[Encofra - Zapata]";

        /// <summary>
        /// Worked value: a 2 in stake width becomes 2/12 = 0.1667 ft.
        /// </summary>
        const double INCH_TO_FEET = 1.0 / 12.0;
        /// <summary>
        /// Worked value: 1 m becomes 3.2808 ft, so 0.01 m of contact overlap is about 0.0328 ft.
        /// </summary>
        const double METER_TO_FEET = 1.0 / 0.3048;

        /// <summary>Una pared cuya normal tiene una componente vertical mayor que esto no es
        /// vertical.</summary>
        const double SENO_VERTICAL = 0.02;

        /// <summary>Pies que una pieza se mete en el concreto al que se une.</summary>
        const double HOLGURA_CONTACTO = 0.01 * METER_TO_FEET;

        const double SOBRANTE_MINIMO = 1.0 * INCH_TO_FEET;

        /// <summary>Holgura de la estaca.</summary>
        const double MARGEN_ESTACA = 0.5 * INCH_TO_FEET;

        /// <summary>Cuánto bajo el borde superior acaba la cabeza de la tornapunta.</summary>
        const double BAJO_CABEZA = 0.025 * METER_TO_FEET;

        /// <summary>Diferencia de cotas hasta la que una cara se da por apoyada en el suelo.</summary>
        const double TOLERANCIA_SUELO = 0.02 * METER_TO_FEET;

        /// <summary>Tolerancia entre caras, pies.</summary>
        const double TOLERANCIA_ESQUINA = 0.003;

        /// <summary>Por debajo de esto un choque es un roce sin importancia.</summary>
        const double VOL_CHOQUE = 1e-6;

        /// <summary>El área mínima de cara libre que se intenta encofrar.</summary>
        const double AREA_MINIMA = 0.01;
        #endregion

        #region --- Campos ---------------------------------------------------------
        /// <summary>
        /// Request state written by ExecutarEncofrado or Quitar before the event is raised, and
        /// read by Execute when Revit runs it.
        /// </summary>
        private Document _document;
        /// <summary>
        /// Rebuilt from the caller's dictionary on every ExecutarEncofrado call, so the stake
        /// spacing that AplicarDisenoACI may write here lasts for that run only.
        /// </summary>
        private ParametrosZapata _parameters;
        private List<LinkedElementContext> _footingContexts = new List<LinkedElementContext>();
        /// <summary>
        /// When true, no neighbours are collected and the writer is told not to respect the model,
        /// so pieces are not trimmed against surrounding concrete.
        /// </summary>
        private bool _completo;

        /// <summary>
        /// Raised by Lanzar. While it is null a request cannot run, and the busy flag is released
        /// at once.
        /// </summary>
        private ExternalEvent _externalEvent;
        /// <summary>
        /// One writer per generation run. Every piece of every footing goes through it, and the
        /// run's result is committed and reported through it.
        /// </summary>
        private EncofradoWriter _writer;
        private ElementId _materialId = ElementId.InvalidElementId;
        private ElementId _materialAceroId = ElementId.InvalidElementId;
        /// <summary>
        /// Chooses between generation and removal in Execute. It is set together with the document
        /// and contexts before Lanzar.
        /// </summary>
        private Accion _accion;
        /// <summary>
        /// Busy flag, 0 or 1. Reservar sets it atomically, and every exit path that does not reach
        /// Execute clears it.
        /// </summary>
        private int _ocupado;

        /// <summary>Lo que ya hay construido alrededor.</summary>
        private List<EncofradoObstaculos.Obstaculo> _vecinos = new List<EncofradoObstaculos.Obstaculo>();
        /// <summary>Lo grabado en esta misma pasada: también se choca contra ello.</summary>
        private List<(Solid Solido, BoundingBoxXYZ Bbox, string Que)> _propias =
            new List<(Solid, BoundingBoxXYZ, string)>();
        /// <summary>
        /// Pieces dropped by Encajar over the whole run, across all footings. It is reset before
        /// the loop and reported once as a warning.
        /// </summary>
        private int _omitidas;

        private enum Accion { Encofrar, Quitar }
        #endregion

        #region --- Lanzamiento ----------------------------------------------------
        /// <summary>
        /// Must be called once before any request; otherwise Lanzar releases the flag and nothing
        /// runs.
        /// </summary>
        public void SetExternalEvent(ExternalEvent externalEvent) => _externalEvent = externalEvent;

        /// <param name="footings">Zapatas anfitrionas, sin vínculo.</param>
        public void ExecutarEncofrado(Document document, List<Element> footings, Dictionary<string, object> parametros)
        {
            // Null footings are skipped and a null list becomes an empty one, which ValidateData
            // later rejects with a message.
            var contextos = footings?
                .Where(f => f != null)
                .Select(LinkedElementContext.FromHost)
                .ToList() ?? new List<LinkedElementContext>();

            ExecutarEncofrado(document, contextos, parametros);
        }

        /// <summary>Encofra zapatas. El contexto permite usar pisos o zapatas de un vínculo cargado.</summary>
        public void ExecutarEncofrado(Document document, List<LinkedElementContext> footingContexts, Dictionary<string, object> parametros)
        {
            // A second request while one is pending returns here after a warning, and the pending
            // request is left untouched.
            if (!Reservar()) return;

            // Any failure while reading parameters clears the busy flag by hand, because Execute,
            // which normally clears it, will never run for this request.
            try
            {
                _accion = Accion.Encofrar;
                _document = document;
                // Contexts with no element are dropped now. Execute filters again for elements
                // deleted between the raise and the run.
                _footingContexts = footingContexts?.Where(c => c?.Element != null).ToList() ?? new List<LinkedElementContext>();
                // Missing keys, and numbers that are NaN, infinite or not positive, fall back to
                // the first preset's values.
                _parameters = ParametrosZapata.Desde(parametros ?? new Dictionary<string, object>());
                _completo = EncofradoOpciones.Completo(parametros);
                Lanzar();
            }
            catch (Exception ex)
            {
                _ocupado = 0;
                Dialogs.ShowMessage(Lang.Get("Common_Error"),
                    string.Format(Lang.Get("Encofra_GenericErrorFmt"), ex.Message), Dialogs.MessageIcon.Error);
            }
        }

        /// <summary>
        /// Removal request: it stores no parameters, and an empty footing list means remove every
        /// footing's formwork after confirmation.
        /// </summary>
        public void Quitar(Document document, List<LinkedElementContext> footingContexts)
        {
            if (!Reservar()) return;
            _accion = Accion.Quitar;
            _document = document;
            _footingContexts = footingContexts?.Where(c => c?.Element != null).ToList() ?? new List<LinkedElementContext>();
            Lanzar();
        }

        /// <summary>Las zapatas del modelo: familias y pisos de cimentación estructural.</summary>
        public static List<Autodesk.Revit.DB.Element> ZapatasDelModelo(Document doc)
        {
            // A null document gives an empty list rather than an exception, so callers can pass
            // the result straight on.
            if (doc == null) return new List<Autodesk.Revit.DB.Element>();
            // Keeps only loadable family instances and floors in the structural foundation
            // category; other element kinds in that category are left out.
            return new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_StructuralFoundation)
                .WhereElementIsNotElementType()
                .Where(e => e is FamilyInstance || e is Autodesk.Revit.DB.Floor)
                .ToList();
        }

        /// <summary>
        /// Returns true only to the caller that changed the flag from 0 to 1. Any other caller sees
        /// the busy warning and gets false.
        /// </summary>
        private bool Reservar()
        {
            if (Interlocked.CompareExchange(ref _ocupado, 1, 0) == 0) return true;
            Dialogs.ShowMessage(Lang.Get("Common_Warning"), Lang.Get("Encofra_Busy"), Dialogs.MessageIcon.Warning);
            return false;
        }

        /// <summary>
        /// Raising only queues the request: Revit calls Execute later on its own thread, so the
        /// fields must stay as they are until then.
        /// </summary>
        private void Lanzar()
        {
            if (_externalEvent != null) _externalEvent.Raise();
            else _ocupado = 0;
        }
        #endregion

        #region --- Execute --------------------------------------------------------
        /// <summary>
        /// Runs when Revit processes the raised event. The finally block clears the busy flag
        /// whatever happens, including the early return for a mismatched document.
        /// </summary>
        public void Execute(UIApplication app)
        {
            using (ExecutionScope.Begin(null, false, 250, false, false))
            {
                try
                {
                    var activo = app?.ActiveUIDocument?.Document;
                    // The request is refused when the stored document is gone or is no longer the
                    // active one, so pieces are never written into a document the user is not
                    // viewing.
                    if (_document == null || !_document.IsValidObject || activo == null || !activo.Equals(_document))
                    {
                        // The title is read only from a valid document; otherwise the message is
                        // shown with an empty name.
                        var titulo = _document != null && _document.IsValidObject ? _document.Title : string.Empty;
                        Dialogs.ShowMessage(Lang.Get("Btn_Encofrado"),
                            string.Format(CultureInfo.CurrentCulture, Lang.Get("Encofra_OtroDocumento"), titulo), Dialogs.MessageIcon.Warning);
                        return;
                    }

                    // Elements can be deleted between the raise and this call, so contexts whose
                    // element is no longer valid are dropped before any geometry is read.
                    _footingContexts = _footingContexts
                        .Where(c => c.Element != null && c.Element.IsValidObject).ToList();

                    if (_accion == Accion.Quitar) QuitarInterno();
                    else ExecuteInterno(app);
                }
                finally { _ocupado = 0; }
            }
        }

        public string GetName() => "ApplyEncofradoZapataEventHandler";
        #endregion

        #region --- Quitar ---------------------------------------------------------

        /// <summary>Borra el encofrado de zapatas ya modelado: el de las elegidas o, si no hay
        /// ninguna, todo, previa confirmación.</summary>
        private void QuitarInterno()
        {
            try
            {
                // Host keys of the chosen footings. An empty set means no footing was chosen and
                // selects every piece.
                var claves = new HashSet<string>(
                    _footingContexts.Select(c => c.ClaveAnfitrion), StringComparer.Ordinal);

                // A piece matches when the host key in the third field of its application data id
                // is one of the chosen keys. Example: chosen key "K" matches "x|y|K" but not
                // "x|y".
                var ids = EncofradoWriter.PiezasExistentes(_document, ElementoEncofrado.Zapata)
                    .Where(ds => claves.Count == 0 || claves.Contains(AnfitrionDe(ds.ApplicationDataId)))
                    .Select(ds => ds.Id).ToList();

                if (ids.Count == 0)
                {
                    Dialogs.ShowMessage(Lang.Get("Btn_Encofrado"), Lang.Get("Encofra_SinEncofrado"), Dialogs.MessageIcon.Info);
                    return;
                }

                // The message counts pieces only when everything is removed, and counts pieces and
                // footings when some footings were chosen.
                string mensaje = claves.Count == 0
                    ? string.Format(CultureInfo.CurrentCulture, Lang.Get("Encofra_Zap_QuitarTodoFmt"), ids.Count)
                    : string.Format(CultureInfo.CurrentCulture, Lang.Get("Encofra_Zap_QuitarFmt"), ids.Count, claves.Count);

                // Nothing is deleted when the user declines.
                if (!ConfirmDialog.Show(Lang.Get("Encofra_FootingFormwork"), mensaje, false)) return;

                using (var trans = new Transaction(_document, "Quitar encofrado de zapatas"))
                {
                    trans.Start();
                    // All matching pieces are deleted in one call inside one transaction, so the
                    // removal either fully commits or is rolled back.
                    _document.Delete(ids);
                    // When closing the transaction fails, a rolled-back message is shown and the
                    // success message is skipped.
                    if (!EncofraTransaccion.Cerrar(trans, "EncofradoZapata.Quitar"))
                    {
                        Dialogs.ShowMessage(Lang.Get("Btn_Encofrado"), Lang.Get("Encofra_RolledBack"), Dialogs.MessageIcon.Error);
                        return;
                    }
                }

                Dialogs.ShowMessage(Lang.Get("Btn_Encofrado"),
                    string.Format(CultureInfo.CurrentCulture, Lang.Get("Encofra_DeletedFmt"), ids.Count), Dialogs.MessageIcon.Success);
            }
            catch (Exception ex)
            {
                Log("Quitar: " + ex, LogLevel.Error);
                Dialogs.ShowMessage(Lang.Get("Common_Error"),
                    string.Format(Lang.Get("Encofra_GenericErrorFmt"), ex.Message), Dialogs.MessageIcon.Error);
            }
        }

        /// <summary>
        /// Takes the third field of a value split on '|'. Anything without exactly three fields,
        /// including null, gives an empty string, which matches no chosen footing.
        /// </summary>
        private static string AnfitrionDe(string applicationDataId)
        {
            var partes = (applicationDataId ?? string.Empty).Split('|');
            return partes.Length == 3 ? partes[2] : string.Empty;
        }
        #endregion

        #region --- Generación -----------------------------------------------------

        /// <summary>
        /// Generation order: validate, then materials and writer, the design check that may change
        /// stake spacing, the earlier pieces, each footing, and finally the writer's trimming,
        /// collision, replacement and commit steps, all in one transaction.
        /// </summary>
        private void ExecuteInterno(UIApplication app)
        {
            if (!ValidateData()) return;
            // Called before the transaction starts. Its result only decides whether the writer
            // gets a not-quantifiable warning.
            bool cuantificable = EncofradoParameters.Asegurar(_document, app);
            try
            {
                using (var trans = new Transaction(_document, "Encofrado Zapatas"))
                {
                    trans.Start();
                    // The inner catch rolls back a transaction that is still open before
                    // rethrowing, so the outer catch only logs and shows the error.
                    try
                    {
                        _materialId = MaterialesEncofrado.DeMadera(_document);
                        _materialAceroId = MaterialesEncofrado.DeAcero(_document);
                        // Every piece is created as a generic model with the wood material; nails
                        // override this with the steel material in Clavar.
                        _writer = new EncofradoWriter(_document, ElementoEncofrado.Zapata,
                            new ElementId(BuiltInCategory.OST_GenericModel), _materialId) { RespetarModelo = !_completo };
                        _writer.Blindar(trans);
                        if (!cuantificable) _writer.Advertir(Lang.Get("Encofra_NotQuantifiable"));
                        // Must run before the footings are processed: it can overwrite
                        // SepMaxEstacas, which the stake layout reads.
                        AplicarDisenoACI();

                        // Gathered before any new piece is written, and handed back to
                        // SustituirPrevias only after all footings are processed.
                        var previas = EncofradoWriter.PiezasPrevias(_document, ElementoEncofrado.Zapata, _footingContexts);
                        _omitidas = 0;
                        int hechas = 0;
                        // A footing counts as done when its processing added at least one piece to
                        // the writer. Failures are logged and do not stop the other footings.
                        foreach (var ctx in _footingContexts) if (ProcessFooting(ctx)) hechas++;
                        if (_omitidas > 0) _writer.Advertir(string.Format(CultureInfo.CurrentCulture, Lang.Get("Encofra_Zap_OmitidasFmt"), _omitidas));

                        // These writer steps work on everything created in the run, so they run
                        // after the footing loop. SustituirPrevias gives the count reported as
                        // replaced.
                        _writer.RecortarContraModelo(_footingContexts);
                        _writer.ResolverColisiones();
                        int reemplazadas = _writer.SustituirPrevias(previas);

                        // When the writer does not confirm the transaction, the summary report is
                        // skipped.
                        if (!_writer.Confirmar(trans)) return;
                        _writer.Informar(LOG_PREFIX, hechas, _footingContexts.Count, reemplazadas);
                    }
                    catch { if (trans.HasStarted() && !trans.HasEnded()) trans.RollBack(); throw; }
                }
            }
            catch (Exception ex)
            {
                Log("Fallo en Execute: " + ex, LogLevel.Error);
                Dialogs.ShowMessage(Lang.Get("Common_Error"),
                    string.Format(Lang.Get("Encofra_GenericErrorFmt"), ex.Message), Dialogs.MessageIcon.Error);
            }
        }

        /// <summary>El diseño ACI del forro con la altura de la zapata más alta de las elegidas:
        /// adjunta la memoria y puede fijar la separación de las estacas.</summary>
        private void AplicarDisenoACI()
        {
            try
            {
                // El canto que manda es el de la zapata más alta de las elegidas.
                double altura = 0;
                // Uses the tallest footing's bounding box height, taken in host coordinates for
                // linked footings, as the single height for the design check.
                foreach (var ctx in _footingContexts)
                {
                    var bbox = ctx.Element.get_BoundingBox(null);
                    if (bbox == null) continue;
                    if (ctx.IsLinked) bbox = ctx.TransformBBox(bbox);
                    altura = Math.Max(altura, bbox.Max.Z - bbox.Min.Z);
                }
                // With no usable height, for example when every bounding box is null, no report is
                // attached and the spacing keeps its parameter value.
                if (altura <= 0.0001) return;

                // Only the pour height, plank thickness and concrete data come from the footings;
                // the deflection ratio is fixed at 360.
                var diseno = PuenteDisenoEncofrado.Columna(new EntradaDisenoColumna
                {
                    AlturaFt = altura,
                    EspesorForroFt = _parameters.EspesorTablon,
                    RelacionDeflexion = 360.0,
                    VelocidadVaciadoMH = _parameters.VelocidadVaciadoMH,
                    TemperaturaC = _parameters.TemperaturaC,
                    DensidadKgM3 = _parameters.DensidadKgM3
                });
                _writer.AdjuntarMemoria(diseno.Memoria);
                // The computed spacing replaces the maximum stake spacing only when the option is
                // on and the result is positive. Any exception skips the check with a warning.
                if (_parameters.UsarCalculoACI && diseno.SepBarrotesFt > 0.0001)
                    _parameters.SepMaxEstacas = diseno.SepBarrotesFt;
            }
            catch (Exception ex) { Log("Diseño ACI omitido: " + ex.Message, LogLevel.Warning); }
        }

        /// <summary>
        /// Builds all formwork for one footing: solid, neighbours, faces, skins, corners, courses,
        /// free spans, stake positions, then planks and supports. Returns true only when the
        /// writer's total grew.
        /// </summary>
        private bool ProcessFooting(LinkedElementContext ctx)
        {
            try
            {
                var elemento = ctx.Element;
                // Ties the pieces that follow to this footing's host in the writer. This must run
                // before any Crear call for the footing.
                _writer.ParaAnfitrion(ctx);
                var solido = SeccionReal.SolidoUnido(elemento);

                // La zapata de un vínculo se lleva a las coordenadas del modelo anfitrión.
                if (solido != null && ctx.IsLinked && ctx.LinkTransform != null)
                    solido = SolidUtils.CreateTransformed(solido, ctx.LinkTransform);

                // A missing or near-zero-volume solid skips the footing without a message.
                if (solido == null || solido.Volume <= 1e-9) return false;
                var bbox = EncofradoUtils.SolidBBoxWorld(solido);
                if (bbox == null) return false;

                // Neighbours and own pieces are reset for each footing, so collision checks never
                // compare against pieces from a different footing.
                _vecinos = _completo ? new List<EncofradoObstaculos.Obstaculo>() : Vecinos(ctx, bbox);
                _propias = new List<(Solid, BoundingBoxXYZ, string)>();

                // The solid's lowest point is passed in so each face can be marked as standing on
                // the ground.
                var caras = LeerCaras(solido, bbox.Min.Z);
                foreach (var c in caras) ArmarPiel(c);
                // Faces whose skin could not be built or whose free area is at most 0.01 ft² are
                // dropped before corners and layout.
                caras = caras.Where(c => c.Piel != null && c.AreaFt2 > AREA_MINIMA).ToList();

                if (caras.Count == 0)
                {
                    Log($"Zapata {elemento.Id}: sin caras libres que encofrar", LogLevel.Warning);
                    return false;
                }

                // Corners run after skins exist, because they change PielTablones and set the end
                // recesses that TramosLibres reads.
                Esquinas(caras);

                foreach (var c in caras)
                {
                    // Courses depend only on the face height and plank height; the one inch passed
                    // in is a fixed value for the course planner.
                    c.Hiladas = PlanZapata.Hiladas(c.Alto, _parameters.AlturaTablon, 1.0 * INCH_TO_FEET);
                    c.Libres = TramosLibres(c);
                }

                // La separación mínima deja sitio a dos estacas, una tornapunta y una pulgada.
                double sepMin = 2.0 * _parameters.LargoEstaca + _parameters.EspesorTornapunta + 1.0 * INCH_TO_FEET;
                // Worked number for the minimum spacing: with 2 in stakes and a 1.5 in brace, 2·2
                // + 1.5 + 1 = 6.5 in, about 0.54 ft.
                var estacas = caras.ToDictionary(c => c, c =>
                    PlanZapata.Estacas(c.Libres, _parameters.SepMaxEstacas, _parameters.LargoEstaca,
                                       MARGEN_ESTACA, sepMin));

                int antes = _writer.Total;
                // Planks for every face are created before any support, so their recorded solids
                // are already in the own-piece list when stakes and braces are fitted.
                if (_parameters.ModelarTablones)
                    foreach (var c in caras) CrearTablones(c, estacas[c]);
                if (_parameters.ModelarEstacas)
                    foreach (var c in caras) CrearSoporte(c, estacas[c]);

                return _writer.Total > antes;
            }
            catch (Exception ex)
            {
                Log($"Zapata {ctx?.Element?.Id}: {ex}", LogLevel.Error);
                return false;
            }
        }

        /// <summary>Lo que hay a menos de una estaca y el forro alrededor de la zapata.</summary>
        private List<EncofradoObstaculos.Obstaculo> Vecinos(LinkedElementContext ctx, BoundingBoxXYZ zapata)
        {
            // Search margin around the footing: plank thickness, two stake widths, the brace foot
            // distance and the wider of ledger and brace. Worked number: 1.5 + 4 + 1.97·12 + 4 in
            // is about 33.1 in.
            double margen = _parameters.EspesorTablon + 2.0 * _parameters.AnchoEstaca
                          + _parameters.DistanciaPie + Math.Max(_parameters.AnchoSolera, _parameters.AnchoTornapunta);

            // The box also reaches Hincado below the footing so driven stakes can meet buried
            // concrete, but stops at the footing's top.
            var caja = new BoundingBoxXYZ
            {
                Min = new XYZ(zapata.Min.X - margen, zapata.Min.Y - margen, zapata.Min.Z - _parameters.Hincado),
                Max = new XYZ(zapata.Max.X + margen, zapata.Max.Y + margen, zapata.Max.Z)
            };

            var excluir = new HashSet<long>();
            // A host footing is excluded by element id. Any obstacle whose key equals this
            // footing's host key is also dropped below, which covers a linked footing too.
            if (!ctx.IsLinked) excluir.Add(ModelExtensions.ElementIdToLong(ctx.Element.Id));

            try
            {
                return EncofradoObstaculos.Recolectar(_document, caja, excluir).Solidos
                    .Where(o => !string.Equals(o.Clave, ctx.ClaveAnfitrion, StringComparison.Ordinal))
                    .ToList();
            }
            catch (Exception ex)
            {
                // If collection fails, the footing is formed as if nothing surrounded it.
                Log($"Vecinos de {ctx.Element.Id}: {ex.Message}", LogLevel.Warning);
                return new List<EncofradoObstaculos.Obstaculo>();
            }
        }
        #endregion

        #region --- Las caras liberadas de la zapata -------------------------------

        /// <summary>
        /// Las paredes verticales de la zapata, como caras.
        ///
        /// Las caras planas paralelas en el mismo plano se juntan en una sola; las cilíndricas
        /// de eje vertical se leen aparte.
        /// </summary>
        private List<Cara> LeerCaras(Solid solid, double zMin)
        {
            var caras = new List<Cara>();
            var planas = new List<CaraPlana>();

            foreach (Face face in solid.Faces)
            {
                // Planar walls are merged by plane. Cylindrical walls with a vertical axis each
                // become their own face. Any other surface type is ignored.
                if (face is PlanarFace pf)
                {
                    var n = pf.FaceNormal;
                    // 0.02 allows a tilt of roughly 1.15° from vertical. Steeper normals are
                    // skipped.
                    if (Math.Abs(n.Z) > SENO_VERTICAL) continue; // rampa, cara lateral inclinada o la horizontal

                    // The normal is flattened to plan so that near-vertical walls get an exactly
                    // horizontal direction.
                    var normal = new XYZ(n.X, n.Y, 0).Normalize();
                    var lazos = pf.GetEdgesAsCurveLoops();

                    // Planas paralelas en el mismo plano son la misma pared partida en
                    // varias caras planas.
                    var pareja = planas.FirstOrDefault(x => x.N.DotProduct(normal) > 0.9999
                        && Math.Abs((pf.Origin - x.O).DotProduct(normal)) < TOLERANCIA_ESQUINA);

                    // A face matches an existing wall when the normals agree within a 0.9999 dot
                    // product and the origins lie within 0.003 ft of the same plane. Its loops are
                    // then added to that wall.
                    var c = pareja ?? new CaraPlana
                    {
                        O = new XYZ(pf.Origin.X, pf.Origin.Y, 0),
                        N = normal,
                        U = XYZ.BasisZ.CrossProduct(normal)
                    };
                    c.Lazos.Add(lazos);
                    if (pareja == null) planas.Add(c);
                }
                else if (face is CylindricalFace cf && Math.Abs(cf.Axis.Z) > 0.999)
                {
                    var c = LeerCurva(cf);
                    if (c != null) caras.Add(c);
                }
            }

            foreach (var c in planas)
            {
                // Extents come from tessellated edge points of every merged face, so one wall may
                // span several Revit faces and include gaps between them.
                var pts = c.Lazos.SelectMany(l => l).SelectMany(cv => cv).SelectMany(cv => cv.Tessellate()).ToList();
                if (pts.Count == 0) continue;
                c.SMin = pts.Min(p => c.S(p));
                c.SMax = pts.Max(p => c.S(p));
                c.Zb = pts.Min(p => p.Z);
                c.Zt = pts.Max(p => p.Z);
                caras.Add(c);
            }

            // Worked number: with the footing bottom at 100.00 ft, a face bottom at 100.05 ft is
            // within the 0.0656 ft tolerance and counts as on the ground.
            foreach (var c in caras)
                c.SobreTerreno = c.Zb <= zMin + TOLERANCIA_SUELO;

            // Se descartan las caras degeneradas.
            return caras.Where(c => c.Largo > 1e-4 && c.Alto > 1e-4).ToList();
        }

        /// <summary>
        /// La pared de una zapata cilíndrica. El barrido se lee de los puntos de sus aristas:
        /// el mayor hueco angular entre ellos es lo que le falta para el círculo completo.
        /// </summary>
        private CaraCurva LeerCurva(CylindricalFace cf)
        {
            try
            {
                var pts = new List<XYZ>();
                foreach (EdgeArray lazo in cf.EdgeLoops)
                    foreach (Edge d in lazo) pts.AddRange(d.Tessellate());
                // At least three edge points are needed to find an arc. Fewer points give no face.
                if (pts.Count < 3) return null;

                var c = new XYZ(cf.Origin.X, cf.Origin.Y, 0);
                // The radius is taken as the length of the face's radius vector at parameter 0.
                double r = cf.get_Radius(0).GetLength();

                // El mayor hueco entre ángulos consecutivos, contando el que cierra el círculo,
                // es lo que la cara no cubre; la cara empieza donde acaba ese hueco.
                var angs = pts.Select(p => Math.Atan2(p.Y - c.Y, p.X - c.X)).OrderBy(a => a).ToList();
                // The first candidate gap is the one that wraps past ±π. Example: angles −3, −1,
                // 0.5, 1.5 give a wrap gap of 2π − 4.5 = 1.783.
                double hueco = 2 * Math.PI - (angs[angs.Count - 1] - angs[0]);
                double a0 = angs[0];
                // Continuing the example, the gaps are 2, 1.5 and 1. The largest is 2, so the face
                // starts at −1 and the sweep is 2π − 2 = 4.283 rad.
                for (int k = 1; k < angs.Count; k++)
                {
                    double g = angs[k] - angs[k - 1];
                    if (g > hueco) { hueco = g; a0 = angs[k]; }
                }
                double barrido = 2 * Math.PI - hueco;
                // A sweep under 0.001 rad is treated as degenerate and gives no face.
                if (barrido < 0.001) return null;

                var medio = new XYZ(c.X + r * Math.Cos(a0 + barrido / 2),
                                     c.Y + r * Math.Sin(a0 + barrido / 2), pts[0].Z);
                // The normal is read at the mid-sweep point projected onto the face. If projection
                // fails, the radial direction is used.
                var uv = cf.Project(medio)?.UVPoint;
                var normal = uv != null ? cf.ComputeNormal(uv) : medio - c;

                // La dirección radial en la mitad del barrido: con ella se ve si la normal
                // de la cara apunta hacia fuera del eje o hacia dentro.
                var dentro = new XYZ(Math.Cos(a0 + barrido / 2), Math.Sin(a0 + barrido / 2), 0);

                // Arc length runs from 0 at A0 to sweep·R at the far end. Worked number: sweep
                // 4.283 and R 2 ft give an SMax of 8.566 ft.
                return new CaraCurva
                {
                    C = c, R = r, A0 = a0, Barrido = barrido,
                    Signo = new XYZ(normal.X, normal.Y, 0).DotProduct(dentro) >= 0 ? 1 : -1,
                    SMin = 0, SMax = barrido * r,
                    Zb = pts.Min(p => p.Z), Zt = pts.Max(p => p.Z)
                };
            }
            catch (Exception ex)
            {
                Log("Cara curva omitida: " + ex.Message, LogLevel.Warning);
                return null;
            }
        }

        /// <summary>
        /// La piel de una cara: el grueso del tablón extruido desde la pared hacia fuera, sin
        /// lo que ocupa el concreto vecino.
        /// </summary>
        private void ArmarPiel(Cara cara)
        {
            // Any failure leaves Piel null, and ProcessFooting then drops the face.
            double t = _parameters.EspesorTablon;
            try
            {
                if (cara is CaraPlana pl)
                {
                    Solid piel = null;
                    foreach (var lazos in pl.Lazos)
                    {
                        // Each merged face's loops are pushed out by one plank thickness along the
                        // wall normal. The pieces are joined, and a failed union keeps the earlier
                        // result.
                        var b = Extruir(lazos, pl.N, t);
                        piel = piel == null ? b : (Booleana(piel, b, BooleanOperationsType.Union) ?? piel);
                    }
                    if (piel == null) return;

                    pl.Cortes = Sombra(pl, t);
                    // When a Difference fails, Booleana returns null, Piel stays null, and the
                    // face is dropped.
                    if (pl.Cortes != null) piel = Booleana(piel, pl.Cortes, BooleanOperationsType.Difference);

                    pl.Piel = piel;
                    // Area is the skin volume divided by thickness. Worked number: 0.5 ft³ at
                    // 0.125 ft gives 4 ft².
                    pl.AreaFt2 = piel == null ? 0 : piel.Volume / t;
                }
                else if (cara is CaraCurva cv)
                {
                    // The curved skin is an annular sector from the wall out to one plank
                    // thickness, over the whole arc and height.
                    var anillo = AnilloCurvo(cv, 0, t, cv.SMin, cv.SMax, cv.Zb, cv.Alto);
                    if (anillo == null) return;

                    // Se le quita lo que ocupa el concreto vecino.
                    foreach (var o in Candidatos(anillo))
                        anillo = Booleana(anillo, o.Solid, BooleanOperationsType.Difference) ?? anillo;

                    cv.Piel = anillo;
                    // El volumen del anillo corresponde al radio medio del tablón: se lleva
                    // al radio de la pared.
                    double r1 = cv.R + cv.Signo * t / 2;
                    // Worked number: R = 2 ft, t = 0.125 ft and an outward normal give a mid
                    // radius of 2.0625 ft, so the area is scaled by 2/2.0625 ≈ 0.97.
                    cv.AreaFt2 = anillo.Volume / t * cv.R / r1;
                }
                // The planks start from the skin; Esquinas may then add wedges to it or cut it
                // back.
                cara.PielTablones = cara.Piel;
            }
            catch (Exception ex) { Log("Piel de cara: " + ex.Message, LogLevel.Warning); }
        }

        /// <summary>
        /// Lo que los vecinos le quitan al tablón de una cara plana, extendido desde la pared
        /// por todo el grueso del tablón.
        /// </summary>
        private Solid Sombra(CaraPlana cara, double t)
        {
            // Slightly thicker than the plank, so neighbours that only touch the skin surface
            // still register.
            double grueso = t + HOLGURA_CONTACTO;
            Solid lazo = null;
            foreach (var lazos in cara.Lazos)
            {
                var b = Extruir(lazos, cara.N, grueso);
                lazo = lazo == null ? b : (Booleana(lazo, b, BooleanOperationsType.Union) ?? lazo);
            }
            if (lazo == null) return null;

            Solid corte = null;
            foreach (var vecino in Candidatos(lazo))
            {
                // El pedazo de tablón que entra en el concreto vecino.
                var pedazo = Booleana(lazo, vecino.Solid, BooleanOperationsType.Intersect);
                // Overlaps below 1e-6 ft³ are treated as touching and ignored.
                if (pedazo == null || pedazo.Volume < VOL_CHOQUE) continue;
                corte = corte == null ? pedazo : (Booleana(corte, pedazo, BooleanOperationsType.Union) ?? corte);
            }
            if (corte == null) return null;

            // Cada cara del corte que mira hacia la pared se lleva hasta ella y se extruye
            // por todo el grueso.
            Solid partido = null;
            // Each neighbour face that looks back toward the wall is moved to just behind the wall
            // plane and extruded outward. The cut then takes the full thickness in front of the
            // neighbour, not only the part that overlapped.
            foreach (Face face in corte.Faces)
            {
                if (!(face is PlanarFace pf)) continue;
                // Only faces within about 8° of pointing straight back at the wall are used (dot
                // product −0.99 or less).
                if (pf.FaceNormal.DotProduct(cara.N) > -0.99) continue; // sólo las que miran hacia la pared
                // The distance of the face from the wall plane along the normal. Moving it back by
                // that much plus 0.003 ft puts it slightly behind the wall.
                double avance = (pf.Origin - cara.O).DotProduct(cara.N);
                var mover = Transform.CreateTranslation(cara.N.Multiply(-(avance + TOLERANCIA_ESQUINA)));
                var desde = pf.GetEdgesAsCurveLoops().Select(l => CurveLoop.CreateViaTransform(l, mover)).ToList();
                // Extruded 0.006 ft past the cut's own thickness, so nothing is left over at the
                // outer side of the plank.
                var extra = Extruir(desde, cara.N, grueso + 0.006);
                if (extra == null) continue;
                partido = partido == null ? extra : (Booleana(partido, extra, BooleanOperationsType.Union) ?? partido);
            }
            return partido;
        }

        /// <summary>
        /// Las esquinas entre caras planas donde el final de una coincide con el inicio de
        /// otra. En una esquina saliente la cara más larga se queda con la cuña que cierra los
        /// dos tablones; en una entrante, la otra cara pierde lo que ocupa la piel de la más
        /// larga y las dos dejan libre el sitio de una estaca junto a la esquina.
        /// </summary>
        private void Esquinas(List<Cara> caras)
        {
            var planas = caras.OfType<CaraPlana>().ToList();
            double t = _parameters.EspesorTablon;
            // Space kept clear at an inside corner: the other skin's thickness, a stake width and
            // the stake margin. Worked number: 1.5 + 2 + 0.5 in = 4 in.
            double libre = t + _parameters.AnchoEstaca + MARGEN_ESTACA;

            // Every ordered pair is checked, so each corner is found once, as the pair whose first
            // face ends where the second begins.
            foreach (var a in planas)
            foreach (var b in planas)
            {
                if (ReferenceEquals(a, b)) continue;

                // Sólo donde el final de una cara coincide con el inicio de la otra.
                XYZ finA = a.En(a.SMax, 0, 0);
                XYZ finB = b.En(b.SMin, 0, 0);
                // End and start points are compared at the wall line, ignoring height; they must
                // lie within 0.003 ft.
                if (finA.DistanceTo(finB) > TOLERANCIA_ESQUINA) continue;

                // Only the height both faces share is treated. A shared height under 1e-4 ft is
                // skipped.
                double ini = Math.Max(a.Zb, b.Zb);
                double fin = Math.Min(a.Zt, b.Zt);
                if (fin - ini < 1e-4) continue;

                // A positive cross product means a counter-clockwise turn. Example: a.N = (1,0,0),
                // b.N = (0,1,0) gives +1, an outside corner of a convex footing.
                double giro = a.N.CrossProduct(b.N).Z;
                if (Math.Abs(giro) < VOL_CHOQUE) continue; // paralelas: no hay esquina

                // La cara más larga es la pieza; la otra se ajusta a ella.
                CaraPlana pieza = a.Largo >= b.Largo ? a : b;
                // The longer face owns the corner pieces. On equal length the first face of the
                // pair wins.
                CaraPlana otra = ReferenceEquals(pieza, a) ? b : a;

                try
                {
                    if (giro > 0)
                    {
                        // Esquina saliente: sólo si los tablones de las dos caras llegan a ella.
                        if (!LlegaALaEsquina(a, a.SMax, ini, fin) || !LlegaALaEsquina(b, b.SMin, ini, fin))
                            continue;

                        // La cuña entre los dos gruesos, cerrada por la bisectriz.
                        double cos = a.N.DotProduct(b.N);
                        // Each salient-corner case continues silently when a face's plank does not
                        // reach the corner or the wedge comes out empty.
                        var v = new XYZ(finA.X, finA.Y, ini);
                        // Worked number: for perpendicular faces cos = 0, so the third point is v
                        // + t(a.N + b.N), the outer corner where the two plank thicknesses meet.
                        var contorno = new[]
                        {
                            v,
                            v + a.N * t,
                            v + (a.N + b.N) * (t / (1.0 + cos)),
                            v + b.N * t
                        };
                        // The wedge covers the full shared height from the lower shared bottom
                        // upward.
                        var cuchilla = PrismaVertical(contorno, fin - ini);
                        if (cuchilla == null) continue;

                        // Sin lo que ya les quitaron los vecinos.
                        if (a.Cortes != null) cuchilla = Booleana(cuchilla, a.Cortes, BooleanOperationsType.Difference);
                        // The wedge loses whatever the neighbours took from either skin, so it
                        // never fills space that belongs to concrete.
                        if (cuchilla != null && b.Cortes != null) cuchilla = Booleana(cuchilla, b.Cortes, BooleanOperationsType.Difference);
                        if (cuchilla == null || cuchilla.Volume < VOL_CHOQUE) continue;
                        pieza.PielTablones = Booleana(pieza.PielTablones, cuchilla, BooleanOperationsType.Union) ?? pieza.PielTablones;
                    }
                    else
                    {
                        // Esquina entrante: la otra cara pierde lo que ocupa la piel de la pieza.
                        var resto = Booleana(otra.PielTablones, pieza.Piel, BooleanOperationsType.Difference);
                        // The other face keeps its planks unchanged when the Difference fails.
                        if (resto != null) otra.PielTablones = resto;

                        // Junto a la esquina no cae ninguna estaca.
                        a.RecorteFin = Math.Max(a.RecorteFin, libre);
                        // The recess only grows, so a face meeting two inside corners keeps the
                        // larger value at each end.
                        b.RecorteIni = Math.Max(b.RecorteIni, libre);
                    }
                }
                catch (Exception ex) { Log("Esquina: " + ex.Message, LogLevel.Warning); }
            }
        }

        /// <summary>¿Llega el tablón de esta cara a la esquina en s?
        ///
        /// Se mira cuánto de la piel ocupa una celda de un grueso a cada lado de s: si ocupa
        /// más de la mitad, el tablón llega.
        /// </summary>
        private bool LlegaALaEsquina(Cara cara, double s, double z0, double z1)
        {
            double t = _parameters.EspesorTablon;
            // The cell reaches up to one thickness either side of s but stays within the face's
            // extent. At an end this gives a cell one thickness wide.
            double a0 = Math.Max(cara.SMin, s - t);
            double a1 = Math.Min(cara.SMax, s + t);
            // The cell reaches 0.01 ft behind the wall and 0.01 ft past the plank's outer face, so
            // the whole skin thickness falls inside it.
            var celda = PrismaVertical(new[]
            {
                cara.En(a0, -0.01, z0), cara.En(a1, -0.01, z0),
                cara.En(a1, t + 0.01, z0), cara.En(a0, t + 0.01, z0)
            }, z1 - z0);

            var dentro = Booleana(cara.Piel, celda, BooleanOperationsType.Intersect);
            // Worked number: a 0.125 ft wide, 0.125 ft thick, 2 ft tall cell is 0.03125 ft³, and
            // more than 0.0156 ft³ of skin must be inside it.
            return dentro != null && dentro.Volume > (a1 - a0) * t * (z1 - z0) * 0.5;
        }

        /// <summary>Los tramos de la cara libres en todas sus hiladas, sin lo que dejan libre
        /// las esquinas en sus extremos.</summary>
        private List<Tramo> TramosLibres(Cara cara)
        {
            // A span is free only if it is clear in every course. Each course's spans are merged,
            // then intersected with the spans kept so far.
            List<Tramo> libres = null;
            foreach (var h in cara.Hiladas)
            {
                var tramos = Rebanar(cara.Piel, cara.Zb + h.Desde, cara.Zb + h.Hasta)
                    .Select(r => RangoS(cara, r))
                    .Where(r => r.Largo > 1e-4)
                    .ToList();
                libres = libres == null ? Unir(tramos) : Cruzar(libres, Unir(tramos));
            }
            // A face with no courses gives no free spans, and so no stakes.
            if (libres == null) libres = new List<Tramo>();

            // Corner recesses shorten the ends. Example: s 0 to 10 with a 0.33 recess at the end
            // keeps free spans only inside 0 to 9.67.
            double ini = cara.SMin + cara.RecorteIni;
            double fin = cara.SMax - cara.RecorteFin;
            return libres
                .Select(r => new Tramo(Math.Max(r.Desde, ini), Math.Min(r.Hasta, fin)))
                .Where(r => r.Hasta > r.Desde + 1e-4)
                .ToList();
        }

        /// <summary>Junta los tramos que se tocan o se solapan.</summary>
        private static List<Tramo> Unir(List<Tramo> tramos)
        {
            // Worked example: [0,2], [1.5,3] and [5,6] give [0,3] and [5,6]. Gaps of up to 0.003
            // ft are also closed.
            var unidos = new List<Tramo>();
            foreach (var r in tramos.OrderBy(x => x.Desde))
            {
                int u = unidos.Count - 1;
                if (u >= 0 && r.Desde <= unidos[u].Hasta + TOLERANCIA_ESQUINA)
                    unidos[u] = new Tramo(unidos[u].Desde, Math.Max(unidos[u].Hasta, r.Hasta));
                else
                    unidos.Add(r);
            }
            return unidos;
        }

        /// <summary>Lo común a dos listas de tramos.</summary>
        private static List<Tramo> Cruzar(List<Tramo> a, List<Tramo> b)
        {
            // Worked example: [0,3], [5,6] crossed with [1,5.5] give [1,3] and [5,5.5]. Overlaps
            // of 1e-4 ft or less are dropped.
            var comunes = new List<Tramo>();
            foreach (var x in a)
                foreach (var y in b)
                {
                    double desde = Math.Max(x.Desde, y.Desde);
                    double hasta = Math.Min(x.Hasta, y.Hasta);
                    if (hasta > desde + 1e-4) comunes.Add(new Tramo(desde, hasta));
                }
            return comunes;
        }
        #endregion

        #region --- Estacas y tornapuntas ------------------------------------------

        /// <summary>
        /// Los tablones de una cara, hilada por hilada. Cada trozo de la piel en una hilada se
        /// parte según el largo del tablón y la posición de las estacas.
        /// </summary>
        private void CrearTablones(Cara cara, List<double> estacas)
        {
            double t = _parameters.EspesorTablon;
            var piezas = new List<(Solid solido, Tramo parte, Hilada hilada)>();
            foreach (var h in cara.Hiladas)
            {
                // The planks come from PielTablones, which carries the corner changes, sliced at
                // each course's heights above the face bottom.
                foreach (var real in Rebanar(cara.PielTablones, cara.Zb + h.Desde, cara.Zb + h.Hasta))
                {
                    var rango = RangoS(cara, real);
                    // Each slice is split into pieces by the plank length and the stake positions.
                    // A single piece keeps the slice's solid as it is.
                    var trozos = PlanZapata.Partir(rango, _parameters.LargoTablon, estacas);

                    if (trozos.Count == 1) { piezas.Add((real, rango, h)); continue; }
                    foreach (var parte in trozos)
                    {
                        var x = Cortar(cara, real, parte);
                        // Pieces that Cortar cannot produce are skipped. Each kept piece's range
                        // is measured again from its real shape.
                        if (x != null) piezas.Add((x, RangoS(cara, x), h));
                    }
                }
            }

            // El área de la cara se reparte entre los tablones según lo que cada uno cubre
            // de la piel.
            var areas = piezas.Select(p =>
                Math.Max(0, Booleana(p.Item1, cara.Piel, BooleanOperationsType.Intersect)?.Volume ?? 0)).ToList();
            // Worked number: a face area of 12 ft² and piece overlaps of 0.3, 0.6 and 0.3 ft³ give
            // shares of 3, 6 and 3 ft². With no overlap at all, every share is 0.
            double total = areas.Sum();
            // Faces on the ground are labelled as sides and the others as steps. Courses marked as
            // cut add a flush suffix.
            var etiqueta = cara.SobreTerreno ? "Costado" : "Escalón";

            for (int i = 0; i < piezas.Count; i++)
            {
                var (x, parte, hilada) = piezas[i];
                double aporte = total > 0 ? cara.AreaFt2 * areas[i] / total : 0;

                // El largo sale del recorte; el grueso y la altura, de los parámetros.
                var dim = DimensionesPieza.Exactas(t, _parameters.AlturaTablon, parte.Largo);

                // The piece joins the own-piece list only when the writer accepted it, so later
                // supports collide only with recorded planks.
                if (_writer.Crear(x, PiezaEncofrado.Tablon, hilada.Cortada ? etiqueta + " al ras" : etiqueta,
                                  dim, areaContacto: aporte) != null)
                    Registrar(x, "tablón");
            }
        }

        /// <summary>El trozo del tablón dentro de un tramo: se corta por los planos
        /// perpendiculares a la cara en los extremos del tramo.</summary>
        private Solid Cortar(Cara cara, Solid solido, Tramo parte)
        {
            try
            {
                // Cuts come only from ends that lie inside the solid's real range, with 1e-4 ft
                // tolerance; a piece reaching the slice end is not cut there.
                var real = solido;
                double zMedio = (cara.Zb + cara.Zt) / 2.0;
                // The half-space keeps the side the plane normal points to: the tangent keeps s
                // above Desde, and the negated tangent below keeps s below Hasta.
                if (parte.Desde > RangoS(cara, solido).Desde + 1e-4)
                    real = BooleanOperationsUtils.CutWithHalfSpace(real,
                        Plane.CreateByNormalAndOrigin(cara.Tangente(parte.Desde), cara.En(parte.Desde, 0, zMedio)));
                if (real != null && parte.Hasta < RangoS(cara, solido).Hasta - 1e-4)
                    real = BooleanOperationsUtils.CutWithHalfSpace(real,
                        Plane.CreateByNormalAndOrigin(cara.Tangente(parte.Hasta).Negate(), cara.En(parte.Hasta, 0, zMedio)));
                return (real != null && real.Volume > 1e-9) ? real : null;
            }
            catch (Exception ex) { Log("Unión de tablón: " + ex.Message, LogLevel.Warning); return null; }
        }

        /// <summary>
        /// Las estacas de una cara y, en las que toca, la tornapunta, la solera y el anclaje.
        /// </summary>
        private void CrearSoporte(Cara cara, List<double> estacas)
        {
            if (estacas.Count == 0) return;

            // The bracing mode is chosen from the face height in meters, or fixed at two when the
            // height option is off.
            double alto = EncofradoUtils.FeetToMeters(cara.Alto);
            var modo = _parameters.ArriostreSegunAltura
                ? PlanZapata.Arriostre(alto)
                : ModoArriostre.Todas;

            // Sólo las caras sobre el terreno llevan tornapunta.
            var moladas = cara.SobreTerreno && _parameters.ModelarTornapuntas
                ? PlanZapata.ConTornapunta(estacas.Count, modo)
                : Enumerable.Empty<int>();
            // Indexes into the stake list mark which stakes get a brace. Faces off the ground, or
            // with braces turned off, get none.
            var conPuntal = new HashSet<int>(moladas);

            var resueltos = new List<(double S, double NPie, double NCabeza, int Vano)>();
            for (int i = 0; i < estacas.Count; i++)
            {
                double s0 = estacas[i];
                // A stake that cannot be placed is skipped together with its brace, but the other
                // indexes keep their places.
                if (!CrearEstaca(cara, s0)) continue;
                if (!conPuntal.Contains(i)) continue;

                // La tornapunta va hacia el centro del tramo libre en que cae la estaca.
                int vano = cara.Libres.FindIndex(l => s0 >= l.Desde - VOL_CHOQUE && s0 <= l.Hasta + VOL_CHOQUE);
                // A stake in the first half of its free span braces toward increasing s, otherwise
                // toward decreasing s. Example: span 0 to 10, stake at 2, centre 5, side +1.
                int lado = (vano < 0 || s0 <= cara.Libres[vano].Centro) ? 1 : -1;

                var r = CrearTornapunta(cara, s0, lado);
                if (r != null) resueltos.Add((r.Value.S, r.Value.NPie, r.Value.NCabeza, vano));
            }

            if (resueltos.Count == 0) return;

            // One ledger is laid per free span, under all the braces in that span. Curved faces
            // get no ledger.
            if (_parameters.ModelarSoleras && cara is CaraPlana)
                foreach (var por in resueltos.GroupBy(r => r.Vano))
                    CrearSolera(cara, por.Select(r => (r.S, r.NPie, r.NCabeza)).ToList());

            // Anchor stakes are placed after the ledgers, so they collide with recorded ledgers.
            foreach (var r in resueltos) CrearAnclaje(cara, r.S, r.NPie, r.NCabeza);
        }

        /// <summary>La estaca en una posición, con sus clavos. Si no se puede colocar se omite.</summary>
        private bool CrearEstaca(Cara cara, double s0)
        {
            double t = _parameters.EspesorTablon;
            double ancho = _parameters.AnchoEstaca;
            double largo = _parameters.LargoEstaca;

            Solid estaca;
            double alto;
            PiezaEncofrado tipo;
            string etiqueta;

            if (cara.SobreTerreno)
            {
                // Sobre el terreno la estaca baja desde el canto hasta el hincado y acaba en
                // punta, que no pasa de la mitad del hincado.
                double abajo = cara.Zb - _parameters.Hincado;
                // Worked number: Hincado 0.5 m = 1.64 ft, tip 10 cm = 0.328 ft and width 0.1667 ft
                // give a tip of min(0.328, 0.82) = 0.328 ft.
                double hincado = Math.Min(Math.Max(_parameters.PuntaEstaca, ancho), _parameters.Hincado * 0.5);
                // The profile sits just outside the plank (n = t to t + width) and is pointed at
                // its lowest point. It runs from the face top down to Hincado below the face
                // bottom.
                estaca = Prisma(cara, s0, largo, new[]
                {
                    new Punto2(t,            cara.Zt),
                    new Punto2(t + ancho,    cara.Zt),
                    new Punto2(t + ancho,    abajo + hincado),
                    new Punto2(t + ancho/2,  abajo),
                    new Punto2(t,            abajo + hincado)
                });
                tipo = PiezaEncofrado.Estaca;
                etiqueta = "Principal";
                alto = cara.Zt - abajo;
            }
            else
            {
                // Fuera del terreno es un barrote del alto de la cara.
                estaca = Prisma(cara, s0, largo, new[]
                {
                    new Punto2(t,         cara.Zt),
                    new Punto2(t + ancho, cara.Zt),
                    new Punto2(t + ancho, cara.Zb),
                    new Punto2(t,         cara.Zb)
                });
                tipo = PiezaEncofrado.Barrote;
                etiqueta = "Escalón";
                alto = cara.Alto;
            }

            // A stake must keep at least half its volume after neighbours are cut away and must
            // not hit a recorded piece.
            estaca = Encajar(estaca, 0.5, $"Estaca en s={s0:F2}");
            if (estaca == null) return false;
            if (_writer.Crear(estaca, tipo, etiqueta, DimensionesPieza.De(ancho, largo, alto)) == null) return false;
            Registrar(estaca, $"estaca s={s0:F2}");

            if (_parameters.ColocarClavos)
            {
                // Dos clavos por hilada atraviesan la estaca hacia el tablón.
                double largoClavo = Math.Min(_parameters.ClavoLargo, ancho + t * 0.85);
                var puntos = new List<XYZ>();
                foreach (var h in cara.Hiladas)
                {
                    double z = cara.Zb + h.Desde + h.Alto / 2;
                    // Two nails per course, a quarter of the stake width either side of its
                    // centre, start on the outer stake face at mid-course height.
                    puntos.Add(cara.En(s0 - largo / 4, t + ancho, z));
                    puntos.Add(cara.En(s0 + largo / 4, t + ancho, z));
                }
                Clavar(puntos, cara.Normal(s0).Negate(), largoClavo, "Clavo Estaca");
            }
            return true;
        }

        /// <summary>La tornapunta de una estaca, con sus clavos. Devuelve su posición a lo
        /// largo de la cara y las dos distancias a la pared que usan la solera y el anclaje.</summary>
        private (double S, double NPie, double NCabeza)? CrearTornapunta(Cara cara, double s0, int lado)
        {
            double t = _parameters.EspesorTablon;
            double ancho = _parameters.AnchoEstaca;
            double largo = _parameters.LargoEstaca;
            double esp = _parameters.EspesorTornapunta;
            double anchoT = _parameters.AnchoTornapunta;

            // The brace foot stands on the ledger top when ledgers are modelled on a planar face,
            // otherwise on the face bottom.
            double superficie = cara.Zb + ((_parameters.ModelarSoleras && cara is CaraPlana)
                                           ? _parameters.EspesorSolera : 0);
            double zCabeza = cara.Zt - BAJO_CABEZA;

            // La distancia a la pared que se da al perfil de la tornapunta.
            double nCabeza = t + ancho + _parameters.DistanciaPie;

            // A null profile means no brace. The stake is still kept.
            var perfil = PlanZapata.Tornapunta(t, zCabeza, nCabeza, superficie, anchoT);
            if (perfil == null) return null;

            // The brace sits beside the stake on the chosen side: sBase is the stake's side edge,
            // and the brace centre is half a brace thickness beyond it.
            double sBase = s0 + lado * largo / 2;
            double puntaS = sBase + lado * esp / 2;
            var estaca = Prisma(cara, puntaS, esp, perfil);
            // A brace is dropped unless it keeps 98% of its volume.
            estaca = Encajar(estaca, 0.98, $"Tornapunta en s={s0:F2} n=({cara.Normal(s0).X:F2},{cara.Normal(s0).Y:F2})");
            if (estaca == null) return null;

            // Worked number: a horizontal run of 1.5 ft and a drop of 2 ft give a brace length of
            // 2.5 ft.
            double largoReal = Math.Sqrt(Math.Pow(nCabeza - t, 2) + Math.Pow(zCabeza - superficie, 2));
            if (_writer.Crear(estaca, PiezaEncofrado.Tornapunta, null, DimensionesPieza.De(esp, anchoT, largoReal)) == null)
                return null;
            Registrar(estaca, $"tornapunta s={s0:F2}");

            // Dos clavos por la cabeza y dos por el pie.
            double sPie = (perfil[1].X + perfil[2].X) / 2;
            if (_parameters.ColocarClavos)
            {
                double dn = nCabeza - t;
                double dz = superficie - zCabeza;
                // Linear height along the brace, from zCabeza at n = t down to the support surface
                // at n = nCabeza.
                double ZTorna(double n) => zCabeza + (n - t) * dz / dn;

                double cosL = (nCabeza - t) / largoReal;
                // The vertical thickness of the sloped board. Example: a 4 in board with cos 0.6
                // is 6.67 in tall measured vertically.
                double tE  = anchoT / cosL;

                var despPie = new List<XYZ>();
                foreach (double fr in new[] { 0.3, 0.7 })
                {
                    double aC = t + ancho * fr;
                    despPie.Add(cara.En(sBase + lado * esp, aC, ZTorna(aC) - tE / 2));
                }
                // Head nails run along the face, toward the stake, at 30% and 70% of the stake
                // width and centred in the brace's thickness.
                Clavar(despPie, cara.Tangente(s0).Multiply(-lado), Math.Min(_parameters.ClavoLargo, esp + largo * 0.5), "Clavo Tornapunta Cabeza");

                double zPie = ZTorna(sPie);
                var pie = new List<XYZ> { cara.En(puntaS - esp / 4, sPie, zPie), cara.En(puntaS + esp / 4, sPie, zPie) };
                // Foot nails go straight down; their length is capped by the height above the
                // support plus 70% of the ledger thickness.
                Clavar(pie, XYZ.BasisZ.Negate(), Math.Min(_parameters.ClavoLargo, zPie - superficie + _parameters.EspesorSolera * 0.7), "Clavo Tornapunta Pie");
            }

            return (puntaS, sPie, nCabeza);
        }

        /// <summary>Solera de apoyo bajo los pies de las tornapuntas de un tramo.</summary>
        private void CrearSolera(Cara cara, List<(double S, double NPie, double NCabeza)> pies)
        {
            double ancho = _parameters.AnchoSolera;
            double esp = _parameters.EspesorSolera;
            double overshoot = 0.05 * METER_TO_FEET;

            // La solera corre bajo los pies, un poco más allá de la primera y la última
            // tornapunta.
            double nMedio = pies.Average(p => p.NPie);
            // The ledger extends half a brace thickness plus 0.05 m beyond the first and last
            // brace in the span.
            double sIni = pies.Min(p => p.S) - _parameters.EspesorTornapunta / 2 - overshoot;
            double sFin = pies.Max(p => p.S) + _parameters.EspesorTornapunta / 2 + overshoot;
            // The ledger is centred on the mean foot distance, one ledger width wide, and rests on
            // the face bottom.
            var contorno = EncofradoUtils.CrearSolidoRectangular(
                cara.En(sIni, nMedio - ancho / 2, cara.Zb), cara.En(sFin, nMedio - ancho / 2, cara.Zb),
                cara.En(sFin, nMedio + ancho / 2, cara.Zb), cara.En(sIni, nMedio + ancho / 2, cara.Zb),
                esp, _materialId);
            if (contorno == null) return;

            var solera = contorno;
            foreach (var o in Candidatos(contorno)) solera = Booleana(solera, o.Solid, BooleanOperationsType.Difference) ?? solera;
            // Besides neighbours, any recorded piece whose box overlaps is cut away, so the ledger
            // makes room for stakes and braces already placed.
            foreach (var o in _propias.Where(x => Solapan(x.Bbox, EncofradoUtils.SolidBBoxWorld(solera))).ToList())
                solera = Booleana(solera, o.Solido, BooleanOperationsType.Difference) ?? solera;
            // Only the largest remaining part is kept; what remains of the ledger is measured
            // afterwards from its real shape.
            solera = Mayor(solera);
            if (solera == null || solera.Volume < VOL_CHOQUE) return;

            var rango = RangoS(cara, solera);
            if (_writer.Crear(solera, PiezaEncofrado.Solera, null,
                              DimensionesPieza.De(esp, ancho, rango.Largo)) != null)
                Registrar(solera, "solera");
        }

        /// <summary>
        /// Estaca secundaria del anclaje: arranca a la altura sobre el terreno o sobre la
        /// solera, por fuera de ella, y se hinca con punta.
        /// </summary>
        private void CrearAnclaje(Cara cara, double sCentro, double nCentro, double nPie)
        {
            double ancho = _parameters.AnchoEstaca;
            double largo = _parameters.LargoEstaca;

            // With a ledger, the anchor starts at the ledger top at the least, and its nails are
            // placed.
            bool encima = _parameters.ModelarSoleras && cara is CaraPlana;
            double sep = encima ? _parameters.EspesorSolera : 0;

            // Por fuera de la solera, si la hay.
            double nInterno = Math.Max(encima ? nCentro + _parameters.AnchoSolera / 2 : 0, nPie)
                            + TOLERANCIA_ESQUINA;

            // The start height is the larger of the configured height above ground and the ledger
            // thickness.
            double zArranque = cara.Zb + Math.Max(_parameters.SobreTerreno, sep);
            double abajo = cara.Zb - _parameters.Hincado;
            double hincado = Math.Min(Math.Max(_parameters.PuntaEstaca, ancho), _parameters.Hincado * 0.5);

            var estaca = Prisma(cara, sCentro, largo, new[]
            {
                new Punto2(nInterno,         zArranque),
                new Punto2(nInterno + ancho, zArranque),
                new Punto2(nInterno + ancho, abajo + hincado),
                new Punto2(nInterno + ancho/2, abajo),
                new Punto2(nInterno,         abajo + hincado)
            });
            // An anchor is kept only when 90% of its volume survives.
            estaca = Encajar(estaca, 0.9, $"Anclaje en s={sCentro:F2} n=({cara.Normal(sCentro).X:F2},{cara.Normal(sCentro).Y:F2})");
            if (estaca == null) return;
            if (_writer.Crear(estaca, PiezaEncofrado.Estaca, "Secundaria",
                              DimensionesPieza.De(ancho, largo, zArranque - abajo)) == null) return;
            Registrar(estaca, $"anclaje s={sCentro:F2}");

            if (_parameters.ColocarClavos && encima)
            {
                double zMedio = cara.Zb + sep / 2;
                var p = new List<XYZ>
                {
                    cara.En(sCentro - largo / 4, nInterno + ancho, zMedio),
                    cara.En(sCentro + largo / 4, nInterno + ancho, zMedio)
                };
                // Nails through the anchor at mid-ledger height point back toward the wall, into
                // the ledger.
                Clavar(p, cara.Normal(sCentro).Negate(),
                       Math.Min(_parameters.ClavoLargo, ancho + _parameters.AnchoSolera * 0.6), "Clavo Solera");
            }
        }

        /// <summary>
        /// Un clavo en cada punto, en la dirección dada. El que choca con el concreto vecino
        /// se omite.
        /// </summary>
        private void Clavar(List<XYZ> puntos, XYZ direccion, double dentro, string subtipo)
        {
            // A length of 1e-4 ft or less places no nail at all.
            if (dentro <= 1e-4) return;
            // Every nail of the call gets the same recorded dimensions: diameter, 2.4 times the
            // diameter, and total length.
            var dim = DimensionesPieza.De(_parameters.ClavoDiam, _parameters.ClavoDiam * 2.4,
                                          dentro + _parameters.ClavoVuelo);
            foreach (var p in puntos)
            {
                try
                {
                    var clavo = EncofradoUtils.CrearClavo(p, direccion, dentro, _parameters.ClavoVuelo,
                                                          _parameters.ClavoDiam, _materialAceroId);
                    if (clavo == null) continue;
                    // A nail that overlaps any neighbour by more than 1e-9 ft³ is skipped; nails
                    // are not checked against recorded pieces or added to them.
                    if (Candidatos(clavo).Any(v =>
                        (Booleana(clavo, v.Solid, BooleanOperationsType.Intersect)?.Volume ?? 0) > 1e-9)) continue;

                    _writer.Crear(clavo, PiezaEncofrado.Clavo, subtipo, dim, _materialAceroId);
                }
                catch (Exception ex) { Log(subtipo + ": " + ex.Message, LogLevel.Warning); }
            }
        }
        #endregion

        #region --- Sólidos --------------------------------------------------------

        /// <summary>
        /// Prisma sobre un contorno (X = distancia a la pared, Y = cota), de ancho dado a lo
        /// largo de la cara y centrado en s.
        /// </summary>
        private Solid Prisma(Cara cara, double s, double ancho, IList<Punto2> contorno)
        {
            try
            {
                // On a curved face the normal and tangent at s are used, so the prism is flat and
                // tangent to the arc there.
                var n = cara.Normal(s);
                var tan = cara.Tangente(s);
                var centro = cara.En(s, 0, 0);
                var v0 = centro - tan * (ancho / 2);

                // Profile X maps along the wall normal and Y is the absolute height; the base is
                // shifted back half the width along the tangent so the prism is centred on s.
                var v = contorno.Select(p => new XYZ(v0.X + n.X * p.X, v0.Y + n.Y * p.X, p.Y)).ToList();
                var lineas = new List<Curve>();
                for (int i = 0; i < v.Count; i++)
                {
                    var a = v[i];
                    var b = v[(i + 1) % v.Count];
                    // Edges shorter than 1e-4 ft are skipped, so repeated points do not break the
                    // loop; under three edges gives no solid.
                    if (a.DistanceTo(b) < 1e-4) continue;
                    lineas.Add(Line.CreateBound(a, b));
                }
                if (lineas.Count < 3) return null;

                return Extruir(new List<CurveLoop> { CurveLoop.Create(lineas) }, tan, ancho);
            }
            catch (Exception ex) { Log("Prisma: " + ex.Message, LogLevel.Warning); return null; }
        }

        /// <summary>Prisma vertical sobre un contorno horizontal.</summary>
        private Solid PrismaVertical(IList<XYZ> puntos, double alto)
        {
            try
            {
                var lineas = new List<Curve>();
                // The loop closes back to the first point, so the points must not repeat the
                // start.
                for (int i = 0; i < puntos.Count; i++)
                    lineas.Add(Line.CreateBound(puntos[i], puntos[(i + 1) % puntos.Count]));
                return Extruir(new List<CurveLoop> { CurveLoop.Create(lineas) }, XYZ.BasisZ, alto);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// El anillo de una cara curva entre dos distancias a la pared y dos posiciones a lo
        /// largo de ella, extruido en vertical.
        /// </summary>
        private Solid AnilloCurvo(CaraCurva curva, double n0, double n1, double s0, double s1, double z, double alto)
        {
            try
            {
                // Offsets are radial: with an outward normal they add to the radius, with an
                // inward one they subtract. A radius of 1e-4 ft or less gives no ring.
                double rA = curva.R + curva.Signo * n0;
                double rB = curva.R + curva.Signo * n1;
                double r0 = Math.Min(rA, rB);
                double r1 = Math.Max(rA, rB);
                if (r0 <= 1e-4) return null;

                // Arc length becomes angle through s/R. Example: R 2 ft and s 3.14 ft give an
                // angle π/2 past A0.
                double angIni = curva.A0 + s0 / curva.R;
                double angFin = curva.A0 + s1 / curva.R;
                var centro = new XYZ(curva.C.X, curva.C.Y, z);
                Curve exterior = Arc.Create(centro, r1, angIni, angFin, XYZ.BasisX, XYZ.BasisY);
                Curve interior = Arc.Create(centro, r0, angIni, angFin, XYZ.BasisX, XYZ.BasisY);
                // Loop order: outer arc forward, across at the end, inner arc backward, back
                // across at the start.
                var lazo = CurveLoop.Create(new List<Curve>
                {
                    exterior,
                    Line.CreateBound(exterior.GetEndPoint(1), interior.GetEndPoint(1)),
                    interior.CreateReversed(),
                    Line.CreateBound(interior.GetEndPoint(0), exterior.GetEndPoint(0))
                });
                return Extruir(new List<CurveLoop> { lazo }, XYZ.BasisZ, alto);
            }
            catch (Exception ex)
            {
                Log("Anillo curvo: " + ex.Message, LogLevel.Warning);
                return null;
            }
        }

        /// <summary>
        /// Extruye los lazos; si falla, se les da la vuelta y se reintenta.
        /// </summary>
        private Solid Extruir(IList<CurveLoop> lazos, XYZ direccion, double distancia)
        {
            var opciones = new SolidOptions(_materialId, ElementId.InvalidElementId);
            try { return GeometryCreationUtilities.CreateExtrusionGeometry(lazos, direccion, distancia, opciones); }
            catch (Exception)
            {
                try
                {
                    // Flipping changes the caller's loops in place before the retry.
                    foreach (var l in lazos) l.Flip();
                    return GeometryCreationUtilities.CreateExtrusionGeometry(lazos, direccion, distancia, opciones);
                }
                catch (Exception ex) { Log("Extrusión: " + ex.Message, LogLevel.Warning); return null; }
            }
        }

        /// <summary>Los trozos de un sólido entre dos cotas.</summary>
        private List<Solid> Rebanar(Solid solido, double z0, double z1)
        {
            var capas = new List<Solid>();
            if (solido == null || z1 - z0 < 1e-4) return capas;
            try
            {
                // The first cut keeps what lies above z0, and the second, with a downward normal,
                // keeps what lies below z1.
                var arriba = BooleanOperationsUtils.CutWithHalfSpace(solido,
                    Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, z0)));
                if (arriba == null || arriba.Volume <= 1e-9) return capas;

                var todo = BooleanOperationsUtils.CutWithHalfSpace(arriba,
                    Plane.CreateByNormalAndOrigin(XYZ.BasisZ.Negate(), new XYZ(0, 0, z1)));
                if (todo == null || todo.Volume <= 1e-9) return capas;

                // A slice that falls into separate lumps gives one solid per lump, and lumps under
                // 1e-6 ft³ are dropped.
                foreach (var trozo in SolidUtils.SplitVolumes(todo))
                    if (trozo != null && trozo.Volume > VOL_CHOQUE) capas.Add(trozo);
            }
            catch (Exception ex) { Log("Rebanar: " + ex.Message, LogLevel.Warning); }
            return capas;
        }

        /// <summary>El rango del sólido a lo largo de la cara, con su contorno real.</summary>
        private static Tramo RangoS(Cara cara, Solid solido)
        {
            // The range comes from tessellated edge points rather than the bounding box, so it
            // follows the solid's real outline along the face.
            double a = double.MaxValue, b = double.MinValue;
            foreach (Edge ar in solido.Edges)
                foreach (var p in ar.Tessellate())
                {
                    double s = cara.S(p);
                    if (s < a) a = s;
                    if (s > b) b = s;
                }
            // A solid with no edges gives the empty range 0 to 0.
            return a <= b ? new Tramo(a, b) : new Tramo(0, 0);
        }
        #endregion

        #region --- Lo que hay alrededor -------------------------------------------

        /// <summary>
        /// Deja la pieza lista para grabarla: le quita lo que le choca del concreto vecino
        /// y se queda con el pedazo principal.
        ///
        /// Si lo que queda es menos que <paramref name="fraccionMinima"/> del volumen inicial,
        /// o choca con algo ya grabado, se omite entera.
        /// </summary>
        private Solid Encajar(Solid solido, double fraccionMinima, string que)
        {
            if (solido == null) return null;
            double inicial = solido.Volume;

            // Only neighbours whose boxes overlap are tested, and a contact smaller than 1e-6 ft³
            // removes nothing.
            foreach (var vecino in Candidatos(solido))
            {
                var choque = Booleana(solido, vecino.Solid, BooleanOperationsType.Intersect);
                if (choque == null || choque.Volume < VOL_CHOQUE) continue;
                solido = Booleana(solido, vecino.Solid, BooleanOperationsType.Difference);
                if (solido == null) break;
            }

            solido = Mayor(solido);
            // Worked number: a 0.4 ft³ piece with a 0.5 fraction is dropped if under 0.2 ft³
            // remains; 0.15 ft³ is dropped and logged as 63%.
            if (solido == null || solido.Volume < inicial * fraccionMinima)
            {
                _omitidas++;
                Log($"{que} omitida: el concreto vecino le quita {1 - (solido?.Volume ?? 0) / inicial:P0}", LogLevel.Info);
                return null;
            }

            var caja = EncofradoUtils.SolidBBoxWorld(solido);
            // An overlap with any recorded piece of this footing drops the whole piece rather than
            // trimming it.
            foreach (var otra in _propias)
            {
                if (!Solapan(otra.Bbox, caja)) continue;
                var choque = Booleana(solido, otra.Solido, BooleanOperationsType.Intersect);
                if (choque != null && choque.Volume > VOL_CHOQUE)
                {
                    _omitidas++;
                    Log($"{que} omitida: choca con {otra.Que} de la misma zapata", LogLevel.Info);
                    return null;
                }
            }
            return solido;
        }

        private IEnumerable<EncofradoObstaculos.Obstaculo> Candidatos(Solid solido)
        {
            var caja = EncofradoUtils.SolidBBoxWorld(solido);
            // A solid with no bounding box gives no candidates.
            return caja == null ? Enumerable.Empty<EncofradoObstaculos.Obstaculo>()
                                : _vecinos.Where(v => Solapan(v.Bbox, caja));
        }

        private void Registrar(Solid solido, string que)
        {
            // Pieces with no bounding box are not recorded and so never block later pieces.
            var caja = EncofradoUtils.SolidBBoxWorld(solido);
            if (caja != null) _propias.Add((solido, caja, que));
        }

        /// <summary>Si el corte partió la pieza, se queda el trozo de más volumen.</summary>
        private static Solid Mayor(Solid solido)
        {
            if (solido == null) return null;
            try
            {
                var trozos = SolidUtils.SplitVolumes(solido);
                // Only when a cut split the piece is the largest lump returned; a split failure
                // returns the solid unchanged.
                return trozos.Count > 1 ? trozos.OrderByDescending(p => p.Volume).First() : solido;
            }
            catch (Exception) { return solido; }
        }

        private static Solid Booleana(Solid a, Solid b, BooleanOperationsType tipo)
        {
            if (a == null || b == null) return null;
            // Every Boolean failure becomes null, and callers choose to keep the earlier solid or
            // drop the piece.
            try { return BooleanOperationsUtils.ExecuteBooleanOperation(a, b, tipo); }
            catch (Exception) { return null; }
        }

        /// <summary>¿Se solapan dos cajas, con la tolerancia de esquina?</summary>
        private static bool Solapan(BoundingBoxXYZ a, BoundingBoxXYZ b)
        {
            if (a == null || b == null) return false;
            // Boxes count as overlapping when they come within 0.003 ft on every axis, so touching
            // boxes count too.
            return a.Min.X - TOLERANCIA_ESQUINA <= b.Max.X && a.Max.X + TOLERANCIA_ESQUINA >= b.Min.X
                && a.Min.Y - TOLERANCIA_ESQUINA <= b.Max.Y && a.Max.Y + TOLERANCIA_ESQUINA >= b.Min.Y
                && a.Min.Z - TOLERANCIA_ESQUINA <= b.Max.Z && a.Max.Z + TOLERANCIA_ESQUINA >= b.Min.Z;
        }

        private bool ValidateData()
        {
            // A null document returns without a message.
            if (_document == null) return false;
            if (_footingContexts == null || _footingContexts.Count == 0)
            {
                Dialogs.ShowMessage(Lang.Get("Common_Warning"), Lang.Get("Encofra_SelectAtLeastOne"), Dialogs.MessageIcon.Warning);
                return false;
            }
            if (_parameters == null)
            {
                Dialogs.ShowMessage(Lang.Get("Common_Warning"), Lang.Get("Encofra_IncompleteParams"), Dialogs.MessageIcon.Warning);
                return false;
            }
            return true;
        }
        #endregion

        #region --- Tipos ----------------------------------------------------------

        /// <summary>
        /// Una pared libre de la zapata, plana o curva. s es la posición a lo largo de la
        /// pared, n la distancia a ella hacia fuera y z la cota.
        /// </summary>
        private abstract class Cara
        {
            /// <summary>
            /// Face extents in host coordinates, in feet. Zb and Zt come from the lowest and
            /// highest edge points.
            /// </summary>
            public double Zb;         // cota del pie
            public double Zt;         // cota del canto
            public double SMin;
            public double SMax;
            public bool SobreTerreno;

            /// <summary>
            /// Walls with height or length of 1e-4 ft or less are dropped by LeerCaras.
            /// </summary>
            public double Alto => Zt - Zb;
            public double Largo => SMax - SMin;

            /// <summary>
            /// Filled in ProcessFooting after corners are resolved, then read by stakes, planks and
            /// supports.
            /// </summary>
            public List<Hilada> Hiladas = new List<Hilada>();
            public List<Tramo> Libres = new List<Tramo>();

            /// <summary>El punto a s a lo largo de la cara, n hacia fuera de ella y cota z.</summary>
            public abstract XYZ En(double s, double n, double z);
            public abstract XYZ Normal(double s);
            public abstract XYZ Tangente(double s);

            /// <summary>La posición de un punto a lo largo de la cara.</summary>
            public abstract double S(XYZ p);

            /// <summary>
            /// The plank-thick skin after neighbours are cut away. It is the reference for the area
            /// share and for the corner checks.
            /// </summary>
            public Solid Piel;
            /// <summary>La piel de la que se sacan los tablones, con las esquinas resueltas.</summary>
            public Solid PielTablones;
            /// <summary>Lo que los vecinos le quitan a la piel de una cara plana.</summary>
            public Solid Cortes;
            /// <summary>El área libre de la cara, en pies cuadrados.</summary>
            public double AreaFt2;
            /// <summary>Lo que cada extremo deja libre por una esquina entrante.</summary>
            public double RecorteIni;
            /// <summary>
            /// Worked number: an inside corner with a 4 in clearance leaves the last 0.333 ft of
            /// the first face free of stakes.
            /// </summary>
            public double RecorteFin;
        }

        /// <summary>Pared vertical plana.</summary>
        private sealed class CaraPlana : Cara
        {
            /// <summary>Origen en planta, tangente y normal hacia fuera.</summary>
            public XYZ O, U, N;

            /// <summary>Los lazos de cada cara plana que forma esta pared.</summary>
            public List<IList<CurveLoop>> Lazos = new List<IList<CurveLoop>>();

            /// <summary>
            /// The plan point is origin + U·s + N·n, so s runs along the wall and n points outward
            /// from it; z is passed through unchanged.
            /// </summary>
            public override XYZ En(double s, double n, double z) => new XYZ(O.X + U.X * s + N.X * n, O.Y + U.Y * s + N.Y * n, z);
            public override XYZ Normal(double s) => N;
            public override XYZ Tangente(double s) => U;
            /// <summary>
            /// Projection onto U measured from the origin; height and distance from the wall are
            /// ignored.
            /// </summary>
            public override double S(XYZ p) => (p.X - O.X) * U.X + (p.Y - O.Y) * U.Y;
        }

        /// <summary>
        /// Pared cilíndrica de eje vertical. s es la longitud de arco desde el ángulo A0.
        /// </summary>
        private sealed class CaraCurva : Cara
        {
            public XYZ C;
            public double R;
            public double A0;
            public double Barrido;
            /// <summary>+1 si la normal apunta hacia fuera del eje, -1 si hacia dentro.</summary>
            public int Signo;

            private double Ang(double s) => A0 + s / R;

            public override XYZ En(double s, double n, double z)
            {
                double a = Ang(s);
                // Offsets from the wall change the radius in the normal's direction, matching
                // AnilloCurvo.
                double r = R + Signo * n;
                return new XYZ(C.X + r * Math.Cos(a), C.Y + r * Math.Sin(a), z);
            }

            public override XYZ Normal(double s)
            {
                double a = Ang(s);
                return new XYZ(Signo * Math.Cos(a), Signo * Math.Sin(a), 0);
            }

            public override XYZ Tangente(double s)
            {
                double a = Ang(s);
                // The counter-clockwise tangent, the direction s grows, whichever way the normal
                // faces.
                return new XYZ(-Math.Sin(a), Math.Cos(a), 0);
            }

            public override double S(XYZ p)
            {
                // The angle is taken from the middle of the sweep and wrapped into −π..π, so
                // points near either end map correctly. Example: A0 0, sweep π/2, R 2, a point at
                // π/4 gives s = (0 + π/4)·2 = 1.571.
                double a = Math.Atan2(p.Y - C.Y, p.X - C.X) - (A0 + Barrido / 2);
                while (a < -Math.PI) a += 2 * Math.PI;
                while (a > Math.PI) a -= 2 * Math.PI;
                // A point exactly opposite the middle could belong to either end; for sweeps of
                // about half a turn or more it is placed at the far end.
                if (a <= -Math.PI + 1e-6 && Barrido > Math.PI - 1e-3) a = Math.PI;
                return (a + Barrido / 2) * R;
            }
        }
        #endregion

        #region --- Parámetros -----------------------------------------------------

        /// <summary>
        /// Medidas del encofrado de una zapata, en pies, leídas de los parámetros con los
        /// valores del primer preajuste por defecto.
        /// </summary>
        private sealed class ParametrosZapata
        {
            public double EspesorTablon;
            public double AlturaTablon;
            public double LargoTablon;
            public double AnchoEstaca;
            public double LargoEstaca;
            public double Hincado;
            public double PuntaEstaca;
            public double SepMaxEstacas;
            public double EspesorTornapunta;
            public double AnchoTornapunta;
            public double DistanciaPie;
            public double AnchoSolera;
            public double EspesorSolera;
            /// <summary>
            /// In feet; ParametrosZapata reads it from meters.
            /// </summary>
            public double SobreTerreno;     // altura a la que arranca la estaca secundaria
            public bool   ArriostreSegunAltura;
            public bool   ColocarClavos;
            public double ClavoDiam;
            public double ClavoLargo;
            public double ClavoVuelo;
            public bool   UsarCalculoACI;
            public double VelocidadVaciadoMH;
            public double TemperaturaC;
            public double DensidadKgM3;

            public bool ModelarTablones;
            public bool ModelarEstacas;
            public bool ModelarTornapuntas;
            public bool ModelarSoleras;

            /// <summary>
            /// Keys without a unit suffix are in inches, while keys ending in M are meters and
            /// those ending in Cm are centimetres, all turned into feet.
            /// </summary>
            public static ParametrosZapata Desde(Dictionary<string, object> dict)
            {
                var inv = CultureInfo.InvariantCulture;
                // The nail key falls back to the older key, and then to true.
                bool B(string k, bool def) => dict.TryGetValue(k, out var v) ? Convert.ToBoolean(v, inv) : def;
                // NaN, infinitos y valores no positivos toman el valor por defecto.
                double D(string k, double def)
                {
                    if (!dict.TryGetValue(k, out var v) || v == null) return def;
                    double x = Convert.ToDouble(v, inv);
                    // Example: "-3", 0 or NaN all give the default, so a zero thickness can never
                    // reach the geometry.
                    return double.IsNaN(x) || double.IsInfinity(x) || x <= 0 ? def : x;
                }

                // Every default comes from the first preset, apart from the nail, tip, pour,
                // temperature and density values written here.
                var pre = PlanZapata.Presets[0];
                double espSolera = D("EspesorSolera", pre.EspesorSoleraIn);

                return new ParametrosZapata
                {
                    EspesorTablon = D("EspesorTablon", pre.EspesorTablonIn) * INCH_TO_FEET,
                    AlturaTablon = D("AlturaTablon", pre.AlturaTablonIn) * INCH_TO_FEET,
                    LargoTablon = D("LargoTablonM", pre.LargoTablonM) * METER_TO_FEET,
                    AnchoEstaca = D("AnchoEstaca", pre.AnchoEstacaIn) * INCH_TO_FEET,
                    LargoEstaca = D("LargoEstaca", pre.LargoEstacaIn) * INCH_TO_FEET,
                    Hincado = D("OffsetBaseEstaca", pre.HincadoM) * METER_TO_FEET,
                    PuntaEstaca = D("PuntaEstacaCm", 10) / 100.0 * METER_TO_FEET,
                    SepMaxEstacas = D("SepMaxEstacasM", pre.SepMaxEstacasM) * METER_TO_FEET,
                    EspesorTornapunta = D("EspesorTornapunta", pre.EspesorTornapuntaIn) * INCH_TO_FEET,
                    AnchoTornapunta = D("AnchoTornapunta", pre.AnchoTornapuntaIn) * INCH_TO_FEET,
                    DistanciaPie = D("SeparacionTornapunta", pre.DistanciaPieM) * METER_TO_FEET,
                    AnchoSolera = D("AnchoSolera", pre.AnchoSoleraIn) * INCH_TO_FEET,
                    EspesorSolera = espSolera * INCH_TO_FEET,
                    SobreTerreno = D("AlturaBaseEstacaSecundaria", pre.SobreTerrenoM) * METER_TO_FEET,
                    ArriostreSegunAltura = B("ArriostreSegunAltura", true),
                    ColocarClavos = B("ColocarClavos", B("ColocarPernos", true)),
                    ClavoDiam = D("ClavoDiam", 0.135) * INCH_TO_FEET,
                    ClavoLargo = D("ClavoLargo", 3) * INCH_TO_FEET,
                    ClavoVuelo = D("ClavoVueloCm", 1) / 100.0 * METER_TO_FEET,
                    UsarCalculoACI = B("UsarCalculoACI", false),
                    VelocidadVaciadoMH = D("VelocidadVaciadoMH", 2.0),
                    TemperaturaC = dict.TryGetValue("TemperaturaC", out var tv) && tv != null
                                        ? Convert.ToDouble(tv, inv) : 20.0,
                    DensidadKgM3 = D("DensidadKgM3", 2400.0),

                    ModelarTablones = B("ModelarTablones", true),
                    ModelarEstacas = B("ModelarEstacas", true),
                    ModelarTornapuntas = B("ModelarTornapuntas", true),
                    ModelarSoleras = B("ModelarSoleras", true)
                };
            }
        }
        #endregion

        #region --- Registro -------------------------------------------------------

        /// <summary>
        /// Maps the handler's three levels onto the shared logger, always with this handler's
        /// prefix.
        /// </summary>
        private static void Log(string message, LogLevel level = LogLevel.Info)
            => EncofradoUtils.Log(LOG_PREFIX, message, level == LogLevel.Error ? EncofradoUtils.LogLevel.Error
                                                     : level == LogLevel.Warning ? EncofradoUtils.LogLevel.Warning : EncofradoUtils.LogLevel.Info);

        private enum LogLevel { Info, Warning, Error }
        #endregion
    }
}
