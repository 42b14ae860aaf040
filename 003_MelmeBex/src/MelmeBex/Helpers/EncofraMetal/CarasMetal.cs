/*
 * Turns the flat faces of a concrete element into formwork faces. Each planar face gets a
 * right-handed local frame, and its outline is projected into that frame and snapped to a
 * millimetre grid. When obstacles are given, a thin skin solid is built over the face, what other
 * elements occupy is cut out with Boolean operations, and the front outline that remains is
 * projected again. Obstacle subtraction filters by axis-aligned boxes first and falls back to
 * enlarged, shifted or boxed cutters when the geometry engine fails. Lengths in metres are
 * multiplied by 3.280839895013123 before they reach geometry calls, and failures are logged and
 * returned as null or unchanged results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using MelmeBex.Helpers.Encofra;
using MelmeBex.Helpers.EncofraModelado;
using MelmeBex.Models.EncofraMetal;
using MelmeBex.Models.EncofraModelado;
using Diagnostics2;

namespace MelmeBex.Helpers.EncofraMetal
{
    /// <summary>
    /// Las caras del hormigón como superficie de encofrado metálico.
    /// </summary>
    public static class CarasMetal
    {
        /// <summary>el espesor de la piel con que se mide cada cara, en metros.</summary>
        private const double PIEL = 0.02;

        /// <summary>las caras planas de un elemento, ya ordenadas y con su marco.</summary>
        public static List<CaraMetal> De(LinkedElementContext ctx, XYZ direccionPreferida)
        {
            var resultado = new List<CaraMetal>();
            // The element's category is resolved with Muros as the fallback, and its faces are
            // read through the linked context; the extra output of DeElemento is discarded.
            var categoria = EncofraCaras.CategoriaDe(ctx.Element, EncofraCategoria.Muros);
            var caras = EncofraCaras.DeElemento(ctx, categoria, string.Empty, out _);

            // orden advances only for faces that are kept, so accepted faces are numbered 0, 1, 2
            // without gaps even when some faces are skipped.
            int orden = 0;
            foreach (var item in caras)
            {
                // Curved faces are skipped here; cylindrical column sides are gathered separately
                // by Cilindricas.
                if (!(item.Cara is PlanarFace)) continue;

                // A face with no usable frame is dropped rather than given a default one.
                var marco = MarcoDe(item, direccionPreferida);
                if (marco == null) continue;

                // With null obstacles RegionDe takes its plain path, the face outline projected
                // into the frame, so no skin solid is built and nothing is subtracted.
                var región = RegionDe(item, marco.Value, null, PIEL, null);
                if (región == null || región.Vacia) continue;

                resultado.Add(new CaraMetal(item, ctx, marco.Value, región, orden++));
            }
            return resultado;
        }

        /// <summary>las caras laterales cilíndricas de los fustes redondos.</summary>
        public static List<EncofraCara> Cilindricas(LinkedElementContext ctx)
        {
            // Columns is the fallback category here, and only side faces that are cylinders are
            // returned; flat ends and non-cylindrical sides are filtered out.
            var categoria = EncofraCaras.CategoriaDe(ctx.Element, EncofraCategoria.Columnas);
            var caras = EncofraCaras.DeElemento(ctx, categoria, string.Empty, out _);
            return caras.Where(c => c.Cara is CylindricalFace && c.Tipo == EncofraTipoCara.Lateral)
                        .ToList();
        }

        // ------------------------------------------------------------- el marco
        /// <summary>
        /// El marco local de una cara: N según la normal de la cara, y dos ejes sobre el
        /// plano.  En pie, V sube y U queda horizontal; en el suelo, U sigue la dirección
        /// preferida o el lado más largo; en las inclinadas, U queda horizontal.
        /// </summary>
        public static Marco? MarcoDe(EncofraCara c, XYZ direccionPreferida)
        {
            // The normal is normalized so that its Z component reads directly as the cosine of its
            // angle to the vertical in the tests below.
            var n = c.NormalMundo.Normalize();
            var centro = c.CentroMundo;

            // A |n.Z| below 0.5 puts the normal within 30 degrees of horizontal, so the face is
            // treated as standing. V is world up with its normal component removed, and U = V × N.
            // For N = (1,0,0) this gives V = (0,0,1) and U = (0,1,0), and U × V gives back N.
            if (Math.Abs(n.Z) < 0.5)
            {
                var v = XYZ.BasisZ - n * n.Z;
                if (v.GetLength() < 1e-6) return null;
                v = v.Normalize();
                var u = v.CrossProduct(n).Normalize();
                return new Marco(centro, u, v, n);
            }

            // For a lying or sloping face, U starts from the preferred direction, else the longest
            // straight edge, else world X, and is projected onto the face plane.
            var dir = direccionPreferida ?? LadoMayor(c) ?? XYZ.BasisX;
            var ux = dir - n * dir.DotProduct(n);
            // If that direction is parallel to N its projection vanishes, so world X projected
            // onto the plane is tried next; a frame is refused only when both vanish.
            if (ux.GetLength() < 1e-6)
                ux = XYZ.BasisX - n * n.X;
            if (ux.GetLength() < 1e-6) return null;
            ux = ux.Normalize();

            // With |n.Z| between 0.5 and 0.985 (a slope steeper than about 10 degrees) and no
            // preferred direction, U becomes Z × N, which lies on the face and is horizontal. A
            // preferred direction always overrides this.
            if (Math.Abs(n.Z) < 0.985 && direccionPreferida == null)
            {
                // una cara inclinada: U queda horizontal sobre la cara.
                var horiz = XYZ.BasisZ.CrossProduct(n);
                if (horiz.GetLength() > 1e-6) ux = horiz.Normalize();
            }
            // V = N × U completes the frame, so U × V = N holds in both branches.
            var vy = n.CrossProduct(ux).Normalize();
            return new Marco(centro, ux, vy, n);
        }

        private static XYZ LadoMayor(EncofraCara c)
        {
            // best stays null when the face has no straight edge or reading its edges fails, and
            // MarcoDe then falls back to world X.
            XYZ best = null;
            var len = 0.0;
            try
            {
                foreach (EdgeArray loop in c.Cara.EdgeLoops)
                    foreach (Edge e in loop)
                    {
                        var cur = e.AsCurve();
                        if (!(cur is Line l)) continue;
                        // Only a strictly longer line replaces the current one, so among edges of
                        // equal length the first one found wins.
                        if (l.Length <= len) continue;
                        len = l.Length;
                        // Edge directions are in the face's own coordinates, so they are carried
                        // through AMundo when it exists, to match the world normal that MarcoDe
                        // uses.
                        best = c.AMundo != null ? c.AMundo.OfVector(l.Direction) : l.Direction;
                    }
            }
            catch (Exception ex) { ErrorLogger.LogException("EncofraMetal", "CarasMetal.LadoMayor", ex); }
            return best;
        }

        // --------------------------------------------------------- la huella 2D
        /// <summary>
        /// La huella de una cara en su plano.  Con obstáculos, se resta de la piel de la
        /// cara lo que ocupan las otras piezas y queda solo el frente libre.
        /// </summary>
        public static Region2D RegionDe(
            EncofraCara c,
            Marco m,
            IReadOnlyList<EncofraObstaculo> obstaculos,
            double espesor = 0.020,
            ICollection<EncofraObstaculo> tocados = null)
        {
            // Without obstacles the result is just the projected outline; espesor and tocados play
            // no part on this path.
            if (obstaculos == null)
                return Proyectar(Bucles(c.Cara, c.AMundo), m);

            Solid neto;
            try
            {
                // The skin thickness is converted from metres before building the solid, and the
                // solid is moved through AMundo so it shares the frame's world coordinates.
                neto = EncofraCaraSolido.Construir(
                    c.Cara, c.SolidoAnfitrion, espesor * 3.280839895013123, ElementId.InvalidElementId);
                if (neto != null && c.AMundo != null)
                    neto = SolidUtils.CreateTransformed(neto, c.AMundo);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("EncofraMetal", "CarasMetal.RegionDe", ex);
                neto = null;
            }
            // This key lets Restar recognise the host element among the obstacles and skip it.
            string clave = EncofraObstaculos.ClaveDe(c.VinculoId, c.Anfitrion.Id);

            // el sólido de la cara, o —si el motor no lo produce— la huella extruida
            // un espesor según N.
            var brutos = new List<Solid>();
            if (neto != null)
                brutos.Add(neto);
            else
            {
                // Fallback when no skin solid is produced: the projected outline is extruded
                // espesor along N. An empty outline is returned as it is.
                var hueco = Proyectar(Bucles(c.Cara, c.AMundo), m);
                if (hueco.Vacia) return hueco;
                var piel = Extruir(hueco.Bucles, m, espesor);
                if (piel != null) brutos.Add(piel);
                else
                {
                    // If the whole outline cannot be extruded, each cell of the region
                    // is extruded on its own, so that part of the face can still get a
                    // skin.
                    foreach (var cel in hueco.Celdas(true))
                    {
                        // la celda real si la hay: la aproximación rectangular corta
                        // tangente a los huecos circulares.
                        var contorno = cel.Rectangular || cel.Contorno == null
                            ? new List<Point2D>
                            {
                                new Point2D(cel.MinU, cel.MinV), new Point2D(cel.MaxU, cel.MinV),
                                new Point2D(cel.MaxU, cel.MaxV), new Point2D(cel.MinU, cel.MaxV),
                            }
                            : cel.Contorno;
                        var ext = Extruir(new[] { contorno }, m, espesor);
                        if (ext != null) brutos.Add(ext);
                    }
                }
                // Nothing could be extruded, so the uncut outline is returned.
                if (brutos.Count == 0) return hueco;
            }

            // la silueta válida es el FRENTE de cada bruto, no su cara trasera o superior.
            var bucles = new List<List<XYZ>>();
            foreach (var bruto in brutos)
            {
                // el fondo del sólido DE VERDAD: la cara plana más profunda de la
                // piel, que también da la profundidad del módulo.
                double? fondo = Fondo(bruto, m);
                // When the skin has no face looking along N, its depth is taken to be espesor.
                double prof = fondo ?? espesor;

                // A failed subtraction or a skin that is fully consumed adds nothing to the
                // region.
                var neto2 = Restar(bruto, obstaculos, clave, m, espesor, tocados);
                if (neto2 == null) continue;
                if (neto2.Volume <= 1e-9) continue;

                // Leftovers are filtered down to pieces that still span the full depth only when a
                // cut actually removed volume; an untouched skin is used whole.
                var huecos = neto2.Volume < bruto.Volume - 1e-9
                    ? PasaElFondo(neto2, m, prof)
                    : new List<Solid> { neto2 };
                bucles.AddRange(Frente(huecos, m));
            }
            // An empty region is returned when every skin was consumed, unlike the fallback path,
            // which returns the uncut outline when nothing could be built.
            return bucles.Count == 0
                ? new Region2D()
                : Proyectar(bucles, m);
        }

        /// <summary>los contornos de las caras planas que miran contra N sobre el plano del marco.</summary>
        private static List<List<XYZ>> Frente(IEnumerable<Solid> solidos, Marco m)
        {
            var bucles = new List<List<XYZ>>();
            foreach (var s in solidos)
                foreach (Face f in s.Faces)
                {
                    if (!(f is PlanarFace pf)) continue;
                    // A face is kept when its normal is within about 2.6 degrees of -N and it lies
                    // within 0.01 model units of the frame plane. This is the skin face resting on
                    // that plane, not its back or its sides.
                    if (pf.FaceNormal.DotProduct(m.N) > -0.999) continue;
                    if (Math.Abs((pf.Origin - m.Origen).DotProduct(m.N)) > 0.01) continue;
                    // No transform is passed because these solid faces are already in the frame's
                    // world space.
                    bucles.AddRange(Bucles(pf, null));
                }
            return bucles;
        }

        /// <summary>la profundidad, en metros, de la cara plana más honda que mira según N.</summary>
        private static double? Fondo(Solid piel, Marco m)
        {
            double? fondo = null;
            foreach (Face f in piel.Faces)
            {
                if (!(f is PlanarFace pf) || pf.FaceNormal.DotProduct(m.N) <= 0.999) continue;
                // The distance along N from the frame origin is converted back to metres, and the
                // largest value among the faces that look along N is kept. The result is null when
                // no face looks along N.
                double d = (pf.Origin - m.Origen).DotProduct(m.N) / 3.280839895013123;
                if (!fondo.HasValue || d > fondo.Value) fondo = d;
            }
            return fondo;
        }

        /// <summary>solo cuenta lo que atraviesa la piel entera: las partes del sólido que
        /// llegan hasta el fondo.</summary>
        private static List<Solid> PasaElFondo(Solid neto, Marco m, double espesor)
        {
            var vaciadas = new List<Solid>();
            var fondos = new List<PlanarFace>();
            // Bottom faces look along N and sit at the given depth within 2 mm. If there are none,
            // the empty list is returned, and this skin then contributes no outline.
            foreach (Face f in neto.Faces)
                if (f is PlanarFace pf && pf.FaceNormal.DotProduct(m.N) > 0.999 &&
                    Math.Abs((pf.Origin - m.Origen).DotProduct(m.N) / 3.280839895013123 - espesor) < 0.002)
                    fondos.Add(pf);
            if (fondos.Count == 0) return vaciadas;
            try
            {
                foreach (var pf in fondos)
                {
                    // Each bottom loop is pushed 1 mm past the bottom and extruded back against N
                    // for espesor + 2 mm. With espesor 0.02 the prism runs from depth 0.021 to
                    // -0.001, covering the whole skin with a millimetre to spare. Intersecting it
                    // with the net solid keeps only the material that lies directly over that
                    // bottom face.
                    var loops = pf.GetEdgesAsCurveLoops().Select(l =>
                        CurveLoop.CreateViaTransform(l,
                            Transform.CreateTranslation(m.N * 0.001 * 3.280839895013123))).ToList();
                    var ext = GeometryCreationUtilities.CreateExtrusionGeometry(
                        loops, -m.N, (espesor + 0.002) * 3.280839895013123);
                    var r = BooleanOperationsUtils.ExecuteBooleanOperation(
                        neto, ext, BooleanOperationsType.Intersect);
                    if (r != null && r.Volume > 1e-9) vaciadas.Add(r);
                }
                return vaciadas;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("EncofraMetal", "CarasMetal.PasaElFondo", ex);
                // If the Boolean step fails, the net solid is kept whole instead of being dropped.
                return new List<Solid> { neto };
            }
        }

        /// <summary>
        /// La huella que ya cubren otros sólidos: se resta de la región.
        /// </summary>
        public static Region2D Quitar(
            Region2D r, Marco m, IReadOnlyList<Solid> cortes, double espesor)
        {
            // With nothing to cut, the same region instance is returned.
            if (r.Vacia || cortes.Count == 0) return r;

            // The region is rebuilt as a skin along N, each cutter is subtracted in turn, and the
            // front face of what remains is projected again.
            var basico = Extruir(r.Bucles, m, espesor);
            if (basico == null) return r;

            foreach (var toma in cortes)
            {
                var neto = Diferencia(basico, toma);
                // A failed subtraction discards every cut made so far and returns the original
                // region.
                if (neto == null) return r;
                basico = neto;
                // Once the skin is used up, the remaining cutters are not tried.
                if (basico.Volume <= 1e-9) return new Region2D();
            }
            var bucles = Frente(new[] { basico }, m);
            return bucles.Count == 0 ? new Region2D() : Proyectar(bucles, m);
        }

        private static Solid Extruir(IEnumerable<IReadOnlyList<Point2D>> bucles, Marco m, double espesor)
        {
            try
            {
                var curveLoops = new List<CurveLoop>();
                foreach (var bucle in bucles)
                {
                    var curvas = new List<Curve>();
                    for (int i = 0; i < bucle.Count; i++)
                    {
                        // Points are placed on the frame plane at depth 0, and the modulo joins
                        // the last point back to the first.
                        var a = m.P(bucle[i], 0);
                        var b = m.P(bucle[(i + 1) % bucle.Count], 0);
                        // Edges shorter than 0.003 model units are left out, and a loop left with
                        // fewer than three edges is dropped.
                        if (a.DistanceTo(b) < 0.003) continue;
                        curvas.Add(Line.CreateBound(a, b));
                    }
                    if (curvas.Count < 3) continue;
                    curveLoops.Add(CurveLoop.Create(curvas));
                }
                if (curveLoops.Count == 0) return null;
                // The extrusion runs along +N from the face plane. That is why Frente looks for
                // the face with normal -N on the plane, and Fondo for faces with normal +N at
                // depth.
                return GeometryCreationUtilities.CreateExtrusionGeometry(
                    curveLoops, m.N, espesor * 3.280839895013123);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("EncofraMetal", "CarasMetal.Extruir", ex);
                return null;
            }
        }

        // --------------------------------------------------------------- obstáculos
        /// <summary>
        /// El sólido neto: el encofrado menos las piezas que ya ocupan esa franja.
        /// Se ignoran el propio anfitrión y los encofrados.
        /// Las cajas de admisión (AABB) se usan para descartar rápido.
        /// </summary>
        public static Solid Restar(
            Solid bruto,
            IReadOnlyList<EncofraObstaculo> obstaculos,
            string claveAnfitrion,
            Marco? marco = null,
            double espesor = 0.02,
            ICollection<EncofraObstaculo> tocados = null)
        {
            // caja is the box of the current net solid and is recomputed after every cut that
            // removes volume, so later obstacles are tested against the trimmed skin. A null box
            // stops the loop and returns the solid as it stands.
            var neto = bruto;
            var caja = EncofraObstaculos.CajaDe(neto);
            foreach (var o in obstaculos)
            {
                if (caja == null) break;
                // Formwork obstacles and the host itself, matched by exact ordinal key, never cut
                // the skin.
                if (o.EsEncofrado || string.Equals(o.Clave, claveAnfitrion, StringComparison.Ordinal))
                    continue;
                // Boxes that do not meet within a 0.01 tolerance are rejected before any Boolean
                // work is done.
                if (!EncofraObstaculos.SeCruzan(caja, o.Caja, 0.01)) continue;

                // The direct difference is tried first; the shifted or boxed fallback is used only
                // when it returns null and a frame was supplied.
                var r = Diferencia(neto, o.Solido) ?? (marco.HasValue
                    ? DiferenciaRespaldo(neto, o.Solido, marco.Value, espesor)
                    : null);
                if (r == null) continue;
                // An obstacle is added to tocados only when it actually removed volume, so
                // obstacles that merely touch the skin, or whose cut failed, are not recorded.
                if (r.Volume < neto.Volume - 1e-9)
                {
                    neto = r;
                    caja = EncofraObstaculos.CajaDe(neto);
                    tocados?.Add(o);
                }
                if (neto.Volume <= 1e-9) break;
            }
            return neto;
        }

        public static Solid Diferencia(Solid a, Solid b)
        {
            try
            {
                return BooleanOperationsUtils.ExecuteBooleanOperation(a, b, BooleanOperationsType.Difference);
            }
            catch (Exception)
            {
                // caras que coinciden exactamente hacen fallar al motor: se agranda
                // un milímetro lo que se va a restar.
                try
                {
                    // The retry scales b about its centroid by 1 + 0.001/size, where size is its
                    // bounding diagonal, so the diagonal grows by exactly 0.001 model units. A
                    // diagonal of 2 gives a factor of 1.0005.
                    var bb = b.GetBoundingBox();
                    double size = (bb.Max - bb.Min).GetLength();
                    if (size <= 1e-6) return null;
                    var centro = b.ComputeCentroid();
                    // Read from right to left, the transform moves the centroid to the origin,
                    // scales, and moves it back, so b grows in place instead of sliding away.
                    var t = Transform.CreateTranslation(centro)
                        .Multiply(Transform.Identity.ScaleBasis(1.0 + 0.001 / size))
                        .Multiply(Transform.CreateTranslation(-centro));
                    return BooleanOperationsUtils.ExecuteBooleanOperation(
                        a, SolidUtils.CreateTransformed(b, t), BooleanOperationsType.Difference);
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException("EncofraMetal", "CarasMetal.Diferencia", ex);
                    return null;
                }
            }
        }

        /// <summary>
        /// Cuando un obstáculo empieza justo en la cara, la diferencia directa no corta nada.
        /// El respaldo corre el obstáculo un milímetro contra N; si así tampoco sale, se resta
        /// la caja del obstáculo en el marco local.
        /// </summary>
        private static Solid DiferenciaRespaldo(
            Solid a, Solid obstaculo, Marco m, double espesor)
        {
            try
            {
                // First fallback: the obstacle is moved 1 mm against N, so an obstacle that only
                // meets the face plane now overlaps the skin.
                var corrido = SolidUtils.CreateTransformed(
                    obstaculo, Transform.CreateTranslation(-m.N * 0.001 * 3.280839895013123));
                var res = BooleanOperationsUtils.ExecuteBooleanOperation(
                    a, corrido, BooleanOperationsType.Difference);
                if (res != null) return res;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("EncofraMetal", "CarasMetal.DiferenciaRespaldo.corrido", ex);
            }

            try
            {
                // Second fallback: the obstacle's extent in frame coordinates is measured from its
                // tessellated edge points. These local values are compared in metres, and the
                // obstacle's volume is converted to cubic metres to match them.
                double minU = double.MaxValue, minV = double.MaxValue, minN = double.MaxValue;
                double maxU = double.MinValue, maxV = double.MinValue, maxN = double.MinValue;
                foreach (Edge edge in obstaculo.Edges)
                    foreach (XYZ q in edge.Tessellate())
                    {
                        var (su, sv, sn) = m.Local(q);
                        minU = Math.Min(minU, su); maxU = Math.Max(maxU, su);
                        minV = Math.Min(minV, sv); maxV = Math.Max(maxV, sv);
                        minN = Math.Min(minN, sn); maxN = Math.Max(maxN, sn);
                    }
                // solo si el obstáculo llena su caja casi entera; si no, la caja
                // invadiría el muro.
                double volCaja = (maxU - minU) * (maxV - minV) * (maxN - minN);
                double vol = obstaculo.Volume / Math.Pow(3.280839895013123, 3);
                // If the obstacle fills less than 97% of its local box, the box would remove
                // material the obstacle does not occupy, so no cut is made.
                if (volCaja <= 1e-9 || vol < 0.97 * volCaja) return null;
                // The box is widened 1 mm in U and V. In depth it starts 10 mm before whichever is
                // nearer, the face plane or the obstacle's near side. It ends 10 mm past the skin
                // if the obstacle reaches the skin's full thickness, otherwise at the obstacle's
                // far side. With minN 0.005, maxN 0.03 and espesor 0.02, it spans -0.010 to 0.030.
                var caja = GeometriaMetal.Caja(m,
                    minU - 0.001, maxU + 0.001, minV - 0.001, maxV + 0.001,
                    Math.Min(minN, 0) - 0.010,
                    maxN >= espesor - 0.0001 ? espesor + 0.010 : maxN, ElementId.InvalidElementId);
                return caja == null ? null
                    : BooleanOperationsUtils.ExecuteBooleanOperation(
                        a, caja, BooleanOperationsType.Difference);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("EncofraMetal", "CarasMetal.DiferenciaRespaldo.caja", ex);
                return null;
            }
        }

        /// <summary>si la intersección de dos sólidos es no vacía, las piezas chocan.</summary>
        public static bool Choca(Solid a, Solid b)
        {
            try
            {
                var u = BooleanOperationsUtils.ExecuteBooleanOperation(a, b, BooleanOperationsType.Intersect);
                // Only an overlap above 1e-6 counts as a clash, so faces that just touch do not.
                // An engine failure is logged and reported as no clash, as Penetra in MotorMetal
                // does: it happens most with coincident faces, that is with pieces that only touch.
                return u != null && u.Volume > 1e-6;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("EncofraMetal", "CarasMetal.Choca", ex);
                return false;
            }
        }

        private static List<List<XYZ>> Bucles(Face cara, Transform aMundo)
        {
            var bucles = new List<List<XYZ>>();
            try
            {
                foreach (CurveLoop loop in cara.GetEdgesAsCurveLoops())
                {
                    var pts = new List<XYZ>();
                    foreach (Curve cur in loop)
                    {
                        // The last tessellated point of each curve repeats the first point of the
                        // next one, so it is dropped to avoid doubled vertices.
                        foreach (XYZ p in cur.Tessellate().Take(cur.Tessellate().Count - 1))
                            pts.Add(aMundo != null ? aMundo.OfPoint(p) : p);
                    }
                    if (pts.Count >= 3) bucles.Add(pts);
                }
            }
            catch (Exception ex)
            {
                // On failure, the loops gathered before the error are still returned.
                ErrorLogger.LogException("EncofraMetal", "CarasMetal.Bucles", ex);
            }
            return bucles;
        }

        private static Region2D Proyectar(List<List<XYZ>> bucles, Marco m)
        {
            var r = new Region2D();
            foreach (var b in bucles)
                r.Agregar(b.Select(p =>
                {
                    // Depth along N is discarded; only the (U, V) coordinates in the frame are
                    // kept, and these then pass through Normalizar.
                    var (u, v, _) = m.Local(p);
                    return new Point2D(u, v);
                }));
            r.Normalizar();

            // los vértices se redondean al milímetro y los tramos casi horizontales o
            // verticales se enderezan sobre esa rejilla: un desvío de unos pocos
            // milímetros no debe arrancar un panel de pocos milímetros de ancho.
            var normalizado = new Region2D();
            const double TAN = 0.0175;   // ≈1° de apartamiento de la horizontal/vertical
            foreach (var b in r.Bucles)
            {
                int nPts = b.Count;
                var nuevo = new List<Point2D>(nPts);
                // For each vertex, both adjacent edges are checked. An edge within about 1 degree
                // of vertical and longer than 1 mm fixes U, and a near-horizontal edge fixes V.
                // Upward vertical edges take the floor of the smaller U and downward ones the
                // ceiling of the larger; rightward horizontal edges take the ceiling of the larger
                // V and leftward ones the floor of the smaller.
                for (int i = 0; i < nPts; i++)
                {
                    var prev = b[(i + nPts - 1) % nPts];
                    var cur = b[i];
                    var next = b[(i + 1) % nPts];
                    double u = Math.Round(cur.X, 3), v = Math.Round(cur.Y, 3);
                    bool platU = false, platV = false;
                    foreach (var (a, c) in new[] { (prev, cur), (cur, next) })
                    {
                        double du = c.X - a.X, dv = c.Y - a.Y;
                        if (Math.Abs(du) <= TAN * Math.Abs(dv) && Math.Abs(dv) > 0.001)
                        {
                            // Both ends of one edge get the same value: for (1.0004, 0) to
                            // (1.0012, 2), du = 0.0008 ≤ 0.0175 · 2 and dv > 0, so U =
                            // Abajo(1.0004) = 1.000 at both ends. When both neighbouring edges are
                            // vertical, the second edge decides whether min or max is taken.
                            double qu = dv > 0 ? Abajo(Math.Min(a.X, c.X)) : Arriba(Math.Max(a.X, c.X));
                            u = platU ? (dv > 0 ? Math.Min(u, qu) : Math.Max(u, qu)) : qu;
                            platU = true;
                        }
                        else if (Math.Abs(dv) <= TAN * Math.Abs(du) && Math.Abs(du) > 0.001)
                        {
                            double qv = du > 0 ? Arriba(Math.Max(a.Y, c.Y)) : Abajo(Math.Min(a.Y, c.Y));
                            v = platV ? (du > 0 ? Math.Max(v, qv) : Math.Min(v, qv)) : qv;
                            platV = true;
                        }
                    }
                    nuevo.Add(new Point2D(u, v));
                }
                normalizado.Agregar(nuevo);
            }
            // Snapping can make neighbouring vertices coincide or change a loop's shape, so the
            // result is normalized again.
            normalizado.Normalizar();
            return normalizado;
        }

        /// <summary>
        /// Floor and ceiling to the millimetre with a micrometre tolerance: Abajo(1.9999999) gives
        /// 2.000 rather than 1.999, and Arriba(1.0000001) gives 1.000.
        /// </summary>
        private static double Abajo(double x) => Math.Floor(x * 1000 + 0.001) / 1000;
        private static double Arriba(double x) => Math.Ceiling(x * 1000 - 0.001) / 1000;

        /// <summary>si el punto cae dentro de alguna pieza de hormigón.</summary>
        public static bool EnConcreto(XYZ p, IReadOnlyList<EncofraObstaculo> obstaculos,
            IEnumerable<Solid> propios)
        {
            // The element's own solids are checked first. Obstacles are then tested against their
            // box, inclusive at its faces, and only a point inside the box is tested against the
            // solid itself. Formwork obstacles never count as concrete.
            foreach (var s in propios)
                if (EncofraCaraSolido.Dentro(s, p)) return true;
            foreach (var o in obstaculos)
            {
                if (o.EsEncofrado) continue;
                var c = o.Caja;
                if (p.X < c.Min.X || p.Y < c.Min.Y || p.Z < c.Min.Z ||
                    p.X > c.Max.X || p.Y > c.Max.Y || p.Z > c.Max.Z) continue;
                if (EncofraCaraSolido.Dentro(o.Solido, p)) return true;
            }
            return false;
        }
    }
}
