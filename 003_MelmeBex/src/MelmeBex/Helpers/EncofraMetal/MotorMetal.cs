/*
 * Places modular metal formwork on a batch of host elements and undoes all of it if the model
 * rejects the result. Ejecutar computes each host's world solids once, gathers obstacles and
 * ground around the hosts, and filters the obstacles. It then opens a transaction group and a
 * transaction, deletes earlier formwork on these hosts and, for each host, sets _solidosHost,
 * calls Encofrar and flushes the batched accessories with VaciarLotes. Accessories pass through
 * AlLote, which uses Libre to drop any piece that penetrates an obstacle or the host, and are
 * grouped into one lot per piece type. _materials and writer are only created inside Ejecutar, so
 * placement helpers work only during a run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Annotations;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using MelmeBex.Helpers.Encofra;
using MelmeBex.Helpers.EncofraModelado;
using MelmeBex.Localization;
using MelmeBex.Models.EncofraMetal;
using Diagnostics2;

namespace MelmeBex.Helpers.EncofraMetal
{
    /// <summary>
    /// Coloca un encofrado metálico modular sobre los elementos anfitriones: sustituye el encofrado
    /// previo, evita los obstáculos y agrupa los accesorios por tipo de pieza.
    /// </summary>
    public sealed partial class MotorMetal
    {
        private readonly UIApplication _uiApp;
        private readonly Document _doc;
        private readonly OpcionesMetal options;
        private readonly FamiliaCatalogo family;
        private readonly CondicionesMetal conditions;
        private List<Level>? _niveles;
        private MaterialesMetal _materials;
        private EscritorMetal writer;
        /// <summary>
        /// Starts empty so that Libre and the column code find no obstacles until Ejecutar stores
        /// the filtered list.
        /// </summary>
        private IReadOnlyList<EncofraObstaculo> _obst = Array.Empty<EncofraObstaculo>();
        /// <summary>
        /// Collects the solids of every host in the run, not only the current one.
        /// </summary>
        private readonly List<Solid> _solidosRun = new();
        private readonly HashSet<string> _esquinasHechas = new(StringComparer.Ordinal);
        /// <summary>
        /// World solids of the host being formed. Ejecutar replaces the list for each host, and
        /// CajasHost uses that change of reference to rebuild its cache.
        /// </summary>
        private List<Solid> _solidosHost = new();
        /// <summary>
        /// Accessories gathered for the current host, keyed by piece type. VaciarLotes empties it
        /// after each host, and the failure path clears it.
        /// </summary>
        private readonly Dictionary<PiezaMetal, Lote> _lotes = new();
        /// <summary>
        /// Toposolid solids near the hosts, filled once by Terreno.
        /// </summary>
        private readonly List<Solid> _terreno = new();
        /// <summary>
        /// Index-parallel to _solidosHost: entry i is the box of solid i, or null.
        /// </summary>
        private List<BoundingBoxXYZ> _cajasHost = new();

        // Huecos y holguras, en metros.
        private const double HOLGURA_EXTREMO = 0.049;
        private const double HOLGURA_NERVIO = 0.070;
        private const double MEDIA_CUNA = 0.0425;
        private const double ALA_RIEL = 0.040;
        /// <summary>
        /// Sheet thickness. The round column uses it as the shell thickness, so the outer radius is
        /// the inner radius plus 4 mm.
        /// </summary>
        private const double CHAPA_RIEL = 0.004;
        private const double HUECO_RIEL = 0.026;

        /// <summary>
        /// Throws if the UI application or the options are null, or if there is no active document.
        /// The conditions are read from the options once, here.
        /// </summary>
        public MotorMetal(UIApplication uiApp, OpcionesMetal opciones)
        {
            _uiApp = uiApp ?? throw new ArgumentNullException(nameof(uiApp));
            _doc = uiApp.ActiveUIDocument?.Document ?? throw new InvalidOperationException("Sin documento activo.");
            options = opciones ?? throw new ArgumentNullException(nameof(opciones));
            family = options.Catalogo;
            conditions = options.Condiciones();
        }

        private double Thickness => family.Espesor;

        /// <summary>
        /// _materials is only assigned inside Ejecutar's transaction, so calling this before that
        /// point dereferences null.
        /// </summary>
        private ElementId MaterialOf(AcabadoMetal a) => _materials.De(a);

        /// <summary>
        /// Columna circular vertical: medias cañas con alas atornilladas por tramos, aros de borde y
        /// de refuerzo y, si se pide, dos aplomadores.
        /// </summary>
        private bool EncofrarColumnaCircular(LinkedElementContext h)
        {
            // Feet per metre. Revit works internally in feet, so values are divided by this to get
            // metres and multiplied by it to place geometry.
            const double PIES = 3.280839895013123;
            var caras = CarasMetal.Cilindricas(h);
            // A false result means the host was not handled as a round column.
            if (caras.Count == 0) return false;
            if (!(caras[0].Cara is CylindricalFace cilindro)) return false;
            var tr = h.LinkTransform ?? Transform.Identity;
            var eje = tr.OfVector(cilindro.Axis).Normalize();
            // Accepts only an axis within about 8° of vertical (|Z| ≥ 0.99).
            if (Math.Abs(eje.Z) < 0.99) return false;
            // The radius vector's length is converted to metres, e.g. 0.984 ft → 0.30 m.
            var radio = cilindro.get_Radius(0).GetLength() / PIES;
            var centro = tr.OfPoint(cilindro.Origin);
            var solidos = _solidosHost;
            if (solidos.Count == 0) return false;

            // The height range comes from the bounding boxes of all host solids, taken in model
            // coordinates.
            double zMin = double.MaxValue, zMax = double.MinValue;
            foreach (var s in solidos)
            {
                var bb = s.GetBoundingBox();
                zMin = Math.Min(zMin, bb.Transform.OfPoint(bb.Min).Z);
                zMax = Math.Max(zMax, bb.Transform.OfPoint(bb.Max).Z);
            }
            var basePt = new XYZ(centro.X, centro.Y, zMin);
            var radioPies = radio * PIES;
            // True when a box lies wholly outside the square drawn around the column's circular
            // plan.
            bool FueraDePlanta(BoundingBoxXYZ b) =>
                b.Max.X < basePt.X - radioPies || b.Min.X > basePt.X + radioPies
                || b.Max.Y < basePt.Y - radioPies || b.Min.Y > basePt.Y + radioPies;

            // Lo que queda por encima del arranque recorta la altura.
            foreach (var o in _obst)
            {
                var b = o.Caja;
                if (FueraDePlanta(b)) continue;
                // An obstacle that starts more than 0.30 m above the base and below the top, such
                // as a beam, lowers the top to its underside.
                if (b.Min.Z > zMin + 0.9842519685039368 && b.Min.Z < zMax) zMax = b.Min.Z;
            }
            // Un apoyo bajo que arranca en la base eleva el arranque.
            foreach (var o in _obst)
            {
                var b = o.Caja;
                if (FueraDePlanta(b)) continue;
                // An obstacle that starts within 1 cm of the base, ends below 1.2 m and ends at
                // least 0.30 m under the top raises the base to its top.
                if (b.Min.Z <= zMin + 0.03280839895013123 && b.Max.Z > zMin
                    && b.Max.Z < zMin + 3.9370078740157473 && b.Max.Z < zMax - 0.9842519685039368)
                    zMin = b.Max.Z;
            }
            basePt = new XYZ(basePt.X, basePt.Y, zMin);
            var alto = (zMax - zMin) / PIES;
            // Under 0.2 m nothing is placed, but true is still returned.
            if (alto < 0.2) return true;

            // Segment bounds (Desde/Hasta) are metres measured up from basePt. Full-panel mode
            // uses 6.0; otherwise the lengths 3, 1.5, 1 and 0.5 are used with a 0.5 step.
            var tramos = options.Sistema == SistemaMetal.PanelCompleto
                ? RepartoModular.Completo(alto, 6.0)
                : RepartoModular.Repartir(alto, new[] { 3.0, 1.5, 1.0, 0.5 }, 0.5);
            var chapa = MaterialOf(AcabadoMetal.Chapa);
            var pintura = MaterialOf(AcabadoMetal.Pintura);
            var galvanizado = MaterialOf(AcabadoMetal.Galvanizado);
            var ejeX = XYZ.BasisX;
            var ejeY = XYZ.BasisY;
            var radioExt = radio + CHAPA_RIEL;
            const double anchoAla = 0.08;
            const double gruesoAla = 0.008;
            const double altoAro = 0.008;
            // Invariant culture keeps the decimal point, e.g. radius 0.30 → "Ø0.60".
            var diametro = string.Format(CultureInfo.InvariantCulture, "Ø{0:0.00}", 2.0 * radio);

            foreach (var tramo in tramos)
            {
                var z0 = tramo.Desde;
                var z1 = tramo.Hasta;
                // Each segment gets two half shells: half 0 spans 0 to π and half 1 spans π to 2π.
                for (var mitad = 0; mitad < 2; mitad++)
                {
                    var a0 = mitad * Math.PI;
                    var a1 = a0 + Math.PI;
                    var piezas = new List<Solid>
                    {
                        GeometriaMetal.Casco(basePt, ejeX, ejeY, radio, radioExt, a0, a1, z0, z1, chapa)
                    };
                    // One flange at each cut edge. The sign flips the tangent so both flanges lean
                    // into their own half, and the two halves' flanges meet face to face at the
                    // joint.
                    foreach (var (angulo, signo) in new[] { (a0, 1), (a1, -1) })
                    {
                        var radial = ejeX * Math.Cos(angulo) + ejeY * Math.Sin(angulo);
                        var tangente = (ejeX * -Math.Sin(angulo) + ejeY * Math.Cos(angulo)) * signo;
                        // The flange centre sits half the flange width (4 cm) beyond the outer
                        // radius and half its thickness off the joint plane.
                        var p = basePt + radial * (radioExt + anchoAla / 2.0) * PIES + tangente * (gruesoAla / 2.0) * PIES;
                        piezas.Add(GeometriaMetal.Barra(p + XYZ.BasisZ * z0 * PIES, p + XYZ.BasisZ * z1 * PIES,
                            anchoAla, gruesoAla, tangente, pintura));
                    }
                    // Edge rings 8 mm tall and 6 cm deep, at the bottom and the top of the
                    // segment.
                    piezas.Add(GeometriaMetal.Casco(basePt, ejeX, ejeY, radioExt, radioExt + 0.06, a0, a1, z0, z0 + altoAro, pintura));
                    piezas.Add(GeometriaMetal.Casco(basePt, ejeX, ejeY, radioExt, radioExt + 0.06, a0, a1, z1 - altoAro, z1, pintura));
                    // Stiffening rings 6 mm tall and 5 cm deep, at the levels Intermedios returns
                    // for a 0.5 spacing.
                    foreach (var zi in GeometriaMetal.Intermedios(z0, z1, 0.5))
                        piezas.Add(GeometriaMetal.Casco(basePt, ejeX, ejeY, radioExt, radioExt + 0.05, a0, a1, zi - 0.003, zi + 0.003, pintura));
                    // Contact area is half the side of the cylinder, π·r·h. For example, r 0.30
                    // and h 3.0 give 2.83 m². Weight is area × catalogue kg/m² × 1.2, and 7850 is
                    // the steel density.
                    var area = Math.PI * radio * (z1 - z0);
                    // The shell pieces do not go through Libre and are written directly. Null
                    // pieces are filtered out.
                    writer.Crear(piezas.Where(q => q != null).ToList(), PiezaMetal.Fuste,
                        diametro + " x " + (z1 - z0).ToString("0.00", CultureInfo.InvariantCulture),
                        Lang.Get("EncofraMetal_Rol_MediaCana"), area, area * family.KgM2 * 1.2, 1, 7850);
                }

                // Bolts run along the two joints at 0 and π. Each bolt is a 6 cm shank across the
                // flange pair plus a hex nut on each side.
                foreach (var angulo in new[] { 0.0, Math.PI })
                {
                    var radial = ejeX * Math.Cos(angulo) + ejeY * Math.Sin(angulo);
                    var tangente = ejeX * -Math.Sin(angulo) + ejeY * Math.Cos(angulo);
                    foreach (var zp in RepartoModular.Separados(z0, z1, 0.1, 0.3))
                    {
                        // Bolt centre at 0.55 of the flange width, i.e. 4.4 cm beyond the outer
                        // radius.
                        var c = basePt + radial * (radioExt + anchoAla * 0.55) * PIES + XYZ.BasisZ * zp * PIES;
                        // Each bolt counts as 0.12 kg under the label "M16x60". Libre may discard
                        // a bolt that hits something.
                        AlLote(PiezaMetal.Perno, new Solid[]
                        {
                            GeometriaMetal.Cilindro(c - tangente * 0.03 * PIES, c + tangente * 0.03 * PIES, 0.008, galvanizado, 0.0),
                            GeometriaMetal.Poligonal(c + tangente * gruesoAla * PIES, c + tangente * (gruesoAla + 0.013) * PIES, 0.013, 6, galvanizado),
                            GeometriaMetal.Poligonal(c - tangente * (gruesoAla + 0.013) * PIES, c - tangente * gruesoAla * PIES, 0.013, 6, galvanizado)
                        }, 0.12, "M16x60");
                    }
                }
            }

            // Two braces, and only for columns at least 1.2 m tall.
            if (options.Aplomadores && alto >= 1.2)
            {
                // Candidate head heights are the segment ends and the stiffening-ring levels. The
                // one closest to two thirds of the height wins, e.g. 1.98 m for a 3.0 m column.
                var cotas = tramos
                    .SelectMany(t => new[] { t.Desde, t.Hasta }.Concat(GeometriaMetal.Intermedios(t.Desde, t.Hasta, 0.5)))
                    .ToList();
                var zCabeza = cotas.OrderBy(z => Math.Abs(z - alto * 0.66)).First();
                // Braces at 45° and 135°, both on the same side of the column.
                foreach (var angulo in new[] { 0.7853981633974483, 2.356194490192345 })
                {
                    var radial = ejeX * Math.Cos(angulo) + ejeY * Math.Sin(angulo);
                    var cabeza = basePt + radial * (radioExt + 0.062) * PIES + XYZ.BasisZ * zCabeza * PIES;
                    // The foot moves out as the head rises: 0.1 + 0.7 × zCabeza metres beyond the
                    // shell, 0.3 m above the base. A head at 2.0 m gives 1.5 m.
                    var arranque = basePt + radial * (radioExt + 0.1 + 0.7 * zCabeza) * PIES + XYZ.BasisZ * 0.3 * PIES;
                    var zApoyo = ApoyoBajo(arranque, 0.0);
                    // A support found more than 4 m below the foot is ignored, and the column base
                    // is used instead.
                    if (zApoyo < arranque.Z - 13.123359580052492) zApoyo = zMin;
                    PuntalAplome(new XYZ(arranque.X, arranque.Y, zApoyo), cabeza, radial,
                        XYZ.BasisZ.CrossProduct(radial).Normalize(),
                        Lang.Get("EncofraMetal_Rol_Aplomador"), 0.03, 0.024);
                }
            }
            return true;
        }

        private void AlLote(PiezaMetal pieza, IEnumerable<Solid> solidos, double pesoKg, string medida, int cantidad = 1)
        {
            // Bars, tubes and cones skip the clearance check. Any other piece with one penetrating
            // solid is dropped whole, including its count and weight.
            var lista = solidos.ToList();
            if (pieza != PiezaMetal.Barra && pieza != PiezaMetal.Tubo && pieza != PiezaMetal.Cono
                && !Libre(lista)) return;
            // The first call for a piece type fixes the lot's label, and later measures for that
            // type are ignored.
            if (!_lotes.TryGetValue(pieza, out var l))
            {
                l = new Lote { Medida = medida };
                _lotes[pieza] = l;
            }
            foreach (var s in lista)
                if (s != null && s.Volume > 1e-12) l.Solidos.Add(s);
            l.Cantidad += cantidad;
            l.PesoKg += pesoKg;
        }

        /// <summary>
        /// Comprueba que una pieza no penetra ni obstáculo del mundo ni elemento del modelo host.
        /// </summary>
        private bool Libre(IEnumerable<Solid> solidos)
        {
            foreach (var s in solidos)
            {
                // Missing or degenerate solids never block a piece.
                if (s == null || s.Volume <= 1e-12) continue;
                var caja = EncofraObstaculos.CajaDe(s);
                if (caja == null) continue;
                foreach (var o in _obst)
                    if (EncofraObstaculos.SeCruzan(caja, o.Caja, 0) && Penetra(s, o.Solido)) return false;
                var cajasHost = CajasHost();
                // Host boxes are matched to host solids by index, and a null box is skipped.
                for (var i = 0; i < _solidosHost.Count; i++)
                {
                    var bh = cajasHost[i];
                    if (bh != null && EncofraObstaculos.SeCruzan(caja, bh, 0) && Penetra(s, _solidosHost[i]))
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Cajas de los sólidos de host. Se calculan solo cuando cambia el host en curso, no por pieza.
        /// </summary>
        private List<BoundingBoxXYZ> CajasHost()
        {
            // The cache is keyed on list identity. Assigning a new list rebuilds it, but changing
            // the same list in place does not.
            if (!ReferenceEquals(_cajasDe, _solidosHost))
            {
                _cajasHost = _solidosHost.Select(h => EncofraObstaculos.CajaDe(h)).ToList();
                _cajasDe = _solidosHost;
            }
            return _cajasHost;
        }

        /// <summary>
        /// Null at first, which forces the first build.
        /// </summary>
        private List<Solid>? _cajasDe;

        private static bool Penetra(Solid a, Solid b)
        {
            try
            {
                var i = BooleanOperationsUtils.ExecuteBooleanOperation(a, b, BooleanOperationsType.Intersect);
                // Only an overlap above 2e-5 ft³ (about 0.57 cm³) counts, so touching faces do not
                // reject a piece.
                return i != null && i.Volume > 2e-5;
            }
            catch (Exception) { return false; }
        }

        private void VaciarLotes()
        {
            foreach (var par in _lotes)
            {
                var l = par.Value;
                if (l.Solidos.Count == 0) continue;
                // Writes one element per piece type, with the summed count and weight. The contact
                // area is 0 because accessories carry none.
                writer.Crear(l.Solidos, par.Key, l.Medida, Lang.Get("EncofraMetal_Rol_Accesorio"),
                    0, l.PesoKg, l.Cantidad, 7850);
            }
            // Clearing here keeps one host's accessories out of the next host's lots.
            _lotes.Clear();
        }

        public ResultadoMetal Ejecutar(IList<LinkedElementContext> hosts)
        {
            // Total counts every host passed in, including ones later skipped as invalid.
            var r = new ResultadoMetal { Total = hosts?.Count ?? 0 };
            if (hosts == null || hosts.Count == 0)
            {
                r.Mensaje = Lang.Get("EncofraMetal_SinElementos");
                return r;
            }
            // A failure here does not stop the run; it only adds a warning once the writer exists.
            var ok = EncofradoParameters.Asegurar(_doc, _uiApp);

            // Sólidos una sola vez por anfitrión: la búsqueda de obstáculos y la colocación reutilizan
            // los mismos para no recomputar las caras del host.
            var cajas = new List<BoundingBoxXYZ>();
            var solidos = new Dictionary<LinkedElementContext, List<Solid>>();
            foreach (var h in hosts)
            {
                // Hosts without a box are left out of the obstacle search, and their solids are
                // recomputed during placement.
                var caja = Caja(h);
                if (caja == null) continue;
                cajas.Add(caja);
                var ss = SolidosMundo(h);
                solidos[h] = ss;
                _solidosRun.AddRange(ss);
            }

            var ob = EncofraObstaculos.Recolectar(_doc,
                cajas.Select(Abajo), new HashSet<string>(), true);
            Terreno(cajas.Select(Abajo));
            // Drops existing formwork and thin finishes, and also architectural walls when the
            // full option is set.
            _obst = ob.Todos
                .Where(o => !o.EsEncofrado && !EsAcabadoDelgado(o)
                            && (!options.Completo || !EsMuroDeArquitectura(o)))
                .ToList();

            // Excluir únicamente los anfitriones sobre los que se va a pasar el encofrado nuevo.
            var desde = new HashSet<string>(hosts.Select(h => h.ClaveAnfitrion), StringComparer.Ordinal);
            writer = new EscritorMetal(_doc, options.Modulo);
            if (!ok) writer.Avisar(Lang.Get("EncofraMetal_SinParametros"));
            // The deletion and all placement share one transaction inside a group, so a rejected
            // commit rolls everything back.
            using (var tg = new TransactionGroup(_doc, "EVVILIN - Encofrado metálico"))
            {
                tg.Start();
                using (var tx = new Transaction(_doc, "EVVILIN - Encofrado metálico"))
                {
                    tx.Start();
                    var fallos = new HashSet<long>();
                    var fall = EncofraFallos.Aplicar(tx, fallos);
                    // Must exist before any host is formed, because MaterialOf reads it.
                    _materials = new MaterialesMetal(_doc, options.Familia, options.Color);

                    var previos = EscritorMetal.Existentes(_doc, options.Modulo, desde)
                        .Select(d => d.Id).ToList();
                    if (previos.Count > 0)
                    {
                        // If deletion fails, this is logged and the whole group is rolled back.
                        try { _doc.Delete(previos); r.Reemplazadas = previos.Count; }
                        catch (Exception ex)
                        {
                            EncofradoUtils.Log("MotorMetal",
                                "No se pudo borrar el encofrado previo: " + ex.Message, EncofradoUtils.LogLevel.Warning);
                            tx.RollBack();
                            tg.RollBack();
                            r.Reemplazadas = 0;
                            r.Mensaje = Lang.Get("Encofra_RolledBack");
                            return r;
                        }
                    }

                    foreach (var h in hosts)
                    {
                        if (h?.Element == null || !h.Element.IsValidObject) continue;
                        // A host counts as processed only if it added pieces.
                        var antes = writer.Piezas;
                        try
                        {
                            writer.ParaAnfitrion(h);
                            _solidosHost = solidos.TryGetValue(h, out var s) ? s : SolidosMundo(h);
                            Encofrar(h);
                            VaciarLotes();
                        }
                        catch (Exception ex)
                        {
                            // Discards the failed host's unflushed accessories. Pieces it already
                            // wrote stay in the transaction.
                            _lotes.Clear();
                            ErrorLogger.LogError("EncofraMetal", "MotorMetal.Encofrar", ex.Message, ex);
                            writer.Avisar(string.Format(CultureInfo.CurrentCulture,
                                Lang.Get("EncofraMetal_ElementoFallido"), ModelExtensions.ElementIdToLong(h.Element.Id), ex.Message));
                        }
                        // Adds the writer's own element ids to the set passed to the failure
                        // handler.
                        foreach (var id in writer.Propios) fallos.Add(id);
                        if (writer.Piezas > antes) r.Procesados++;
                    }

                    // If closing fails, the whole group is rolled back. The message names the
                    // conflict when the handler recorded a foreign error with a reason.
                    if (!EncofraModelado.EncofraTransaccion.Cerrar(tx, "MotorMetal.Ejecutar"))
                    {
                        tg.RollBack();
                        r.Mensaje = fall.ErrorAjeno && !string.IsNullOrWhiteSpace(fall.Motivo)
                            ? string.Format(CultureInfo.CurrentCulture, Lang.Get("Encofra_RolledBackConflict"), fall.Motivo)
                            : Lang.Get("Encofra_RolledBack");
                        return r;
                    }
                }
                // Assimilate merges the group into a single undo step.
                tg.Assimilate();
            }

            // Success needs at least one host that produced pieces.
            r.Exito = r.Procesados > 0;
            r.Piezas = writer.Piezas;
            r.AreaM2 = writer.AreaContactoM2;
            r.PesoKg = writer.PesoKg;
            r.Mensaje = writer.Resumen(r.Procesados, r.Total, r.Reemplazadas);
            return r;
        }

        private void Terreno(IEnumerable<BoundingBoxXYZ> zonas)
        {
            // El terreno se coge por categoría. Si la categoría no existe en esta versión de Revit, no
            // hay nada que filtrar.
            if (!Enum.TryParse<BuiltInCategory>("OST_Toposolid", out var cat)) return;
            // Elements found through several overlapping zones are added only once.
            var ids = new HashSet<long>();
            foreach (var caja in zonas)
            {
                if (caja == null) continue;
                try
                {
                    foreach (var e in new FilteredElementCollector(_doc).OfCategory(cat)
                                 .WhereElementIsNotElementType()
                                 .WherePasses(new BoundingBoxIntersectsFilter(new Outline(caja.Min, caja.Max))))
                    {
                        if (!ids.Add(ModelExtensions.ElementIdToLong(e.Id))) continue;
                        _terreno.AddRange(EncofraCaras.Solidos(e, false));
                    }
                }
                catch (Exception ex) { ErrorLogger.LogException("EncofraMetal", "MotorMetal.Terreno", ex); }
            }
        }

        /// <summary>
        /// Acabado delgado: suelo no estructural de hasta 6 cm o muro no portante de hasta 3 cm.
        /// </summary>
        private bool EsAcabadoDelgado(EncofraObstaculo o)
        {
            // Obstacles with no host element are never treated as thin finishes.
            if (o.IdAnfitrion == null) return false;
            try
            {
                var el = _doc.GetElement(o.IdAnfitrion);
                if (el is Floor suelo)
                {
                    // Un suelo estructural no es un acabado delgado por muy fino que sea.
                    if (suelo.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL)?.AsInteger() == 1) return false;
                    // When the thickness is missing, the default of 1 ft (0.305 m) keeps the floor
                    // from counting as thin.
                    var grueso = suelo.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM)
                                      ?.AsDouble() ?? 1.0;
                    // For example, 0.164 ft → 0.05 m, which counts as thin.
                    return grueso / 3.280839895013123 <= 0.060;
                }
                if (el is Wall muro)
                    return muro.StructuralUsage == StructuralWallUsage.NonBearing
                        && muro.Width / 3.280839895013123 <= 0.030;
            }
            catch (Exception ex) { ErrorLogger.LogException("EncofraMetal", "MotorMetal.EsAcabadoDelgado", ex); }
            return false;
        }
    }
}
