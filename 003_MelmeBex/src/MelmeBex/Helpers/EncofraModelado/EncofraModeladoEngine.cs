/*
 * Turns picked concrete faces into formwork elements inside one Revit transaction group. Ejecutar
 * gathers the world boxes of the faces, collects nearby concrete obstacles and any existing
 * formwork, then calls Procesar once per face in priority order. Procesar builds a panel solid,
 * trims it against concrete and against panels already made in this run, measures the real contact
 * area, and creates native walls or floors, falling back to a DirectShape. Created ids, their
 * boxes and their areas are kept in parallel collections, so clash resolution, discard accounting
 * and volume stamping can walk them after the loop. A shared dirty flag decides when Regenerar
 * really regenerates the document, and each Revit call is wrapped so that one failed face or step
 * is logged and skipped rather than aborting the run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Annotations;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Helpers.Encofra;
using MelmeBex.Models.EncofraModelado;
using Diagnostics2;

namespace MelmeBex.Helpers.EncofraModelado
{
    /// <summary>
    /// Genera el encofrado a partir de las caras que indica el usuario: para cada cara se construye
    /// el panel, se le resta el hormigón cercano y se crea como muro, suelo o forma directa.
    /// </summary>
    public sealed class EncofraModeladoEngine
    {
        private readonly UIApplication _uiApp;
        private readonly Document _doc;

        /// <summary>Holgura de solape, en pies.</summary>
        private const double SOLAPE_MINIMO = 0.01;
        /// <summary>
        /// Key given to obstacles made from panels created in this run, so string comparison never
        /// matches them to a real host key.
        /// </summary>
        private const string PIEZA = "@pieza";

        /// <summary>
        /// Levels sorted by elevation, loaded lazily on the first call to NivelPara and reused for
        /// the whole run.
        /// </summary>
        private List<Level> _niveles;
        /// <summary>
        /// Set by every helper that changes the model and cleared only by a successful Regenerar,
        /// so regeneration runs only when something changed since the last one.
        /// </summary>
        private bool _sucio;

        /// <summary>Tolerancia geométrica, en pies.</summary>
        private const double TOL = 0.000001;
        /// <summary>
        /// Value written to WALL_CROSS_SECTION to switch a wall to a single slanted section before
        /// its angle is set.
        /// </summary>
        private const int SECCION_INCLINADA = 0;
        /// <summary>
        /// Thickness of the thin skin solid built over a face to measure how much of it really
        /// touches concrete.
        /// </summary>
        private const double PIEL = 0.005;
        /// <summary>
        /// Smallest shared volume that counts as a clash; also used as the relative change
        /// threshold for neighbour volumes, the absolute floor of the volume check in Coincide, and
        /// a small length tolerance in SinAristas, Asentar and SinCoplanares.
        /// </summary>
        private const double VOLUMEN_CHOQUE = 0.0001;
        /// <summary>
        /// Relative volume tolerance in Coincide for native elements rebuilt from the face itself;
        /// the _NETO value applies when they come from the net panel and the _INCLINADA value to
        /// sloped slabs, and the last one doubles as the minimum wall height or axis length.
        /// </summary>
        private const double TOLERANCIA_VOLUMEN = 0.005;
        private const double TOLERANCIA_VOLUMEN_NETO = 0.003;
        private const double TOLERANCIA_VOLUMEN_INCLINADA = 0.05;
        /// <summary>
        /// Largest box deviation Coincide accepts, the smallest fraction of the raw panel volume
        /// that must survive subtraction, and the relative area tolerance in SiluetaRectangular.
        /// </summary>
        private const double TOLERANCIA_CAJA = 0.02;
        /// <summary>
        /// Edges shorter than this are merged by Depurar, and a vertex closer than this to the
        /// chord of its neighbours is dropped as collinear.
        /// </summary>
        private const double TRAMO_MINIMO = 0.005;
        /// <summary>
        /// The host's own solid is subtracted from a panel only when they share more than this
        /// volume.
        /// </summary>
        private const double VOLUMEN_PENETRA = 0.000001;
        /// <summary>
        /// Absolute growth applied to a cutter when a boolean is retried, and also the relative
        /// tolerance in VolumenesAlDia and the elevation slack in NivelPara.
        /// </summary>
        private const double HOLGURA_BOOLEANA = 0.001;

        /// <summary>
        /// Material per category, cached even when the lookup gives InvalidElementId, so a failed
        /// creation is not retried for every face.
        /// </summary>
        private readonly Dictionary<EncofraCategoria, ElementId> _materiales = new Dictionary<EncofraCategoria, ElementId>();
        /// <summary>
        /// Index-aligned with _cajasCreadas: ParesQueSeCruzan, Penetran and Verificar use the same
        /// index into both, so entries must always be added together.
        /// </summary>
        private readonly List<ElementId> _creados = new List<ElementId>();
        /// <summary>
        /// Contact area in m² per created element, keyed by its long id, so pieces dropped by Revit
        /// at commit can be subtracted from the total.
        /// </summary>
        private readonly Dictionary<long, double> _areaPorId = new Dictionary<long, double>();
        private readonly List<BoundingBoxXYZ> _cajasCreadas = new List<BoundingBoxXYZ>();
        /// <summary>
        /// Formed panels of faces already processed; later faces subtract them so neighbouring
        /// panels do not overlap.
        /// </summary>
        private readonly List<EncofraObstaculo> _piezas = new List<EncofraObstaculo>();
        /// <summary>
        /// Ids of elements created here; failure handling, unjoining and neighbour volume stamping
        /// skip these.
        /// </summary>
        private readonly HashSet<long> _propios = new HashSet<long>();

        /// <summary>
        /// Requires an active document; the engine is bound to it for its whole life.
        /// </summary>
        public EncofraModeladoEngine(UIApplication uiApp)
        {
            _uiApp = uiApp ?? throw new ArgumentNullException("uiApp");
            Document doc = uiApp.ActiveUIDocument?.Document;
            if (doc == null) throw new InvalidOperationException("Sin documento activo.");
            _doc = doc;
        }

        /// <summary>Ids de los elementos creados.</summary>
        public IReadOnlyList<ElementId> Creados { get { return _creados; } }

        /// <summary>
        /// Runs the whole job and fills the result; Exito is true only when at least one piece
        /// survives the commit.
        /// </summary>
        public EncofraModeladoResultado Ejecutar(IList<EncofraCara> caras, EncofraModeladoSettings s)
        {
            var r = new EncofraModeladoResultado();
            // No faces: the result comes back with only a message and Exito left false.
            if (caras == null || caras.Count == 0) { r.Mensaje = Localization.Lang.Get("EncofraM_NoFaces"); return r; }
            // The shared parameters stamped later by Sellar must exist before anything is built.
            if (!EncofraModeladoParameters.Asegurar(_doc, _uiApp)) { r.Mensaje = Localization.Lang.Get("EncofraM_NoParams"); return r; }

            // Each face's box comes from its triangulated world points, so a face that cannot be
            // triangulated yields a null box.
            var contornos = caras.Select(c => new { C = c, B = CajaMundo(c) }).ToList();
            BoundingBoxXYZ contornoTotal = EncofraObstaculos.Unir(contornos.Select(x => x.B));
            if (contornoTotal == null) { r.Mensaje = Localization.Lang.Get("EncofraM_NoFaces"); return r; }

            // Faces are grouped by host key (link id plus host id) so obstacles are searched
            // around each host's combined box rather than one box spanning every pick.
            List<BoundingBoxXYZ> porAnfitriona = contornos
                .GroupBy(x => EncofraObstaculos.ClaveDe(x.C.VinculoId, x.C.Anfitrion.Id), StringComparer.Ordinal)
                .Select(g => EncofraObstaculos.Unir(g.Select(x => x.B))).ToList();

            // An empty exclusion set is passed, so no element is excluded by key at collection
            // time.
            EncofraObstaculos obstaculos = EncofraObstaculos.Recolectar(_doc, porAnfitriona, new HashSet<string>(), s.IncluirVinculos);
            if (obstaculos.Truncado) Avisar(r, "EncofraM_ManyObstacles");
            if (obstaculos.Omitidos > 0) { r.ObstaculosOmitidos = obstaculos.Omitidos; Avisar(r, "EncofraM_ObstaculosOmitidos"); }

            EncofraExistentes existentes = EncofraExistentes.Recolectar(_doc, contornoTotal);
            // Snapshot of neighbour volumes taken before any change, so SellarVolumenes can tell
            // which neighbours the new cuts altered.
            Dictionary<ElementId, double> volumenesAlDia = VolumenesAlDia(existentes);

            // The main transaction and the later volume transaction sit in one group; RollBack of
            // the group undoes both, and Assimilate merges them into a single undo step.
            using (var grupo = new TransactionGroup(_doc, "EVVILIN - Encofra"))
            {
                grupo.Start();
                using (var t = new Transaction(_doc, "EVVILIN - Encofra"))
                {
                    t.Start();
                    // Failure handling is attached with the set of own ids; the returned object
                    // later reports discarded pieces and whether a failure came from someone
                    // else's element.
                    EncofraFallos fallos = EncofraFallos.Aplicar(t, _propios);
                    // Lower Prioridad goes first and, within it, larger faces first, so large
                    // panels enter _piezas early and trim smaller ones later. ToList fixes the
                    // order before any model change.
                    foreach (EncofraCara c in caras.OrderBy(Prioridad).ThenByDescending(c => c.AreaPies2).ToList())
                    {
                        // An exception on one face only counts that face as omitted; the rest
                        // continue in the same transaction.
                        try { Procesar(c, s, obstaculos, existentes, r); }
                        catch (Exception ex) { r.CarasOmitidas++; ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.Procesar", ex.Message, ex); }
                    }
                    // Clashes are resolved once all panels exist, since only then can every pair
                    // be compared.
                    ResolverChoques(r);
                    // The model is regenerated before reading joins so Desunir sees joins Revit
                    // created during the loop.
                    Regenerar();
                    foreach (ElementId id in _creados)
                    {
                        Element e = _doc.GetElement(id);
                        if (e != null) Desunir(e);
                    }
                    // If the commit fails, the whole group is rolled back and every count
                    // describing created geometry is reset to zero.
                    if (!EncofraTransaccion.Cerrar(t, "EncofraModeladoEngine.Ejecutar"))
                    {
                        grupo.RollBack();
                        r.Creados = 0; r.Reemplazadas = 0; r.AreaTotalM2 = 0;
                        // The conflict message with its reason is used only when the failure came
                        // from a foreign element and a reason was captured.
                        r.Mensaje = fallos.ErrorAjeno && !string.IsNullOrWhiteSpace(fallos.Motivo)
                            ? string.Format(CultureInfo.CurrentCulture, Localization.Lang.Get("EncofraM_RolledBackConflict"), fallos.Motivo)
                            : Localization.Lang.Get("EncofraM_RolledBack");
                        return r;
                    }
                    // Runs only after a successful commit, because Revit drops failing pieces
                    // while the transaction closes.
                    DescontarDescartados(fallos, r);
                }
                // Volumes are stamped after the main commit, so the values read are those of the
                // committed geometry including cuts.
                SellarVolumenes(volumenesAlDia);
                grupo.Assimilate();
            }

            r.Exito = r.Creados > 0;
            return r;
        }

        /// <summary>
        /// Guarda en una transacción aparte el volumen de cada pieza creada y el de las vecinas
        /// cuyo volumen ha cambiado; un fallo aquí se anota y no revierte los paneles.
        /// </summary>
        private void SellarVolumenes(Dictionary<ElementId, double> vecinos)
        {
            // Each created element is paired with its measured volume, read before the volume
            // transaction opens.
            var sellos = new List<(Element elemento, double volumen)>();
            foreach (ElementId id in _creados)
            {
                Element e = _doc.GetElement(id);
                if (e != null) sellos.Add((e, VolumenDe(e)));
            }
            foreach (KeyValuePair<ElementId, double> v in vecinos)
            {
                // Elements created in this run are already in the list above, so they are not
                // added twice.
                if (_propios.Contains(ModelExtensions.ElementIdToLong(v.Key))) continue;
                Element e = _doc.GetElement(v.Key);
                if (e == null) continue;
                double ahora = VolumenDe(e);
                // A neighbour is restamped only when its volume moved by more than a relative
                // 0.0001, with 1e-9 as the floor; a snapshot of 10 ft³ needs a change above 0.001
                // ft³.
                if (Math.Abs(ahora - v.Value) > Math.Max(v.Value * VOLUMEN_CHOQUE, 1e-9)) sellos.Add((e, ahora));
            }
            if (sellos.Count == 0) return;
            using (Transaction t = new Transaction(_doc, "EVVILIN - Encofra: volumen"))
            {
                try
                {
                    t.Start();
                    EncofraFallos.Aplicar(t, _propios);
                    foreach ((Element elemento, double volumen) in sellos)
                        if (volumen > 1e-9) EncofradoUtils.AsignarParametro(elemento, "TELVIVIO_ENC_VOLUMEN", volumen);
                    EncofraTransaccion.Cerrar(t, "EncofraModeladoEngine.SellarVolumenes");
                }
                catch (Exception ex)
                {
                    // Only this transaction is undone; the panels committed by Ejecutar are kept.
                    if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                    ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.SellarVolumenes", ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Volúmenes actuales de los encofrados existentes cuyo volumen sellado sigue coincidiendo
        /// con el medido, tomados antes de modificar nada.
        /// </summary>
        private Dictionary<ElementId, double> VolumenesAlDia(EncofraExistentes existentes)
        {
            var vecinos = new Dictionary<ElementId, double>();
            foreach (ElementId id in existentes.Ids)
            {
                Element e = _doc.GetElement(id);
                if (e == null) continue;
                double sellado;
                // An element whose volume parameter cannot be read is skipped, never treated as
                // zero.
                try { Parameter p = e.LookupParameter("TELVIVIO_ENC_VOLUMEN"); sellado = p?.HasValue == true ? p.AsDouble() : 0; }
                catch (Exception) { continue; }
                // Formwork with no stamp is not tracked, so SellarVolumenes never stamps it.
                if (sellado <= 1e-9) continue;
                double ahora = VolumenDe(e);
                // Only elements whose stamp still matches their geometry within 0.1% are tracked:
                // sealed 5.0 ft³ and measured 5.004 ft³ differ by 0.004, within 0.005, so 5.004 is
                // kept as the baseline.
                if (Math.Abs(ahora - sellado) <= Math.Max(sellado * HOLGURA_BOOLEANA, 1e-9)) vecinos[id] = ahora;
            }
            return vecinos;
        }

        /// <summary>Volumen de los sólidos del elemento, en pies cúbicos.</summary>
        private static double VolumenDe(Element e) =>
            EncofraCaras.Solidos(e, false).Sum(x => x.Volume);

        /// <summary>Descuenta del resultado las piezas que Revit descartó al cerrar la transacción.</summary>
        private void DescontarDescartados(EncofraFallos fallos, EncofraModeladoResultado r)
        {
            // Nothing was discarded, so counts and area stay as accumulated.
            if (fallos.Descartados.Count == 0) return;
            int descartadas = 0;
            // Walks the created ids, not the discarded set, so ids discarded from other elements
            // never reduce the counts.
            foreach (ElementId id in _creados)
            {
                long clave = ModelExtensions.ElementIdToLong(id);
                if (!fallos.Descartados.Contains(clave)) continue;
                descartadas++;
                // The area is the share recorded in _areaPorId; subtracting it removes exactly
                // what Procesar added for this piece.
                if (_areaPorId.TryGetValue(clave, out double area)) r.AreaTotalM2 -= area;
            }
            if (descartadas == 0) return;
            // Both values are clamped at zero so rounding in the area subtraction cannot leave a
            // negative total.
            r.Creados = Math.Max(0, r.Creados - descartadas);
            r.AreaTotalM2 = Math.Max(0, r.AreaTotalM2);
            Avisar(r, "EncofraM_DescartadosPorRevit");
        }

        /// <summary>
        /// Category sequence weighs ten times the face-type sequence: category 2 with type 1 gives
        /// 21 and runs before category 3 with type 0, which gives 30.
        /// </summary>
        private static int Prioridad(EncofraCara cara) => EncofraModeladoSchema.Secuencia(cara.Categoria) * 10 + EncofraModeladoSchema.Secuencia(cara.Tipo);

        /// <summary>
        /// Builds, trims and creates the formwork for one face, then registers it so later faces
        /// and the clash step see it; every early return leaves the model unchanged for this face.
        /// </summary>
        private void Procesar(EncofraCara cara, EncofraModeladoSettings s, EncofraObstaculos obstaculos, EncofraExistentes existentes, EncofraModeladoResultado r)
        {
            // Thickness comes from the settings; zero means no usable type was configured and the
            // face is skipped with a warning.
            double espesor = EspesorDe(cara, s);
            if (espesor <= TOL) { r.CarasOmitidas++; Avisar(r, "EncofraM_FaltaTipo"); return; }

            // Generic shapes are used when forced by settings, when the face is neither lateral
            // nor of a category that takes floor types, or when it is the end of a wall.
            bool generico = s.ModeloGenerico || !(cara.Tipo == EncofraTipoCara.Lateral || EncofraModeladoSchema.UsaTipoSuelo(cara.Categoria)) || EsCantoDeMuro(cara);
            // Only generic shapes receive a material; native walls and floors take theirs from
            // their type.
            ElementId material = generico ? MaterialDe(cara.Categoria) : ElementId.InvalidElementId;
            // Widening applies to lateral faces that pass through, when joins are allowed and the
            // face is not a closed cylinder split along its axis; it equals the thickness and
            // later lengthens wall axes by that amount at each end.
            double ensanche = s.PermitirUnion && cara.Tipo == EncofraTipoCara.Lateral && cara.Pasa && !SinAristas(cara) ? espesor : 0;
            // Lateral faces can be extended below when there is a bottom and above when there is a
            // cap, per the face flags.
            double masAbajo = Prolongacion(cara, s, cara.HayFondo);
            double masArriba = Prolongacion(cara, s, cara.HayTapa);

            // The panel is built in the host's coordinates and moved to world coordinates; null
            // means the panel could not be built.
            Solid bruto = AMundo(EncofraCaraSolido.Construir(cara.Cara, cara.SolidoAnfitrion, espesor, material, ensanche), cara);
            if (bruto == null) { r.CarasOmitidas++; return; }
            // Any widening, extension or height cap makes the panel larger than the face itself,
            // which matters when the contact area is measured.
            bool prolongar = ensanche > TOL || masAbajo > TOL || masArriba > TOL;
            Solid panel = Prolongar(bruto, masAbajo, masArriba);

            // Height cap for lateral faces, null when none is set.
            double? techo = Techo(cara, s);
            if (techo.HasValue)
            {
                Solid acotado = BajoTecho(panel, techo.Value);
                if (acotado == null) { r.CarasOmitidas++; return; }
                panel = acotado;
                prolongar = true;
            }
            // When the panel was altered, a plain panel over the face alone is rebuilt so the
            // contact area does not include the extensions; otherwise the same solid is reused.
            Solid panelExacto = prolongar ? AMundo(EncofraCaraSolido.Construir(cara.Cara, cara.SolidoAnfitrion, espesor, material), cara) : panel;

            // Raw volume before subtraction, used below to reject panels that lost almost
            // everything.
            double volumenBruto = panel.Volume;
            string claveAnfitrion = EncofraObstaculos.ClaveDe(cara.VinculoId, cara.Anfitrion.Id);

            // Contact area is measured first on a thin skin against concrete only; -1 means the
            // skin could not be built and the area is measured later from the formed panel.
            double areaInicial = AreaDeContacto(cara, obstaculos, claveAnfitrion, techo, out int encajadas);
            if (encajadas > 0) { r.RestasFallidas += encajadas; Avisar(r, "EncofraM_RestaFallida"); }
            // A measured contact under 0.005 m² means the face is covered by concrete; it is
            // skipped without counting as omitted.
            if (areaInicial >= 0 && areaInicial < 0.005) return;

            // Concrete obstacles and earlier panels are subtracted in one pass; the host key lets
            // the host itself be skipped unless it truly penetrates.
            Solid panelFormado = Restar(panel, obstaculos.Todos.Concat(_piezas), claveAnfitrion, out int recortes, out int fallidas);
            // At most 2% of the raw volume left means the panel is not worth creating: raw 1.0 ft³
            // with 0.015 ft³ left is omitted.
            if (panelFormado == null || panelFormado.Volume <= volumenBruto * TOLERANCIA_CAJA) { r.CarasOmitidas++; return; }
            r.Recortes += recortes;
            if (fallidas > 0) { r.RestasFallidas += fallidas; Avisar(r, "EncofraM_RestaFallida"); }

            // Fallback area, measured on the formed panel limited to the plain face panel so
            // extensions are not counted.
            if (areaInicial < 0) areaInicial = AreaContacto(SoloContacto(panelFormado, panelExacto), cara, espesor);
            if (areaInicial < 0.005) return;

            BoundingBoxXYZ caja = EncofraObstaculos.CajaDe(panelFormado);
            List<ElementId> previos = caja != null ? existentes.Coincidencias(claveAnfitrion, caja) : new List<ElementId>();
            // Existing formwork of the same host in the same box blocks creation unless
            // replacement is enabled.
            if (previos.Count > 0 && !s.ReemplazarExistente) { r.Duplicadas++; return; }

            // Native elements may fall back to a generic shape inside Real, so the list is never
            // the only route to generic.
            List<Element> nuevos = generico
                ? Generico(panelFormado, cara, material)
                : Real(panelFormado, cara, s, espesor, ensanche, masAbajo, masArriba, techo, r);
            // Previous pieces are deleted only after the new ones exist, so a face that fails to
            // build keeps its old formwork.
            if (nuevos.Count == 0) { r.CarasOmitidas++; return; }

            foreach (ElementId previo in previos)
            {
                try
                {
                    _doc.Delete(previo);
                    existentes.Olvidar(previo);
                    _sucio = true;
                    r.Reemplazadas++;
                }
                catch (Exception ex) { ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.Procesar", ex); }
            }

            // Area is split evenly among the pieces: 12 m² over three walls gives 4 m² each.
            double areaPorPieza = areaInicial / nuevos.Count;
            foreach (Element e in nuevos)
            {
                Sellar(e, cara, areaPorPieza);
                _creados.Add(e.Id);
                _cajasCreadas.Add(CajaDe(e));
                _areaPorId[ModelExtensions.ElementIdToLong(e.Id)] = areaPorPieza;
            }
            // The formed panel becomes an obstacle for later faces, marked as formwork with the
            // key PIEZA, so later subtractions trim against it.
            if (caja != null) _piezas.Add(new EncofraObstaculo(panelFormado, caja, null, PIEZA, true, 9));
            r.Creados += nuevos.Count;
            r.AreaTotalM2 += areaInicial;
        }

        /// <summary>Indica si la cara cilíndrica sólo linda por sus generatrices con caras del mismo cilindro.</summary>
        private static bool SinAristas(EncofraCara cara)
        {
            // Only a cylindrical face can pass; any other face returns false.
            if (!(cara.Cara is CylindricalFace cilindro)) return false;
            try
            {
                XYZ eje = cilindro.Axis.Normalize();
                double radio = cilindro.get_Radius(0).GetLength();
                bool hayGeneratriz = false;
                foreach (EdgeArray bucle in cara.Cara.EdgeLoops)
                {
                    foreach (Edge arista in bucle)
                    {
                        Curve curva = arista.AsCurve();
                        XYZ tramo = curva.GetEndPoint(1) - curva.GetEndPoint(0);
                        // Edges that are too short or not parallel to the axis are ignored; a dot
                        // product of 0.99 or more means within about 8 degrees.
                        if (tramo.GetLength() < TOL || Math.Abs(tramo.Normalize().DotProduct(eje)) < 0.99) continue;
                        hayGeneratriz = true;
                        // The neighbour is whichever of the edge's two faces is not this one.
                        Face vecina = arista.GetFace(0)?.Id == cara.Cara.Id ? arista.GetFace(1) : arista.GetFace(0);
                        if (!(vecina is CylindricalFace otro)) return false;
                        if (Math.Abs(otro.get_Radius(0).GetLength() - radio) > VOLUMEN_CHOQUE) return false;
                        // The cross product of the origin offset with the axis is the distance
                        // between the two axes; it must be near zero for both faces to share one
                        // cylinder.
                        if ((otro.Origin - cilindro.Origin).CrossProduct(eje).GetLength() > VOLUMEN_CHOQUE) return false;
                    }
                }
                // A face with no straight edge along the axis returns false, so a face bounded
                // only by arcs never counts.
                return hayGeneratriz;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.SinAristas", ex);
                // Any geometry error is treated as the face having real edges.
                return false;
            }
        }

        /// <summary>
        /// Decides whether a lateral face of a wall in this document is one of the wall's ends,
        /// testing it against both ends of the location curve.
        /// </summary>
        private static bool EsCantoDeMuro(EncofraCara cara)
        {
            if (cara.Tipo != EncofraTipoCara.Lateral || !(cara.Anfitrion is Wall muro)) return false;
            // Faces from linked models are never treated as wall ends here.
            if (cara.VinculoId != null && cara.VinculoId != ElementId.InvalidElementId) return false;
            if (!(muro.Location is LocationCurve ubicacion) || !(cara.Cara is PlanarFace plana)) return false;
            try
            {
                Curve eje = ubicacion.Curve;
                for (int i = 0; i < 2; i++)
                {
                    // Parameters 0 and 1 with normalisation on are the start and end of the
                    // location curve, and BasisX is the tangent there.
                    XYZ direccion = eje.ComputeDerivatives(i, true).BasisX;
                    if (direccion.IsZeroLength()) continue;
                    // Alignment of the face normal with the wall direction and signed distance
                    // from the curve end to the face plane are handed to ReglasEncofra to decide.
                    double alineacion = plana.FaceNormal.DotProduct(direccion.Normalize());
                    double distancia = (eje.GetEndPoint(i) - plana.Origin).DotProduct(plana.FaceNormal);
                    if (ReglasEncofra.EsCantoDeMuro(cara.Tipo, alineacion, distancia, muro.Width)) return true;
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.EsCantoDeMuro", ex);
            }
            return false;
        }

        private static double? Techo(EncofraCara cara, EncofraModeladoSettings s)
        {
            // No cap without a maximum height, and never for non-lateral faces.
            if (s.AlturaMaximaPies <= TOL || cara.Tipo != EncofraTipoCara.Lateral) return null;
            BoundingBoxXYZ caja = CajaMundo(cara);
            // The cap is measured from the face's lowest point: a face starting at Z 3.0 ft with a
            // 10 ft maximum is capped at 13.0 ft.
            return caja != null ? caja.Min.Z + s.AlturaMaximaPies : (double?)null;
        }

        /// <summary>
        /// Cuts a panel at a height: the panel comes back unchanged when wholly below, and null
        /// when wholly above or when the cut leaves nothing.
        /// </summary>
        private static Solid BajoTecho(Solid panel, double zTecho)
        {
            try
            {
                BoundingBoxXYZ caja = EncofraObstaculos.CajaDe(panel);
                if (caja == null) return panel;
                if (caja.Max.Z <= zTecho + TOL) return panel;
                if (caja.Min.Z >= zTecho - TOL) return null;
                // The cutting block starts 1 ft below the panel and is 1 ft wider on every side,
                // so only its top face actually cuts.
                double z = caja.Min.Z - 1;
                double x0 = caja.Min.X - 1;
                double x1 = caja.Max.X + 1;
                double y0 = caja.Min.Y - 1;
                double y1 = caja.Max.Y + 1;
                CurveLoop base_ = CurveLoop.Create(new List<Curve>
                {
                    Line.CreateBound(new XYZ(x0, y0, z), new XYZ(x1, y0, z)),
                    Line.CreateBound(new XYZ(x1, y0, z), new XYZ(x1, y1, z)),
                    Line.CreateBound(new XYZ(x1, y1, z), new XYZ(x0, y1, z)),
                    Line.CreateBound(new XYZ(x0, y1, z), new XYZ(x0, y0, z)),
                });
                Solid limite = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { base_ }, XYZ.BasisZ, zTecho - z);
                if (limite == null) return panel;
                Solid recortado = BooleanOperationsUtils.ExecuteBooleanOperation(panel, limite, BooleanOperationsType.Intersect);
                return recortado != null && recortado.Volume > 1e-9 ? recortado : null;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.BajoTecho", ex);
                // On a geometry error the uncut panel is returned, so the cap is silently not
                // applied.
                return panel;
            }
        }

        private static double Prolongacion(EncofraCara cara, EncofraModeladoSettings s, bool procede)
        {
            // Only lateral faces within about 0.15 of vertical are extended; sloped faces get no
            // extension.
            if (!procede || cara.Tipo != EncofraTipoCara.Lateral) return 0;
            if (Math.Abs(cara.NormalMundo.Z) > 0.15) return 0;
            if (s.ModeloGenerico) return 0.06561679790026247;
            // Outside generic mode the extension is the floor thickness, or the wall thickness
            // when no floor thickness is set.
            return s.EspesorSueloPies > TOL ? s.EspesorSueloPies : s.EspesorMuroPies;
        }

        /// <summary>
        /// Extends downward first and then upward from the already extended solid.
        /// </summary>
        private static Solid Prolongar(Solid panel, double abajo, double arriba)
        {
            Solid resultado = panel;
            if (abajo > TOL) resultado = Estirar(resultado, -abajo);
            if (arriba > TOL) resultado = Estirar(resultado, arriba);
            return resultado;
        }

        /// <summary>
        /// Extends a solid vertically by uniting it with a copy shifted by dz; the union is kept
        /// only when it adds volume, otherwise the input comes back.
        /// </summary>
        private static Solid Estirar(Solid panel, double dz)
        {
            try
            {
                Solid movido = SolidUtils.CreateTransformed(panel, Transform.CreateTranslation(new XYZ(0, 0, dz)));
                if (movido == null) return panel;
                Solid union = BooleanOperationsUtils.ExecuteBooleanOperation(panel, movido, BooleanOperationsType.Union);
                return union != null && union.Volume > panel.Volume ? union : panel;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.Estirar", ex);
                return panel;
            }
        }

        /// <summary>
        /// Without a transform the face is already in world coordinates; a failed transform returns
        /// null, which callers treat as a failed panel.
        /// </summary>
        private static Solid AMundo(Solid local, EncofraCara cara)
        {
            if (local == null) return null;
            if (cara.AMundo == null) return local;
            try
            {
                return SolidUtils.CreateTransformed(local, cara.AMundo);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.AMundo", ex);
                return null;
            }
        }

        /// <summary>
        /// Keeps only the part of the net panel lying over the face itself; the net panel comes
        /// back when there is nothing to limit or the intersection fails or is empty.
        /// </summary>
        private static Solid SoloContacto(Solid neto, Solid exacto)
        {
            if (exacto == null || ReferenceEquals(neto, exacto)) return neto;
            try
            {
                Solid comun = BooleanOperationsUtils.ExecuteBooleanOperation(neto, exacto, BooleanOperationsType.Intersect);
                if (comun != null && comun.Volume > 1e-9) return comun;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.SoloContacto", ex);
            }
            return neto;
        }

        /// <summary>
        /// Tries native walls or floors and returns generic shapes whenever they cannot be built or
        /// do not match the net panel.
        /// </summary>
        private List<Element> Real(Solid neto, EncofraCara cara, EncofraModeladoSettings s, double espesor, double solape, double abajo, double arriba, double? techo, EncofraModeladoResultado r)
        {
            // First choice: build elements from the net panel's contact faces, which already
            // include the concrete cut-outs.
            List<Element> nuevos = cara.Tipo == EncofraTipoCara.Lateral ? MurosDelNeto(neto, cara, s.TipoMuroId, espesor) : SuelosDelNeto(neto, cara, s, espesor);
            bool delNeto = nuevos.Count > 0;
            bool planaVertical = cara.Cara is PlanarFace && Math.Abs(cara.NormalMundo.Z) <= 0.15;
            // Curved or sloped lateral faces get a second try with walls built from the face
            // itself; flat vertical faces do not.
            if (!delNeto && cara.Tipo == EncofraTipoCara.Lateral && !planaVertical) nuevos = CrearMuros(cara, s, espesor, solape, abajo, arriba, techo);
            if (nuevos.Count == 0)
            {
                Avisar(r, "EncofraM_FallbackGeneric");
                return Generico(neto, cara, MaterialDe(cara.Categoria));
            }

            // End joins are disabled so Revit does not extend or trim the new walls against
            // neighbours.
            foreach (Element e in nuevos)
                if (e is Wall muro) SinUnionDeExtremos(muro);
            // Only elements built from the face are shifted to the net panel's box; those built
            // from the net panel are already placed.
            BoundingBoxXYZ esperada = delNeto ? null : EncofraObstaculos.CajaDe(neto);
            if (esperada != null)
                foreach (Element e in nuevos) Encajar(e, esperada);
            Regenerar();
            foreach (Element e in nuevos) Desunir(e);

            // Sloped slabs are checked against the net volume times |nz| with looser limits: net 2
            // ft³ at nz 0.8 gives 1.6 ft³, with 5% tolerance allowing ±0.08 ft³.
            bool inclinada = cara.Tipo != EncofraTipoCara.Lateral && !EsHorizontal(cara);
            double tolerancia = inclinada ? TOLERANCIA_VOLUMEN_INCLINADA : delNeto ? TOLERANCIA_VOLUMEN_NETO : TOLERANCIA_VOLUMEN;
            if (!Coincide(nuevos, neto, inclinada ? Math.Abs(cara.NormalMundo.Z) : 1, tolerancia, inclinada ? TOLERANCIA_CAJA + espesor : TOLERANCIA_CAJA))
            {
                // A mismatch deletes the native elements before the generic shape is made, so the
                // two never coexist.
                Descartar(nuevos);
                Avisar(r, "EncofraM_FallbackGeneric");
                return Generico(neto, cara, MaterialDe(cara.Categoria));
            }
            return nuevos;
        }

        private static void SinUnionDeExtremos(Wall muro)
        {
            try
            {
                WallUtils.DisallowWallJoinAtEnd(muro, 0);
                WallUtils.DisallowWallJoinAtEnd(muro, 1);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.SinUnionDeExtremos", ex);
            }
        }

        /// <summary>
        /// Checks that the elements match the panel: total volume near the target and the union of
        /// their boxes within the slack of the panel's box on each side.
        /// </summary>
        private bool Coincide(List<Element> nuevos, Solid neto, double escala, double tolerancia, double holguraCaja)
        {
            Regenerar();
            double volumen = 0;
            var cajas = new List<BoundingBoxXYZ>();
            foreach (Element e in nuevos)
            {
                volumen += VolumenDe(e);
                cajas.Add(CajaDe(e));
            }
            BoundingBoxXYZ creada = EncofraObstaculos.Unir(cajas);
            BoundingBoxXYZ esperada = EncofraObstaculos.CajaDe(neto);
            if (creada == null || esperada == null) return false;
            // Largest gap over all six box limits: boxes of 0..10 and 0.01..10.02 along X give
            // 0.02.
            double desvio = new[]
            {
                creada.Min.X - esperada.Min.X, creada.Min.Y - esperada.Min.Y, creada.Min.Z - esperada.Min.Z,
                creada.Max.X - esperada.Max.X, creada.Max.Y - esperada.Max.Y, creada.Max.Z - esperada.Max.Z,
            }.Max(x => Math.Abs(x));
            double objetivo = neto.Volume * escala;
            // Volume within the relative tolerance with 0.0001 ft³ as the floor: a 3 ft³ target at
            // 0.003 allows ±0.009 ft³.
            bool coincide = Math.Abs(volumen - objetivo) <= Math.Max(objetivo * tolerancia, VOLUMEN_CHOQUE) && desvio <= holguraCaja;
            if (!coincide)
                ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.Coincide",
                    string.Format(CultureInfo.InvariantCulture, "{0} no coincide con el panel: volumen {1:0.0000}/{2:0.0000} pie3, caja {3:0.000} pie",
                        nuevos[0].GetType().Name, volumen, objetivo, desvio), null);
            return coincide;
        }

        /// <summary>
        /// Picks the net panel faces that face back onto the concrete: planar, normal opposite the
        /// face normal, and within 0.003 ft of the face centre's plane.
        /// </summary>
        private static List<PlanarFace> CarasDeContacto(Solid neto, EncofraCara cara)
        {
            var caras = new List<PlanarFace>();
            XYZ normal = cara.NormalMundo;
            foreach (Face f in neto.Faces)
            {
                if (!(f is PlanarFace plana)) continue;
                if (plana.FaceNormal.DotProduct(normal) > -0.9999) continue;
                if (Math.Abs((plana.Origin - cara.CentroMundo).DotProduct(normal)) > TOLERANCIA_VOLUMEN_NETO) continue;
                caras.Add(plana);
            }
            return caras;
        }

        /// <summary>Agrupa los bucles de la cara en regiones: cada contorno exterior con sus huecos.</summary>
        private static List<List<CurveLoop>> Regiones(PlanarFace cara)
        {
            // Loops are measured in the face's own u,v frame so areas and containment work in two
            // dimensions.
            var regiones = new List<List<CurveLoop>>();
            IList<CurveLoop> bucles = cara.GetEdgesAsCurveLoops();
            if (bucles == null) return regiones;
            XYZ u = cara.XVector.Normalize();
            XYZ v = cara.FaceNormal.CrossProduct(u).Normalize();
            var medidos = new List<(CurveLoop bucle, double area)>();
            foreach (CurveLoop bucle in bucles)
            {
                CurveLoop limpio = Depurar(bucle);
                // One loop that cannot be cleaned rejects the whole face, so no region from it is
                // built.
                if (limpio == null) return new List<List<CurveLoop>>();
                medidos.Add((limpio, AreaEnPlano(limpio, u, v)));
            }
            if (medidos.Count == 0) return regiones;
            // The orientation of the largest loop sets the sign of outer boundaries; loops with
            // the opposite sign are holes.
            double signo = Math.Sign(medidos.OrderByDescending(x => Math.Abs(x.area)).First().area);
            var exteriores = medidos.Where(x => x.area * signo > 0).Select(x => (bucle: x.bucle, area: Math.Abs(x.area))).ToList();
            List<CurveLoop> huecos = medidos.Where(x => x.area * signo <= 0).Select(x => x.bucle).ToList();
            // Outer loops are sorted by size, so the first region is the largest.
            regiones = exteriores.OrderByDescending(x => x.area).Select(x => new List<CurveLoop> { x.bucle }).ToList();
            foreach (CurveLoop hueco in huecos)
            {
                XYZ punto = hueco.First().GetEndPoint(0);
                // A hole goes to the first outer loop containing its first point, or to the
                // largest region when none does.
                List<CurveLoop> region = regiones.FirstOrDefault(x => Contiene(x[0], punto, u, v)) ?? regiones[0];
                region.Add(hueco);
            }
            return regiones;
        }

        /// <summary>
        /// Even-odd ray test: each polygon edge crossed by a horizontal ray from the point toggles
        /// the result.
        /// </summary>
        private static bool Contiene(CurveLoop bucle, XYZ punto, XYZ u, XYZ v)
        {
            var poligono = new List<(double u, double v)>();
            foreach (Curve curva in bucle)
            {
                IList<XYZ> puntos = curva.Tessellate();
                // Tessellated points without each curve's last one, since it repeats the next
                // curve's first.
                for (int i = 0; i < puntos.Count - 1; i++) poligono.Add((puntos[i].DotProduct(u), puntos[i].DotProduct(v)));
            }
            double pu = punto.DotProduct(u);
            double pv = punto.DotProduct(v);
            bool dentro = false;
            for (int j = 0, k = poligono.Count - 1; j < poligono.Count; k = j++)
            {
                if (poligono[j].v > pv != poligono[k].v > pv
                    && pu < (poligono[k].u - poligono[j].u) * (pv - poligono[j].v) / (poligono[k].v - poligono[j].v) + poligono[j].u)
                    dentro = !dentro;
            }
            return dentro;
        }

        /// <summary>Quita tramos demasiado cortos y vértices alineados de un bucle de líneas.</summary>
        private static CurveLoop Depurar(CurveLoop bucle)
        {
            List<Curve> curvas = bucle.ToList();
            // A loop with no short edge is returned as it is, arcs included.
            if (curvas.All(c => c.Length >= TRAMO_MINIMO)) return bucle;
            // Only line loops can be rebuilt, so a loop with a short arc is rejected.
            if (!curvas.All(c => c is Line)) return null;
            var puntos = new List<XYZ>();
            foreach (Curve curva in curvas)
            {
                XYZ p = curva.GetEndPoint(0);
                // Start points closer than the minimum to the previous kept point are dropped,
                // merging short edges.
                if (puntos.Count == 0 || puntos[puntos.Count - 1].DistanceTo(p) >= TRAMO_MINIMO) puntos.Add(p);
            }
            // A last point that coincides with the first would close the loop twice, so it is
            // removed.
            if (puntos.Count > 1 && puntos[0].DistanceTo(puntos[puntos.Count - 1]) < TRAMO_MINIMO) puntos.RemoveAt(puntos.Count - 1);
            int i = 0;
            while (i < puntos.Count && puntos.Count > 3)
            {
                XYZ previo = puntos[(i + puntos.Count - 1) % puntos.Count];
                XYZ actual = puntos[i];
                XYZ siguiente = puntos[(i + 1) % puntos.Count];
                // The cross product equals the vertex's distance from the chord times the chord
                // length, so a vertex within 0.005 ft of the line through its neighbours is
                // removed; removal stops at three points.
                if ((actual - previo).CrossProduct(siguiente - actual).GetLength() <= TRAMO_MINIMO * (siguiente - previo).GetLength()) puntos.RemoveAt(i);
                else i++;
            }
            if (puntos.Count < 3) return null;
            try
            {
                var lineas = new List<Curve>();
                for (int j = 0; j < puntos.Count; j++) lineas.Add(Line.CreateBound(puntos[j], puntos[(j + 1) % puntos.Count]));
                return CurveLoop.Create(lineas);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.Depurar", ex);
                return null;
            }
        }

        /// <summary>
        /// Shoelace formula on tessellated points in the u,v frame; the sign gives orientation, so
        /// a unit square traversed counterclockwise in u,v returns +1.
        /// </summary>
        private static double AreaEnPlano(CurveLoop bucle, XYZ u, XYZ v)
        {
            var puntos = new List<XYZ>();
            foreach (Curve curva in bucle)
            {
                IList<XYZ> teselado = curva.Tessellate();
                for (int i = 0; i < teselado.Count - 1; i++) puntos.Add(teselado[i]);
            }
            double doble = 0;
            for (int i = 0; i < puntos.Count; i++)
            {
                XYZ a = puntos[i];
                XYZ b = puntos[(i + 1) % puntos.Count];
                doble += a.DotProduct(u) * b.DotProduct(v) - b.DotProduct(u) * a.DotProduct(v);
            }
            return doble / 2;
        }

        /// <summary>
        /// Builds one profile wall per region of the net panel's contact faces; any failure deletes
        /// every wall made for this face and returns empty.
        /// </summary>
        private List<Element> MurosDelNeto(Solid neto, EncofraCara cara, ElementId tipo, double espesor)
        {
            var creados = new List<Element>();
            // Needs a wall type and a planar face; anything else gives no walls, which lets Real
            // try other routes.
            if (tipo == null || tipo == ElementId.InvalidElementId || !(cara.Cara is PlanarFace)) return creados;
            var normalH = new XYZ(cara.NormalMundo.X, cara.NormalMundo.Y, 0);
            if (Math.Abs(cara.NormalMundo.Z) > 0.15 || normalH.GetLength() < TOL) return creados;
            normalH = normalH.Normalize();
            XYZ eje = XYZ.BasisZ.CrossProduct(normalH).Normalize();
            foreach (List<CurveLoop> region in CarasDeContacto(neto, cara).SelectMany(c => Regiones(c)))
            {
                // The outer loop lies on the face; moving it half a thickness along the horizontal
                // normal puts the profile on the wall's centre plane.
                CurveLoop perfil = CurveLoop.CreateViaTransform(region[0], Transform.CreateTranslation(normalH * (espesor / 2)));
                List<Curve> curvas = perfil.ToList();
                double zMin = curvas.Min(c => Math.Min(c.GetEndPoint(0).Z, c.GetEndPoint(1).Z));
                // The level is the highest at or below the lowest point of the profile.
                Level nivel = NivelPara(zMin);
                Wall muro = null;
                try
                {
                    if (nivel != null && curvas.Count >= 3) muro = Wall.Create(_doc, curvas, tipo, nivel.Id, false, normalH);
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.MurosDelNeto", ex);
                }
                if (muro == null)
                {
                    Descartar(creados);
                    return new List<Element>();
                }
                Registrar(muro);
                Fijar(muro, BuiltInParameter.WALL_ATTR_ROOM_BOUNDING, 0);
                SinUnionDeExtremos(muro);
                creados.Add(muro);
                // Regenerated before Asentar so the wall's box reflects its created geometry.
                Regenerar();
                Asentar(muro, zMin);
                // Loops after the first are holes; each must be a line loop that AbrirHueco can
                // cut.
                for (int i = 1; i < region.Count; i++)
                {
                    var puntos = new List<XYZ>();
                    foreach (Curve curva in region[i])
                    {
                        if (!(curva is Line))
                        {
                            Descartar(creados);
                            return new List<Element>();
                        }
                        puntos.Add(curva.GetEndPoint(0));
                    }
                    // No Z limits are passed because the net panel's holes already lie within the
                    // wall.
                    if (!AbrirHueco(muro, puntos, normalH, eje, double.MinValue, double.MaxValue))
                    {
                        Descartar(creados);
                        return new List<Element>();
                    }
                }
            }
            return creados;
        }

        /// <summary>
        /// Moves a wall so its lowest point sits at zMin, preferring the base offset parameter and
        /// moving the element when that cannot be set.
        /// </summary>
        private void Asentar(Wall muro, double zMin)
        {
            BoundingBoxXYZ caja = CajaDe(muro);
            if (caja == null) return;
            double dz = zMin - caja.Min.Z;
            // Differences up to 0.0001 ft are left alone.
            if (Math.Abs(dz) <= VOLUMEN_CHOQUE) return;
            Parameter desfase = muro.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET);
            if (desfase != null && !desfase.IsReadOnly && desfase.Set(desfase.AsDouble() + dz)) _sucio = true;
            else Mover(muro, new XYZ(0, 0, dz));
            Regenerar();
        }

        /// <summary>
        /// One floor per region of the net panel's contact faces, all-or-nothing like MurosDelNeto.
        /// </summary>
        private List<Element> SuelosDelNeto(Solid neto, EncofraCara cara, EncofraModeladoSettings s, double espesor)
        {
            var creados = new List<Element>();
            foreach (List<CurveLoop> region in CarasDeContacto(neto, cara).SelectMany(c => Regiones(c)))
            {
                Floor suelo = CrearSuelo(cara, s, espesor, region);
                if (suelo == null)
                {
                    Descartar(creados);
                    return new List<Element>();
                }
                creados.Add(suelo);
            }
            return creados;
        }

        /// <summary>
        /// Warnings are deduplicated by their translated text, so each appears once however many
        /// faces raise it.
        /// </summary>
        private static void Avisar(EncofraModeladoResultado r, string clave)
        {
            string aviso = Localization.Lang.Get(clave);
            if (!r.Avisos.Contains(aviso)) r.Avisos.Add(aviso);
        }

        /// <summary>
        /// Deletes each element on its own, so one failed deletion does not stop the others.
        /// </summary>
        private void Descartar(List<Element> nuevos)
        {
            foreach (Element e in nuevos)
            {
                try
                {
                    _doc.Delete(e.Id);
                    _sucio = true;
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.Descartar", ex);
                }
            }
        }

        /// <summary>
        /// Own ids feed the failure handler and Desunir, so every created element must pass through
        /// here.
        /// </summary>
        private void Registrar(Element elemento)
        {
            if (elemento == null) return;
            _propios.Add(ModelExtensions.ElementIdToLong(elemento.Id));
            _sucio = true;
        }

        /// <summary>
        /// A failed regeneration keeps the flag set, so the next call tries again.
        /// </summary>
        private void Regenerar()
        {
            if (!_sucio) return;
            try
            {
                _doc.Regenerate();
                _sucio = false;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.Regenerar", ex);
            }
        }

        /// <summary>
        /// Aligns an element's box with the expected one: first the bottom through its height
        /// offset parameter, then a move that centres it in X and Y and sets its bottom.
        /// </summary>
        private void Encajar(Element elemento, BoundingBoxXYZ esperada)
        {
            try
            {
                Regenerar();
                BoundingBoxXYZ actual = elemento.get_BoundingBox(null);
                if (actual == null) return;
                double dz = esperada.Min.Z - actual.Min.Z;
                // Differences up to 0.005 ft are ignored.
                if (Math.Abs(dz) > 0.005)
                {
                    // Walls carry their base offset and floors their height above level; any other
                    // element gets the floor parameter lookup.
                    Parameter desfase = elemento is Wall
                        ? elemento.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)
                        : elemento.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM);
                    if (desfase != null && !desfase.IsReadOnly)
                    {
                        desfase.Set(desfase.AsDouble() + dz);
                        _sucio = true;
                        Regenerar();
                        actual = elemento.get_BoundingBox(null);
                        if (actual == null) return;
                    }
                }
                // Centre difference in plan: expected X 0..10 and actual 0.2..10.2 give dx = (0 +
                // 10 − 0.2 − 10.2) / 2 = −0.2.
                double dx = (esperada.Min.X + esperada.Max.X - actual.Min.X - actual.Max.X) / 2;
                double dy = (esperada.Min.Y + esperada.Max.Y - actual.Min.Y - actual.Max.Y) / 2;
                dz = esperada.Min.Z - actual.Min.Z;
                if (Math.Abs(dx) > 0.005 || Math.Abs(dy) > 0.005 || Math.Abs(dz) > 0.005)
                {
                    // When the full move fails, the element is moved in plan only.
                    if (!Mover(elemento, new XYZ(dx, dy, dz))) Mover(elemento, new XYZ(dx, dy, 0));
                    Regenerar();
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.Encajar", ex);
            }
        }

        /// <summary>
        /// Moves an element inside a sub-transaction so a rejected move rolls back alone without
        /// spoiling the main transaction; moves under 0.005 ft report success without moving.
        /// </summary>
        private bool Mover(Element elemento, XYZ delta)
        {
            if (delta.GetLength() < 0.005) return true;
            using (var sub = new SubTransaction(_doc))
            {
                try
                {
                    sub.Start();
                    ElementTransformUtils.MoveElement(_doc, elemento.Id, delta);
                    sub.Commit();
                    _sucio = true;
                    return true;
                }
                catch (Exception)
                {
                    try
                    {
                        if (sub.HasStarted() && !sub.HasEnded()) sub.RollBack();
                    }
                    catch (Exception ex)
                    {
                        ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.Mover", ex);
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Creates one generic-model DirectShape holding the solid, named after the category and
        /// tagged with application ids; on failure the list comes back empty.
        /// </summary>
        private List<Element> Generico(Solid neto, EncofraCara cara, ElementId material)
        {
            var creados = new List<Element>();
            DirectShape forma = null;
            try
            {
                forma = DirectShape.CreateElement(_doc, new ElementId(BuiltInCategory.OST_GenericModel));
                forma.SetShape(new GeometryObject[] { neto });
                forma.SetName("Encofrado " + EncofraModeladoSchema.Clave(cara.Categoria));
                forma.ApplicationId = "EVVILIN.ENCOFRA";
                forma.ApplicationDataId = EncofraModeladoSchema.Clave(cara.Categoria);
                if (material != ElementId.InvalidElementId)
                {
                    Parameter p = forma.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM);
                    if (p != null && !p.IsReadOnly) p.Set(material);
                }
                Registrar(forma);
                creados.Add(forma);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.Generico", ex.Message, ex);
                // A shape created before the failure is deleted, so no empty, untagged shape is left.
                try { if (forma != null && forma.IsValidObject && creados.Count == 0) _doc.Delete(forma.Id); }
                catch (Exception ex2) { ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.Generico", ex2); }
            }
            return creados;
        }

        /// <summary>
        /// Builds walls from the face when the net panel gave none: a slanted wall for sloped
        /// faces, else a profile wall, else straight walls along computed axes, with a profile wall
        /// as the last try.
        /// </summary>
        private List<Element> CrearMuros(EncofraCara cara, EncofraModeladoSettings s, double espesor, double solape, double abajo, double arriba, double? techo)
        {
            var muros = new List<Element>();
            ElementId tipo = s.TipoMuroId;
            if (tipo == null || tipo == ElementId.InvalidElementId) return muros;

            // Sloped planar faces use only the slanted wall; if it fails, no other route is tried.
            if (Inclinada(cara))
            {
                Wall inclinado = CrearMuroInclinado(cara, tipo, espesor, solape, abajo, arriba, techo);
                if (inclinado != null) muros.Add(inclinado);
                return muros;
            }

            // A widened rectangular face with no cap goes straight to axis walls, whose axes carry
            // the widening; a capped face also skips the profile wall.
            bool rectangular = solape > TOL && !techo.HasValue && SiluetaRectangular(cara);
            if (!rectangular && !techo.HasValue)
            {
                Wall porPerfil = CrearMuroPorPerfil(cara, tipo, espesor, abajo, arriba);
                if (porPerfil != null)
                {
                    muros.Add(porPerfil);
                    return muros;
                }
            }

            List<Curve> ejes = EjesDeMuro(cara, espesor, solape, out double zMin, out double zMax);
            // Axis walls span the face height plus the extensions, then are limited by the cap.
            zMin -= abajo;
            zMax += arriba;
            if (techo.HasValue) zMax = Math.Min(zMax, techo.Value);
            double alto = zMax - zMin;
            // Walls need an axis and at least 0.05 ft of height.
            if (ejes.Count > 0 && alto >= TOLERANCIA_VOLUMEN_INCLINADA)
            {
                Level nivel = NivelPara(zMin);
                if (nivel != null)
                {
                    foreach (Curve eje in ejes)
                    {
                        Wall muro = MuroRecto(eje, tipo, nivel, zMin, alto);
                        if (muro == null) continue;
                        // A wall whose openings cannot be cut is deleted and the next axis is
                        // tried.
                        if (AbrirVanos(muro, cara, zMin, zMax)) muros.Add(muro);
                        else Descartar(new List<Element> { muro });
                    }
                }
            }
            // A rectangular or capped face never falls back to the profile wall.
            if (muros.Count > 0 || rectangular || techo.HasValue) return muros;

            Wall ultimo = CrearMuroPorPerfil(cara, tipo, espesor, abajo, arriba);
            if (ultimo != null) muros.Add(ultimo);
            return muros;
        }

        /// <summary>
        /// Creates an unflipped, non-structural straight wall whose base sits at zMin: level 10 ft
        /// and zMin 12.5 ft give a base offset of 2.5 ft.
        /// </summary>
        private Wall MuroRecto(Curve eje, ElementId tipo, Level nivel, double zMin, double alto)
        {
            try
            {
                Wall muro = Wall.Create(_doc, eje, tipo, nivel.Id, alto, zMin - nivel.Elevation, false, false);
                if (muro == null) return null;
                Registrar(muro);
                // Location line value 0 is the wall centreline in Revit, matching axes placed half
                // a thickness off the face.
                Fijar(muro, BuiltInParameter.WALL_KEY_REF_PARAM, 0);
                Fijar(muro, BuiltInParameter.WALL_ATTR_ROOM_BOUNDING, 0);
                return muro;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.MuroRecto", ex);
                return null;
            }
        }

        /// <summary>
        /// Creates a wall from the face's first edge loop, placed in world coordinates and moved
        /// half a thickness along the normal onto the wall's centre plane.
        /// </summary>
        private Wall CrearMuroPorPerfil(EncofraCara cara, ElementId tipo, double espesor, double abajo, double arriba)
        {
            if (!(cara.Cara is PlanarFace plana)) return null;
            if (Math.Abs(cara.NormalMundo.Z) > 0.15) return null;
            try
            {
                IList<CurveLoop> bucles = plana.GetEdgesAsCurveLoops();
                if (bucles == null || bucles.Count == 0) return null;
                CurveLoop local = bucles[0];
                CurveLoop mundo = cara.AMundo != null ? CurveLoop.CreateViaTransform(local, cara.AMundo) : local;
                CurveLoop perfil = CurveLoop.CreateViaTransform(mundo, Transform.CreateTranslation(cara.NormalMundo * (espesor / 2)));
                // When extension is not possible the unextended profile is used.
                perfil = ProlongarBucle(perfil, cara.NormalMundo, abajo, arriba) ?? perfil;
                var curvas = new List<Curve>();
                double zMin = double.MaxValue;
                foreach (Curve curva in perfil)
                {
                    curvas.Add(curva);
                    zMin = Math.Min(zMin, Math.Min(curva.GetEndPoint(0).Z, curva.GetEndPoint(1).Z));
                }
                if (curvas.Count < 3) return null;
                Level nivel = NivelPara(zMin);
                if (nivel == null) return null;
                Wall muro = Wall.Create(_doc, curvas, tipo, nivel.Id, false, cara.NormalMundo);
                if (muro == null) return null;
                Registrar(muro);
                Fijar(muro, BuiltInParameter.WALL_ATTR_ROOM_BOUNDING, 0);
                // The wall is kept only when every hole could be cut; otherwise it is deleted.
                if (AbrirVanos(muro, cara, double.MinValue, double.MaxValue)) return muro;
                Descartar(new List<Element> { muro });
                return null;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.CrearMuroPorPerfil", ex);
                return null;
            }
        }

        /// <summary>
        /// Cuts the face's holes as rectangular openings in the wall, clipped to a height range.
        /// </summary>
        private bool AbrirVanos(Wall muro, EncofraCara cara, double zMin, double zMax)
        {
            // Non-planar faces are accepted without openings.
            if (!(cara.Cara is PlanarFace plana)) return true;
            IList<CurveLoop> bucles;
            try
            {
                bucles = plana.GetEdgesAsCurveLoops();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.AbrirVanos", ex);
                return false;
            }
            // A single loop means no holes.
            if (bucles == null || bucles.Count < 2) return true;
            var normalH = new XYZ(cara.NormalMundo.X, cara.NormalMundo.Y, 0);
            // A horizontal face has no horizontal normal to place openings along, so it fails.
            if (normalH.GetLength() < TOL) return false;
            normalH = normalH.Normalize();
            XYZ eje = XYZ.BasisZ.CrossProduct(normalH).Normalize();
            Regenerar();
            for (int i = 1; i < bucles.Count; i++)
            {
                var puntos = new List<XYZ>();
                foreach (Curve curva in bucles[i])
                {
                    if (!(curva is Line)) return false;
                    // Hole points are taken in host coordinates and moved to world coordinates.
                    puntos.Add(cara.AMundoPunto(curva.GetEndPoint(0)));
                }
                if (!AbrirHueco(muro, puntos, normalH, eje, zMin, zMax)) return false;
            }
            return true;
        }

        /// <summary>Abre en el muro el hueco rectangular de cuatro puntos, recortado a [zMin, zMax].</summary>
        private bool AbrirHueco(Wall muro, List<XYZ> puntos, XYZ normalH, XYZ eje, double zMin, double zMax)
        {
            // Only four-point loops can be openings; anything else fails.
            if (puntos.Count != 4) return false;
            double a0 = puntos.Min(q => q.DotProduct(eje));
            double a1 = puntos.Max(q => q.DotProduct(eje));
            double z0 = puntos.Min(q => q.Z);
            double z1 = puntos.Max(q => q.Z);
            // Each point must sit, within 0.003 ft, on one of the two extreme positions along the
            // wall and on one of the two extreme heights.
            bool rectangulo = puntos.All(q =>
                (Math.Abs(q.DotProduct(eje) - a0) < TOLERANCIA_VOLUMEN_NETO || Math.Abs(q.DotProduct(eje) - a1) < TOLERANCIA_VOLUMEN_NETO)
                && (Math.Abs(q.Z - z0) < TOLERANCIA_VOLUMEN_NETO || Math.Abs(q.Z - z1) < TOLERANCIA_VOLUMEN_NETO));
            if (!rectangulo) return false;
            z0 = Math.Max(z0, zMin);
            z1 = Math.Min(z1, zMax);
            // An opening clipped below 0.01 ft in height or width counts as success without
            // cutting: points along the wall at 2 and 5, heights 1 and 4, with zMax 0.5 are
            // skipped.
            if (z1 - z0 < SOLAPE_MINIMO || a1 - a0 < SOLAPE_MINIMO) return true;
            // The average position along the normal places the opening corners in the wall's
            // plane.
            double plano = puntos.Average(q => q.DotProduct(normalH));
            try
            {
                _doc.Create.NewOpening(muro, eje * a0 + normalH * plano + XYZ.BasisZ * z0, eje * a1 + normalH * plano + XYZ.BasisZ * z1);
                _sucio = true;
                return true;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.AbrirHueco", ex);
                return false;
            }
        }

        /// <summary>Alarga el perfil por su borde inferior y superior siguiendo la pendiente de la cara.</summary>
        private static CurveLoop ProlongarBucle(CurveLoop bucle, XYZ normal, double abajo, double arriba)
        {
            // Lengthens a line loop downward and upward along the face; null means it could not,
            // and callers keep the original.
            if (abajo <= TOL && arriba <= TOL) return bucle;
            var puntos = new List<XYZ>();
            foreach (Curve curva in bucle)
            {
                if (!(curva is Line)) return null;
                puntos.Add(curva.GetEndPoint(0));
            }
            int n = puntos.Count;
            if (n < 3) return null;
            var horizontal = new XYZ(normal.X, normal.Y, 0);
            if (horizontal.GetLength() < TOL) return null;
            XYZ eje = XYZ.BasisZ.CrossProduct(horizontal.Normalize()).Normalize();
            // Subtracting the normal component from the vertical gives the uphill direction within
            // the face plane.
            XYZ subida = XYZ.BasisZ - normal * normal.Z;
            if (subida.GetLength() < TOL) return null;
            subida = subida.Normalize();
            if (Math.Abs(subida.Z) < TOL) return null;
            // Scaling by 1/|subida.Z| makes the vertical move equal the requested amount: with
            // subida.Z 0.9 and abajo 0.45 the point moves 0.5 ft along the slope and drops 0.45
            // ft.
            XYZ bajar = subida * (-abajo / Math.Abs(subida.Z));
            XYZ subir = subida * (arriba / Math.Abs(subida.Z));
            List<double> us = puntos.Select(p => p.DotProduct(eje)).ToList();
            List<double> zs = puntos.Select(p => p.Z).ToList();
            // Signed area in along-wall and Z coordinates gives the loop's direction.
            double area = 0;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                area += us[i] * zs[j] - us[j] * zs[i];
            }
            if (Math.Abs(area) < TOL) return null;
            bool antihorario = area > 0;
            var enBase = new bool[n];
            var enCabeza = new bool[n];
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                double du = us[j] - us[i];
                if (Math.Abs(du) < TOL) continue;
                // In a counterclockwise loop, edges running toward larger along-wall values are
                // bottom edges and the others are top edges; vertical edges are not marked.
                if (du > 0 == antihorario)
                {
                    enBase[i] = true;
                    enBase[j] = true;
                }
                else
                {
                    enCabeza[i] = true;
                    enCabeza[j] = true;
                }
            }
            var movidos = new List<XYZ>(n);
            for (int i = 0; i < n; i++)
            {
                XYZ p = puntos[i];
                // Points on only bottom edges move down and points on only top edges move up; a
                // point on both stays in place.
                if (abajo > TOL && enBase[i] && !enCabeza[i]) p += bajar;
                else if (arriba > TOL && enCabeza[i] && !enBase[i]) p += subir;
                movidos.Add(p);
            }
            var lineas = new List<Curve>(n);
            for (int i = 0; i < n; i++)
            {
                XYZ desde = movidos[i];
                XYZ hasta = movidos[(i + 1) % n];
                // A collapsed edge makes the loop invalid.
                if (desde.DistanceTo(hasta) < TOL) return null;
                lineas.Add(Line.CreateBound(desde, hasta));
            }
            try
            {
                CurveLoop resultado = CurveLoop.Create(lineas);
                if (resultado == null || resultado.IsOpen()) return null;
                double alto = movidos.Max(p => p.Z) - movidos.Min(p => p.Z);
                // Loops shorter than 0.05 ft are rejected.
                if (alto < TOLERANCIA_VOLUMEN_INCLINADA) return null;
                return resultado;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.ProlongarBucle", ex);
                return null;
            }
        }

        /// <summary>
        /// Planar faces with |nz| above 0.15 and up to 0.5 are built as slanted walls.
        /// </summary>
        private static bool Inclinada(EncofraCara cara)
        {
            if (!(cara.Cara is PlanarFace)) return false;
            double z = Math.Abs(cara.NormalMundo.Z);
            return z > 0.15 && z <= 0.5;
        }

        /// <summary>
        /// Builds a straight wall along the lowest edge of a sloped face and tilts it to the face
        /// angle; the wall is deleted when tilting fails.
        /// </summary>
        private Wall CrearMuroInclinado(EncofraCara cara, ElementId tipo, double espesor, double solape, double abajo, double arriba, double? techo)
        {
            XYZ normal = cara.NormalMundo;
            double seno = normal.Z;
            // Horizontal component of the unit normal, with a floor so later division is never by
            // zero.
            double coseno = Math.Sqrt(Math.Max(1e-9, 1 - seno * seno));
            List<XYZ> puntos = PuntosMundo(cara);
            if (puntos.Count < 3) return null;
            double zMin = puntos.Min(p => p.Z);
            double zMax = puntos.Max(p => p.Z);
            double alto = zMax - zMin;
            if (alto < TOLERANCIA_VOLUMEN_INCLINADA) return null;
            var normalH = new XYZ(normal.X, normal.Y, 0);
            if (normalH.GetLength() < TOL) return null;
            normalH = normalH.Normalize();
            XYZ eje = XYZ.BasisZ.CrossProduct(normalH).Normalize();
            double desde = puntos.Min(p => p.DotProduct(eje));
            double hasta = puntos.Max(p => p.DotProduct(eje));
            if (hasta - desde < TOLERANCIA_VOLUMEN_INCLINADA) return null;
            // Points within 0.01 ft of the lowest point form the wall's foot.
            List<XYZ> apoyo = puntos.Where(p => p.Z <= zMin + SOLAPE_MINIMO).ToList();
            if (apoyo.Count == 0) return null;
            if (solape > TOL)
            {
                desde -= solape;
                hasta += solape;
            }
            zMin -= abajo;
            zMax += arriba;
            if (techo.HasValue) zMax = Math.Min(zMax, techo.Value);
            alto = zMax - zMin;
            if (alto < TOLERANCIA_VOLUMEN_INCLINADA) return null;
            // A half thickness measured square to the slab becomes t/2/cos horizontally: thickness
            // 0.2 ft at cos 0.9 moves the axis 0.111 ft off the foot.
            double desfase = apoyo.Average(p => p.DotProduct(normalH)) + espesor / 2 / coseno;
            Level nivel = NivelPara(zMin);
            if (nivel == null) return null;
            XYZ inicio = eje * desde + normalH * desfase;
            XYZ fin = eje * hasta + normalH * desfase;
            // The location line is placed at the level's elevation; height and base offset come
            // from zMin and alto.
            Line linea = Line.CreateBound(new XYZ(inicio.X, inicio.Y, nivel.Elevation), new XYZ(fin.X, fin.Y, nivel.Elevation));
            Wall muro = MuroRecto(linea, tipo, nivel, zMin, alto);
            if (muro == null) return null;
            // The tilt angle is asin(nz), the face's angle from vertical.
            if (Inclinar(muro, Math.Asin(seno), normalH, zMax - zMin, alto)) return muro;
            try
            {
                _doc.Delete(muro.Id);
                _sucio = true;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.CrearMuroInclinado", ex);
            }
            return null;
        }

        /// <summary>
        /// Switches the wall to a slanted section, sets the angle, flips its sign when the wall
        /// leans the wrong way, and rescales the height so the vertical rise matches the target.
        /// </summary>
        private bool Inclinar(Wall muro, double angulo, XYZ normalH, double subidaObjetivo, double alto)
        {
            try
            {
                Parameter seccion = muro.get_Parameter(BuiltInParameter.WALL_CROSS_SECTION);
                if (seccion == null || seccion.IsReadOnly) return false;
                if (!seccion.Set(SECCION_INCLINADA)) return false;
                _sucio = true;
                Regenerar();
                Parameter inclinacion = muro.get_Parameter(BuiltInParameter.WALL_SINGLE_SLANT_ANGLE_FROM_VERTICAL);
                if (inclinacion == null || inclinacion.IsReadOnly) return false;
                if (!inclinacion.Set(angulo)) return false;
                _sucio = true;
                Regenerar();
                // Expected horizontal lean of the top relative to the base for the target rise;
                // leans of 0.1 ft or less are too small to check the sign.
                double esperado = -subidaObjetivo * Math.Tan(angulo);
                if (Math.Abs(esperado) > 0.1)
                {
                    double voladizo = Voladizo(muro, normalH);
                    // Measured lean in the opposite direction to the expected one means the angle
                    // sign is reversed.
                    if (!double.IsNaN(voladizo) && Math.Sign(voladizo) != Math.Sign(esperado))
                    {
                        inclinacion.Set(-angulo);
                        _sucio = true;
                        Regenerar();
                    }
                }
                BoundingBoxXYZ caja = muro.get_BoundingBox(null);
                if (caja != null)
                {
                    double subida = caja.Max.Z - caja.Min.Z;
                    if (subida > TOL && Math.Abs(subida - subidaObjetivo) > 0.005)
                    {
                        Parameter altura = muro.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
                        // Height is scaled by target over measured rise: height 10 ft, target 10
                        // ft and measured 9.5 ft give 10.526 ft.
                        double corregida = alto * subidaObjetivo / subida;
                        if (altura != null && !altura.IsReadOnly && corregida > TOLERANCIA_VOLUMEN_INCLINADA)
                        {
                            altura.Set(corregida);
                            _sucio = true;
                            Regenerar();
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.Inclinar", ex);
                return false;
            }
        }

        /// <summary>Desplazamiento horizontal, según la normal, de la coronación respecto de la base del muro.</summary>
        private static double Voladizo(Wall muro, XYZ normalH)
        {
            var puntos = new List<XYZ>();
            // Points come from tessellated edges of all the wall's solids.
            foreach (Solid solido in EncofraCaras.Solidos(muro, false))
                foreach (Edge arista in solido.Edges) puntos.AddRange(arista.Tessellate());
            if (puntos.Count < 2) return double.NaN;
            double zMin = puntos.Min(p => p.Z);
            double zMax = puntos.Max(p => p.Z);
            if (zMax - zMin < TOL) return double.NaN;
            // Points within 0.01 ft of the bottom and top are averaged, so a slanted wall leaning
            // toward the normal returns a positive value.
            double abajo = puntos.Where(p => p.Z <= zMin + SOLAPE_MINIMO).Average(p => p.DotProduct(normalH));
            double arriba = puntos.Where(p => p.Z >= zMax - SOLAPE_MINIMO).Average(p => p.DotProduct(normalH));
            return arriba - abajo;
        }

        /// <summary>
        /// Creates a floor from one region's world loops at the level below the region and sets its
        /// height so it rests against the face, sloped for inclined faces.
        /// </summary>
        private Floor CrearSuelo(EncofraCara cara, EncofraModeladoSettings s, double espesor, IList<CurveLoop> mundo)
        {
            ElementId tipo = s.TipoSueloId;
            if (tipo == null || tipo == ElementId.InvalidElementId) return null;
            if (!(cara.Cara is PlanarFace) || mundo.Count == 0) return null;
            try
            {
                double zContorno = CotaMinima(mundo[0]);
                Level nivel = NivelPara(zContorno);
                if (nivel == null) return null;
                var planos = new List<CurveLoop>();
                foreach (CurveLoop bucle in mundo)
                {
                    // Loops are flattened to the level's elevation before cleaning, so any
                    // vertical edge collapses and rejects the floor.
                    CurveLoop plano = Aplanar(bucle, nivel.Elevation);
                    plano = plano != null ? Depurar(plano) : null;
                    if (plano == null) return null;
                    planos.Add(plano);
                }
                Floor suelo = FloorFactory.CreateFloorFromLoops(_doc, planos[0], planos.Skip(1).ToList(), tipo, nivel.Id);
                if (suelo == null) return null;
                Registrar(suelo);
                // The floor height offset is its top; for a top face the top sits one thickness
                // above the contour so the floor lies on the concrete, otherwise the top touches
                // the contour.
                double cotaBase = cara.Tipo == EncofraTipoCara.Superior ? zContorno + espesor : zContorno;
                Fijar(suelo, BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, cotaBase - nivel.Elevation);
                Fijar(suelo, BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL, 0);
                // A sloped floor that cannot be shaped is deleted, so only correctly placed floors
                // are returned.
                if (!EsHorizontal(cara) && !DarPendiente(suelo, cara, cotaBase, zContorno))
                {
                    try
                    {
                        _doc.Delete(suelo.Id);
                        _sucio = true;
                    }
                    catch (Exception ex)
                    {
                        ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.CrearSuelo", ex);
                    }
                    return null;
                }
                return suelo;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.CrearSuelo", ex);
                return null;
            }
        }

        /// <summary>
        /// Computes straight or arc wall axes at the level's elevation and always returns the
        /// face's height range, even when no axis could be made.
        /// </summary>
        private List<Curve> EjesDeMuro(EncofraCara cara, double espesor, double ensanche, out double zMin, out double zMax)
        {
            var ejes = new List<Curve>();
            zMin = 0;
            zMax = 0;
            List<XYZ> puntos = PuntosMundo(cara);
            if (puntos.Count < 3) return ejes;
            zMin = puntos.Min(p => p.Z);
            zMax = puntos.Max(p => p.Z);
            XYZ normal = cara.NormalMundo;
            if (Math.Abs(normal.Z) > 0.15) return ejes;
            var normalH = new XYZ(normal.X, normal.Y, 0);
            if (normalH.GetLength() < TOL) return ejes;
            normalH = normalH.Normalize();
            // Cylinders try arc axes first; a cylinder with no arcs ends with no axis because it
            // is not planar.
            if (cara.Cara is CylindricalFace cilindro)
            {
                List<Curve> arcos = EjesCilindricos(cilindro, cara, espesor, ensanche, zMin);
                if (arcos.Count > 0) return arcos;
            }
            if (!(cara.Cara is PlanarFace)) return ejes;
            XYZ eje = XYZ.BasisZ.CrossProduct(normalH).Normalize();
            // The axis runs at the face's average position along the normal plus half a thickness,
            // so the wall covers the face.
            double desfase = puntos.Average(p => p.DotProduct(normalH)) + espesor / 2;
            double desde = puntos.Min(p => p.DotProduct(eje));
            double hasta = puntos.Max(p => p.DotProduct(eje));
            if (hasta - desde < TOLERANCIA_VOLUMEN_INCLINADA) return ejes;
            if (ensanche > TOL)
            {
                desde -= ensanche;
                hasta += ensanche;
            }
            Level nivel = NivelPara(zMin);
            // Without a level, the axis is placed at the face's own lowest height.
            double cota = nivel?.Elevation ?? zMin;
            XYZ inicio = eje * desde + normalH * desfase;
            XYZ fin = eje * hasta + normalH * desfase;
            var a = new XYZ(inicio.X, inicio.Y, cota);
            var b = new XYZ(fin.X, fin.Y, cota);
            if (a.DistanceTo(b) < TOLERANCIA_VOLUMEN_INCLINADA) return ejes;
            ejes.Add(Line.CreateBound(a, b));
            return ejes;
        }

        /// <summary>
        /// True when the face has one loop and its area is within 2% of width times height: 4 ft by
        /// 3 ft gives 12 ft², and a face of 11.9 ft² passes because 0.1 is within 0.24.
        /// </summary>
        private static bool SiluetaRectangular(EncofraCara cara)
        {
            if (!(cara.Cara is PlanarFace plana)) return false;
            try
            {
                IList<CurveLoop> bucles = plana.GetEdgesAsCurveLoops();
                if (bucles == null || bucles.Count != 1) return false;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.SiluetaRectangular", ex);
                return false;
            }
            var horizontal = new XYZ(cara.NormalMundo.X, cara.NormalMundo.Y, 0);
            if (horizontal.GetLength() < TOL) return false;
            XYZ eje = XYZ.BasisZ.CrossProduct(horizontal.Normalize()).Normalize();
            List<XYZ> puntos = PuntosMundo(cara);
            if (puntos.Count < 3) return false;
            double ancho = puntos.Max(p => p.DotProduct(eje)) - puntos.Min(p => p.DotProduct(eje));
            double alto = puntos.Max(p => p.Z) - puntos.Min(p => p.Z);
            double area = ancho * alto;
            if (area <= TOL) return false;
            return Math.Abs(cara.AreaPies2 - area) <= area * TOLERANCIA_CAJA;
        }

        /// <summary>
        /// Builds arc axes for a cylinder with a vertical axis, placed half a thickness outside or
        /// inside the face depending on which way its normal points.
        /// </summary>
        private List<Curve> EjesCilindricos(CylindricalFace cf, EncofraCara cara, double espesor, double ensanche, double zMin)
        {
            var arcos = new List<Curve>();
            try
            {
                XYZ eje = cara.AMundo != null ? cara.AMundo.OfVector(cf.Axis) : cf.Axis;
                eje = eje.Normalize();
                // Only cylinders whose axis is within about 8 degrees of vertical are handled.
                if (Math.Abs(eje.Z) < 0.99) return arcos;
                XYZ radioX = cf.get_Radius(0);
                XYZ radioY = cf.get_Radius(1);
                double radio = radioX.GetLength();
                if (radio <= TOL) return arcos;
                XYZ x = cara.AMundo != null ? cara.AMundo.OfVector(radioX) : radioX;
                XYZ y = cara.AMundo != null ? cara.AMundo.OfVector(radioY) : radioY;
                x = x.Normalize();
                y = y.Normalize();
                XYZ origen = cara.AMundo != null ? cara.AMundo.OfPoint(cf.Origin) : cf.Origin;
                // The U range of the face is its angular span around the axis.
                BoundingBoxUV uv = cara.Cara.GetBoundingBox();
                double u0 = uv.Min.U;
                double u1 = uv.Max.U;
                if (u1 - u0 <= TOL) return arcos;
                double uMedio = (u0 + u1) * 0.5;
                XYZ radial = (x * Math.Cos(uMedio) + y * Math.Sin(uMedio)).Normalize();
                // An outward-facing face puts the axis outside: radius 2 ft and thickness 0.1 ft
                // give 2.05 ft; an inward face gives 1.95 ft.
                double radioEje = radial.DotProduct(cara.NormalMundo) >= 0 ? radio + espesor / 2 : radio - espesor / 2;
                if (radioEje <= TOL) return arcos;
                Level nivel = NivelPara(zMin);
                double cota = nivel?.Elevation ?? zMin;
                var centro = new XYZ(origen.X, origen.Y, cota);
                bool completo = u1 - u0 >= 6.282185307179586;
                // A span at or above the threshold counts as a full turn and is split into two
                // half arcs.
                if (completo)
                {
                    arcos.Add(Arc.Create(centro, radioEje, 0, Math.PI, x, y));
                    arcos.Add(Arc.Create(centro, radioEje, Math.PI, 2 * Math.PI, x, y));
                }
                else
                {
                    if (ensanche > TOL && radioEje > TOL)
                    {
                        // Widening along the arc becomes an angle: 0.1 ft at radius 2.05 ft adds
                        // about 0.049 rad at each end.
                        double extra = ensanche / radioEje;
                        u0 -= extra;
                        u1 += extra;
                        if (u1 - u0 > 2 * Math.PI)
                        {
                            u0 = 0;
                            u1 = 6.2830853071795865;
                        }
                    }
                    arcos.Add(Arc.Create(centro, radioEje, u0, u1, x, y));
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.EjesCilindricos", ex);
                arcos.Clear();
            }
            return arcos;
        }

        /// <summary>
        /// Unjoins a new element from every joined element not created in this run, each in its own
        /// sub-transaction so one failure does not block the rest.
        /// </summary>
        private void Desunir(Element nuevo)
        {
            ICollection<ElementId> unidos;
            try
            {
                unidos = JoinGeometryUtils.GetJoinedElements(_doc, nuevo);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.Desunir", ex);
                return;
            }
            // Snapshot of the joined ids because unjoining changes the set while it is walked.
            foreach (ElementId id in unidos.ToList())
            {
                if (_propios.Contains(ModelExtensions.ElementIdToLong(id))) continue;
                Element otro = _doc.GetElement(id);
                if (otro == null) continue;
                using (var sub = new SubTransaction(_doc))
                {
                    try
                    {
                        sub.Start();
                        JoinGeometryUtils.UnjoinGeometry(_doc, nuevo, otro);
                        sub.Commit();
                        _sucio = true;
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            if (sub.HasStarted() && !sub.HasEnded()) sub.RollBack();
                        }
                        catch (Exception ex2)
                        {
                            ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.Desunir.cierre", ex2);
                        }
                        ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.Desunir", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Finds pairs of created pieces that truly overlap and makes the one at index B be cut by
        /// the one at index A, then counts the clashes still left.
        /// </summary>
        private void ResolverChoques(EncofraModeladoResultado r)
        {
            List<ParCandidato> pares = ParesQueSeCruzan(0);
            if (pares.Count == 0) return;
            foreach (ParCandidato par in pares)
            {
                // Box overlap alone is not enough; the solids must share more than 0.0001 ft³.
                if (!Penetran(par)) continue;
                r.ChoquesDetectados++;
                Element a = _doc.GetElement(_creados[par.A]);
                Element b = _doc.GetElement(_creados[par.B]);
                if (a == null || b == null) continue;
                // Elements that do not support solid cuts are counted as detected but left alone.
                if (!SolidSolidCutUtils.IsAllowedForSolidCut(a) || !SolidSolidCutUtils.IsAllowedForSolidCut(b)) continue;
                using (var sub = new SubTransaction(_doc))
                {
                    try
                    {
                        sub.Start();
                        // Checked inside the sub-transaction so a refused cut is rolled back
                        // cleanly.
                        if (!SolidSolidCutUtils.CanElementCutElement(a, b, out CutFailureReason _))
                        {
                            sub.RollBack();
                            continue;
                        }
                        SolidSolidCutUtils.AddCutBetweenSolids(_doc, b, a);
                        sub.Commit();
                        _sucio = true;
                        r.ChoquesResueltos++;
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            if (sub.HasStarted() && !sub.HasEnded()) sub.RollBack();
                        }
                        catch (Exception ex2)
                        {
                            ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.ResolverChoques.cierre", ex2);
                        }
                        ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.ResolverChoques", ex);
                    }
                }
            }
            Regenerar();
            // Clashes still present after cutting are reported as pending.
            r.ChoquesPendientes = Verificar();
            if (r.ChoquesPendientes > 0) Avisar(r, "EncofraM_ChoquesSinResolver");
        }

        /// <summary>
        /// Refreshes every stored box from the current geometry, since cuts changed it, then counts
        /// the pairs that still penetrate.
        /// </summary>
        private int Verificar()
        {
            for (int i = 0; i < _creados.Count; i++) _cajasCreadas[i] = CajaDe(_doc.GetElement(_creados[i]));
            int pendientes = 0;
            foreach (ParCandidato par in ParesQueSeCruzan(0))
                if (Penetran(par)) pendientes++;
            return pendientes;
        }

        private bool Penetran(ParCandidato par)
        {
            BoundingBoxXYZ a = par.A < _cajasCreadas.Count ? _cajasCreadas[par.A] : null;
            BoundingBoxXYZ b = par.B < _cajasCreadas.Count ? _cajasCreadas[par.B] : null;
            if (a == null || b == null) return false;
            // Boxes must overlap by more than 0.01 ft on all three axes before the costlier solid
            // test runs.
            bool solapan = Math.Min(a.Max.X, b.Max.X) - Math.Max(a.Min.X, b.Min.X) > SOLAPE_MINIMO
                && Math.Min(a.Max.Y, b.Max.Y) - Math.Max(a.Min.Y, b.Min.Y) > SOLAPE_MINIMO
                && Math.Min(a.Max.Z, b.Max.Z) - Math.Max(a.Min.Z, b.Min.Z) > SOLAPE_MINIMO;
            if (!solapan) return false;
            Element primero = _doc.GetElement(_creados[par.A]);
            Element segundo = _doc.GetElement(_creados[par.B]);
            if (primero == null || segundo == null) return false;
            List<Solid> solidosSegundo = EncofraCaras.Solidos(segundo, false);
            foreach (Solid s1 in EncofraCaras.Solidos(primero, false))
            {
                foreach (Solid s2 in solidosSegundo)
                {
                    try
                    {
                        Solid comun = BooleanOperationsUtils.ExecuteBooleanOperation(s1, s2, BooleanOperationsType.Intersect);
                        if (comun != null && comun.Volume > VOLUMEN_CHOQUE) return true;
                    }
                    catch (Exception ex)
                    {
                        ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.Penetran", ex);
                    }
                }
            }
            return false;
        }

        private BoundingBoxXYZ CajaDe(Element e)
        {
            try
            {
                return e?.get_BoundingBox(null);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.CajaDe", ex);
                return null;
            }
        }

        /// <summary>
        /// A missing box is stored with NaN limits so each entry's index still matches its position
        /// in _creados.
        /// </summary>
        private List<ParCandidato> ParesQueSeCruzan(double holgura)
        {
            var cajas = new List<CajaAlineada>(_creados.Count);
            for (int i = 0; i < _creados.Count; i++)
            {
                BoundingBoxXYZ caja = i < _cajasCreadas.Count ? _cajasCreadas[i] : null;
                if (caja == null) cajas.Add(new CajaAlineada(i, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN));
                else cajas.Add(new CajaAlineada(i, caja.Min.X, caja.Min.Y, caja.Min.Z, caja.Max.X, caja.Max.Y, caja.Max.Z));
            }
            return BarridoColisiones.Pares(cajas, holgura);
        }

        /// <summary>
        /// Subtracts obstacles one after another from the panel, counting cuts and failed
        /// subtractions; the box is refreshed after each cut so later tests use the smaller panel.
        /// </summary>
        private static Solid Restar(Solid bruto, IEnumerable<EncofraObstaculo> obstaculos, string claveAnfitrion, out int recortes, out int fallidas)
        {
            recortes = 0;
            fallidas = 0;
            Solid actual = bruto;
            BoundingBoxXYZ caja = EncofraObstaculos.CajaDe(actual);
            foreach (EncofraObstaculo o in obstaculos)
            {
                if (caja == null || !EncofraObstaculos.SeCruzan(caja, o.Caja, SOLAPE_MINIMO)) continue;
                try
                {
                    // The host's own solid is subtracted only when it really penetrates the panel.
                    if (string.Equals(o.Clave, claveAnfitrion, StringComparison.Ordinal) && !Penetra(actual, o.Solido)) continue;
                    Solid diferencia = Diferencia(actual, o.Solido);
                    if (diferencia == null) continue;
                    // A cut counts only when the volume drops by more than 1e-7 ft³.
                    if (diferencia.Volume < actual.Volume - 1e-7)
                    {
                        recortes++;
                        actual = diferencia;
                        caja = EncofraObstaculos.CajaDe(actual);
                    }
                    // Once the panel is empty the remaining obstacles are not tried.
                    if (actual.Volume <= 1e-9) break;
                }
                catch (Exception ex)
                {
                    // Failures against other formwork are logged but not counted as failed
                    // subtractions.
                    if (!o.EsEncofrado) fallidas++;
                    ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.Restar", ex);
                }
            }
            return actual;
        }

        private static bool Penetra(Solid panel, Solid otro)
        {
            Solid comun = Booleana(panel, otro, BooleanOperationsType.Intersect);
            return comun != null && comun.Volume > VOLUMEN_PENETRA;
        }

        private static Solid Diferencia(Solid panel, Solid cortador) => Booleana(panel, cortador, BooleanOperationsType.Difference);

        /// <summary>Operación booleana; si falla, se repite con el segundo sólido ligeramente agrandado.</summary>
        private static Solid Booleana(Solid a, Solid b, BooleanOperationsType operacion)
        {
            // If the first attempt throws, the filter builds an enlarged copy of b and the retry
            // uses it; when no copy can be made the original exception propagates.
            Solid agrandado = null;
            try
            {
                return BooleanOperationsUtils.ExecuteBooleanOperation(a, b, operacion);
            }
            catch (Exception) when ((agrandado = Agrandado(b)) != null)
            {
                return BooleanOperationsUtils.ExecuteBooleanOperation(a, agrandado, operacion);
            }
        }

        /// <summary>
        /// Scales a solid about its centroid so its box diagonal grows by about 0.001 ft: a 10 ft
        /// diagonal gets factor 1.0001.
        /// </summary>
        private static Solid Agrandado(Solid s)
        {
            try
            {
                BoundingBoxXYZ caja = s.GetBoundingBox();
                double diagonal = (caja.Max - caja.Min).GetLength();
                if (diagonal <= TOL) return null;
                XYZ centro = s.ComputeCentroid();
                Transform escala = Transform.CreateTranslation(centro)
                    .Multiply(Transform.Identity.ScaleBasis(1 + HOLGURA_BOOLEANA / diagonal))
                    .Multiply(Transform.CreateTranslation(-centro));
                return SolidUtils.CreateTransformed(s, escala);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Área de la cara en contacto real con el hormigón, en m²: -1 si no se pudo construir la piel.
        /// </summary>
        private static double AreaDeContacto(EncofraCara cara, EncofraObstaculos obstaculos, string claveAnfitrion, double? techo, out int fallidas)
        {
            // A thin skin is used because its face area equals the face area; only the part left
            // after concrete is removed touches concrete.
            fallidas = 0;
            Solid piel = AMundo(EncofraCaraSolido.Construir(cara.Cara, cara.SolidoAnfitrion, PIEL, ElementId.InvalidElementId), cara);
            if (piel == null) return -1;
            if (techo.HasValue)
            {
                piel = BajoTecho(piel, techo.Value);
                // A skin wholly above the cap touches nothing.
                if (piel == null) return 0;
            }
            // Only concrete is subtracted from the skin; formwork obstacles are left out.
            List<EncofraObstaculo> hormigon = obstaculos.Todos.Where(o => !o.EsEncofrado).ToList();
            Solid neta = Restar(piel, hormigon, claveAnfitrion, out _, out fallidas);
            if (neta == null || neta.Volume <= 1e-12) return 0;
            neta = SinCoplanares(neta, cara, hormigon, claveAnfitrion);
            if (neta == null || neta.Volume <= 1e-12) return 0;
            return AreaContacto(neta, cara, PIEL);
        }

        /// <summary>
        /// Removes from the skin the strip lying on flush faces of neighbouring elements that
        /// precede this host, so joints flush with such concrete are not counted.
        /// </summary>
        private static Solid SinCoplanares(Solid neta, EncofraCara cara, List<EncofraObstaculo> concreto, string claveAnfitrion)
        {
            if (!(cara.Cara is PlanarFace)) return neta;
            int secuencia = EncofraModeladoSchema.Secuencia(cara.Categoria);
            XYZ normal = cara.NormalMundo;
            double plano = normal.DotProduct(cara.CentroMundo);
            BoundingBoxXYZ caja = EncofraObstaculos.CajaDe(neta);
            Solid resultado = neta;
            foreach (EncofraObstaculo o in concreto)
            {
                if (string.Equals(o.Clave, claveAnfitrion, StringComparison.Ordinal)) continue;
                if (!ReglasEncofra.Precede(o.Secuencia, o.Clave, secuencia, claveAnfitrion)) continue;
                if (caja == null || !EncofraObstaculos.SeCruzan(caja, o.Caja, SOLAPE_MINIMO)) continue;
                foreach (Face f in o.Solido.Faces)
                {
                    if (!(f is PlanarFace plana)) continue;
                    // Only faces pointing the same way as this face and lying in its plane within
                    // 0.0001 ft are considered.
                    if (plana.FaceNormal.DotProduct(normal) < 0.9999) continue;
                    if (Math.Abs(normal.DotProduct(plana.Origin) - plano) > VOLUMEN_CHOQUE) continue;
                    try
                    {
                        // A 0.01 ft slab extruded from the neighbour's face along the normal
                        // covers the coplanar part of the skin.
                        Solid lamina = GeometryCreationUtilities.CreateExtrusionGeometry(plana.GetEdgesAsCurveLoops(), normal, SOLAPE_MINIMO);
                        Solid restante = BooleanOperationsUtils.ExecuteBooleanOperation(resultado, lamina, BooleanOperationsType.Difference);
                        if (restante == null) continue;
                        resultado = restante;
                        if (resultado.Volume <= 1e-12) return resultado;
                    }
                    catch (Exception ex)
                    {
                        ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.SinCoplanares", ex);
                    }
                }
            }
            return resultado;
        }

        /// <summary>
        /// Sums the areas of the solid's faces that lie on the picked face and returns m².
        /// </summary>
        private static double AreaContacto(Solid neto, EncofraCara cara, double espesor)
        {
            // Tolerance is the smaller of 0.008 ft and 30% of the thickness: the skin's 0.005 ft
            // gives 0.0015 ft, so its far face is excluded.
            double tolerancia = Math.Min(0.008, espesor * 0.3);
            Transform aLocal = null;
            try
            {
                aLocal = cara.AMundo?.Inverse;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.AreaContacto", ex);
            }
            double area = 0;
            foreach (Face f in neto.Faces)
            {
                XYZ centro;
                try
                {
                    centro = f.Evaluate(EncofraCaraSolido.CentroUV(f));
                }
                catch (Exception)
                {
                    continue;
                }
                // The face centre is moved to the host's coordinates because the picked face is
                // projected there.
                XYZ local = aLocal != null ? aLocal.OfPoint(centro) : centro;
                IntersectionResult proyeccion;
                try
                {
                    proyeccion = cara.Cara.Project(local);
                }
                catch (Exception)
                {
                    proyeccion = null;
                }
                if (proyeccion == null || proyeccion.Distance > tolerancia) continue;
                try
                {
                    area += f.Area;
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.AreaContacto", ex);
                }
            }
            // When no face matched, area falls back to volume over thickness: 0.01 ft³ at 0.005 ft
            // gives 2 ft².
            if (area <= TOL && espesor > TOL) area = neto.Volume / espesor;
            // Square feet to square metres.
            return area * 0.09290304;
        }

        private static double EspesorDe(EncofraCara cara, EncofraModeladoSettings s)
        {
            if (s.ModeloGenerico) return 0.06561679790026247;
            // Lateral faces use the wall thickness and others the floor thickness, each falling
            // back to the other when unset.
            double espesor = cara.Tipo == EncofraTipoCara.Lateral ? s.EspesorMuroPies : s.EspesorSueloPies;
            if (espesor > TOL) return espesor;
            return cara.Tipo == EncofraTipoCara.Lateral ? s.EspesorSueloPies : s.EspesorMuroPies;
        }

        /// <summary>
        /// Only faces whose normal is within about 0.26 degrees of vertical count as horizontal.
        /// </summary>
        private static bool EsHorizontal(EncofraCara cara) => Math.Abs(cara.NormalMundo.Z) >= 0.99999;

        private ElementId MaterialDe(EncofraCategoria categoria)
        {
            if (_materiales.TryGetValue(categoria, out ElementId id)) return id;
            Material material = EncofradoUtils.BuscarOCrearMaterial(_doc, EncofraModeladoSchema.NombreMaterial(categoria), EncofraModeladoSchema.ColorDe(categoria));
            id = material?.Id ?? ElementId.InvalidElementId;
            _materiales[categoria] = id;
            return id;
        }

        /// <summary>
        /// Returns the highest level at or just below z, or the lowest level when all are above:
        /// levels 0, 10 and 20 give 10 for z 9.9995 and 0 for z −3.
        /// </summary>
        private Level NivelPara(double z)
        {
            if (_niveles == null)
            {
                try
                {
                    _niveles = new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
                }
                catch (Exception)
                {
                    _niveles = new List<Level>();
                }
            }
            if (_niveles.Count == 0) return null;
            Level elegido = _niveles[0];
            foreach (Level nivel in _niveles)
                if (nivel.Elevation <= z + HOLGURA_BOOLEANA) elegido = nivel;
            return elegido;
        }

        private void Sellar(Element elemento, EncofraCara cara, double areaM2)
        {
            EncofradoUtils.AsignarParametro(elemento, "TELVIVIO_ENCOFRADO", EncofraModeladoSchema.Clave(cara.Categoria));
            // Area is stored back in square feet, the inverse of the conversion in AreaContacto.
            EncofradoUtils.AsignarParametro(elemento, "TELVIVIO_ENC_AREA", areaM2 / 0.09290304);
            EncofradoUtils.AsignarParametro(elemento, "TELVIVIO_ENC_ANFITRION", Marca(cara.Anfitrion));
            // The stored host id is the same key used for grouping and for matching existing
            // formwork.
            EncofradoUtils.AsignarParametro(elemento, "TELVIVIO_ENC_ANFITRION_ID", EncofraObstaculos.ClaveDe(cara.VinculoId, cara.Anfitrion.Id));
            EncofradoUtils.AsignarParametro(elemento, "TELVIVIO_ENC_CARA", EncofraModeladoSchema.ClaveCara(cara.Tipo));
            EncofradoUtils.AsignarParametro(elemento, "TELVIVIO_ENC_NIVEL", NombreNivel(cara.Anfitrion));
            EncofradoUtils.AsignarParametro(elemento, "TELVIVIO_ENC_VINCULO", cara.NombreVinculo);
        }

        /// <summary>
        /// Returns the host's mark, else its name, else an empty string.
        /// </summary>
        private static string Marca(Element elemento)
        {
            try
            {
                string marca = elemento.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(marca)) return marca;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.Marca", ex);
            }
            try
            {
                return elemento.Name ?? string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Name of the host's level, empty when it has none or cannot be read.
        /// </summary>
        private static string NombreNivel(Element elemento)
        {
            try
            {
                var nivel = elemento.Document?.GetElement(elemento.LevelId) as Level;
                return nivel?.Name ?? string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Two overloads let each call bind to the Parameter.Set overload matching the parameter's
        /// storage type; the dirty flag is set only when Set reports success.
        /// </summary>
        private void Fijar(Element elemento, BuiltInParameter bip, double valor)
        {
            try
            {
                Parameter p = elemento.get_Parameter(bip);
                if (p != null && !p.IsReadOnly && p.Set(valor)) _sucio = true;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.Fijar", ex);
            }
        }

        private void Fijar(Element elemento, BuiltInParameter bip, int valor)
        {
            try
            {
                Parameter p = elemento.get_Parameter(bip);
                if (p != null && !p.IsReadOnly && p.Set(valor)) _sucio = true;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.Fijar", ex);
            }
        }

        /// <summary>
        /// Drops every point of a line loop to one height; a loop with arcs, fewer than three
        /// points or a collapsed edge gives null.
        /// </summary>
        private static CurveLoop Aplanar(CurveLoop loop, double z)
        {
            var puntos = new List<XYZ>();
            foreach (Curve curva in loop)
            {
                if (!(curva is Line)) return null;
                XYZ p = curva.GetEndPoint(0);
                puntos.Add(new XYZ(p.X, p.Y, z));
            }
            if (puntos.Count < 3) return null;
            var lineas = new List<Curve>(puntos.Count);
            for (int i = 0; i < puntos.Count; i++)
            {
                XYZ desde = puntos[i];
                XYZ hasta = puntos[(i + 1) % puntos.Count];
                if (desde.DistanceTo(hasta) < TOL) return null;
                lineas.Add(Line.CreateBound(desde, hasta));
            }
            try
            {
                return CurveLoop.Create(lineas);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.Aplanar", ex);
                return null;
            }
        }

        /// <summary>Inclina el suelo editando la cota de sus vértices hasta que su cara coincide con el plano de la cara.</summary>
        private bool DarPendiente(Floor suelo, EncofraCara cara, double cotaBase, double zContorno)
        {
            try
            {
                XYZ normal = cara.NormalMundo;
                if (Math.Abs(normal.Z) < TOL) return false;
                double plano = normal.DotProduct(cara.CentroMundo);
                double elevacion = cotaBase - zContorno;
                Regenerar();
                SlabShapeEditor editor = SlabShapeExtensions.GetSlabShapeEditor(suelo);
                if (editor == null) return false;
                // The shape is reset first so earlier edits do not remain.
                editor.ResetSlabShape();
                _sucio = true;
                Regenerar();
                if (!editor.IsEnabled)
                {
                    editor.Enable();
                    _sucio = true;
                    Regenerar();
                }
                var cotas = new Dictionary<(long, long), double>();
                foreach (SlabShapeVertex vertice in editor.SlabShapeVertices)
                {
                    XYZ p = vertice.Position;
                    // Height on the face plane at the vertex's plan position, raised by the
                    // base-over-contour gap, stored relative to the floor's base.
                    double z = (plano - normal.X * p.X - normal.Y * p.Y) / normal.Z + elevacion;
                    cotas[Rejilla(p)] = z - cotaBase;
                }
                if (cotas.Count == 0) return false;
                if (!AplicarCotas(suelo, cotas, 0)) return false;
                double ajuste = 0;
                for (int i = 0; i < 2; i++)
                {
                    double distancia = DistanciaAlPlano(suelo, normal, plano);
                    if (double.IsNaN(distancia) || Math.Abs(distancia) <= 0.0002) break;
                    // The gap along the normal is converted to a vertical shift: 0.004 ft with nz
                    // 0.8 adds −0.005 ft to every vertex.
                    ajuste -= distancia / normal.Z;
                    AplicarCotas(suelo, cotas, ajuste);
                }
                return true;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.DarPendiente", ex);
                return false;
            }
        }

        /// <summary>
        /// Signed distance from the plane to the floor's largest face pointing against the normal,
        /// the side resting on the concrete; NaN when none is found.
        /// </summary>
        private static double DistanciaAlPlano(Floor suelo, XYZ n, double d)
        {
            try
            {
                PlanarFace inferior = null;
                foreach (Solid solido in EncofraCaras.Solidos(suelo, false))
                {
                    foreach (Face f in solido.Faces)
                    {
                        if (f is PlanarFace plana && plana.FaceNormal.DotProduct(n) < -0.999 && (inferior == null || plana.Area > inferior.Area))
                            inferior = plana;
                    }
                }
                return inferior == null ? double.NaN : n.DotProduct(inferior.Origin) - d;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.DistanciaAlPlano", ex);
                return double.NaN;
            }
        }

        private bool AplicarCotas(Floor suelo, Dictionary<(long, long), double> cotas, double ajuste)
        {
            try
            {
                SlabShapeEditor editor = SlabShapeExtensions.GetSlabShapeEditor(suelo);
                if (editor == null) return false;
                foreach (SlabShapeVertex vertice in editor.SlabShapeVertices)
                {
                    // Vertices not found in the grid map are left untouched.
                    if (!cotas.TryGetValue(Rejilla(vertice.Position), out double cota)) continue;
                    editor.ModifySubElement(vertice, cota + ajuste);
                    _sucio = true;
                }
                Regenerar();
                return true;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.AplicarCotas", ex);
                return false;
            }
        }

        /// <summary>
        /// Rounds plan coordinates to hundredths of a foot so a vertex is found again after tiny
        /// shifts: (1.234, 5.678) becomes (123, 568).
        /// </summary>
        private static (long, long) Rejilla(XYZ p) => ((long)Math.Round(p.X * 100), (long)Math.Round(p.Y * 100));

        /// <summary>
        /// Lowest endpoint height of the loop; 0 for an empty loop.
        /// </summary>
        private static double CotaMinima(CurveLoop loop)
        {
            double minima = double.MaxValue;
            foreach (Curve curva in loop)
            {
                minima = Math.Min(minima, curva.GetEndPoint(0).Z);
                minima = Math.Min(minima, curva.GetEndPoint(1).Z);
            }
            return minima == double.MaxValue ? 0 : minima;
        }

        /// <summary>
        /// World points from a triangulation at detail 0.3; an empty list when triangulation fails.
        /// </summary>
        private static List<XYZ> PuntosMundo(EncofraCara cara)
        {
            var puntos = new List<XYZ>();
            try
            {
                Mesh malla = cara.Cara.Triangulate(0.3);
                foreach (XYZ p in malla.Vertices) puntos.Add(cara.AMundoPunto(p));
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("EncofraModelado", "EncofraModeladoEngine.PuntosMundo", ex);
            }
            return puntos;
        }

        /// <summary>
        /// Axis-aligned box of the face's triangulated world points; null when there are none.
        /// </summary>
        private static BoundingBoxXYZ CajaMundo(EncofraCara cara)
        {
            List<XYZ> puntos = PuntosMundo(cara);
            if (puntos.Count == 0) return null;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(puntos.Min(p => p.X), puntos.Min(p => p.Y), puntos.Min(p => p.Z)),
                Max = new XYZ(puntos.Max(p => p.X), puntos.Max(p => p.Y), puntos.Max(p => p.Z)),
            };
        }
    }
}
