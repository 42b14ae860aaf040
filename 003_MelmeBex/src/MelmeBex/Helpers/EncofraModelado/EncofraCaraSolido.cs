/*
 * Builds a solid formwork panel of thickness espesor on one face of a host solid. Construir picks
 * an outward normal, probing the host for curved faces. It then tries a planar extrusion, a
 * cylindrical ring sector and a triangulated offset shell, in that order, keeping the first that
 * succeeds. If the panel covers more than 5% of its own volume inside the host, the opposite side
 * is tried, and Despegar subtracts whatever still intrudes. Errors are logged through ErrorLogger
 * and turn into null or a fallback result rather than exceptions.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Diagnostics2;


namespace MelmeBex.Helpers.EncofraModelado
{
    public static class EncofraCaraSolido
    {
        /// <summary>
        /// Length tolerance for thickness, widening, vector lengths, degenerate triangles and empty
        /// angle or height ranges.
        /// </summary>
        private const double TOL = 1e-6;
        /// <summary>
        /// Smallest volume for a built or trimmed solid to count as a real result.
        /// </summary>
        private const double VOLUMEN_MIN = 1e-9;
        /// <summary>
        /// Level of detail passed to Triangulate for the mesh-based panel.
        /// </summary>
        private const double LOD_MALLA = 0.7;
        /// <summary>
        /// Offset of the probe points either side of the face in NormalExterior; Despegar also uses
        /// it as a 1% volume fraction.
        /// </summary>
        private const double SONDA = 0.01;
        /// <summary>
        /// Length of the probe segment cast from a point in Dentro.
        /// </summary>
        private const double TRAMO = 0.005;
        /// <summary>
        /// Fixed unit direction of the probe segment; only whether any part of it lies inside the
        /// solid matters.
        /// </summary>
        private static readonly XYZ RAYO = new XYZ(0.57735, 0.57736, 0.57734).Normalize();

        /// <summary>Normal explícita (cara plana) o computada en (u,v) y orientada hacia fuera del anfitrión.</summary>
        public static XYZ NormalExterior(Face cara, Solid anfitrion)
        {
            // Planar faces return FaceNormal with no probing; Construir's overlap test still
            // catches a panel that ends up inside the host.
            if (cara is PlanarFace planar) return planar.FaceNormal.Normalize();

            // Curved faces are sampled at a single interior UV point, so the side chosen holds for
            // the whole face only if the face does not fold over.
            var uv = CentroUV(cara);
            XYZ n;
            // If the normal cannot be computed, vertical up is returned.
            try { n = cara.ComputeNormal(uv).Normalize(); }
            catch (Exception) { return XYZ.BasisZ; }

            if (anfitrion != null)
            {
                try
                {
                    var punto = cara.Evaluate(uv);
                    // Flips only when the point just ahead is inside the host and the point just
                    // behind is not; if both or neither test inside (thin host, point at an edge),
                    // n is kept as computed.
                    if (Dentro(anfitrion, punto + n * SONDA) && !Dentro(anfitrion, punto - n * SONDA))
                        n = n.Negate();
                }
                catch (Exception ex) { ErrorLogger.LogException("EncofraModelado", "EncofraCaraSolido.NormalExterior", ex); }
            }
            return n;
        }

        /// <summary>
        /// Tests inside-ness by intersecting a segment TRAMO long, starting at the point and
        /// running along RAYO, with the solid, and asking for the parts inside. Any exception
        /// counts as outside.
        /// </summary>
        public static bool Dentro(Solid solido, XYZ punto)
        {
            try
            {
                var r = solido.IntersectWithCurve(Line.CreateBound(punto, punto + RAYO * TRAMO),
                                                  new SolidCurveIntersectionOptions { ResultType = SolidCurveIntersectionMode.CurveSegmentsInside });
                return r != null && r.SegmentCount > 0;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Sums the cross products of the triangles, which weights each triangle by its area. For
        /// example, two equal triangles tilted ±30° about Z give a sum along Z. The sum is turned
        /// to agree with NormalExterior. Planar faces and sums shorter than TOL fall back to the
        /// point normal, such as a closed cylinder whose triangle normals cancel.
        /// </summary>
        public static XYZ NormalMedia(Face cara, Solid anfitrion)
        {
            var nPuntual = NormalExterior(cara, anfitrion);
            if (cara is PlanarFace) return nPuntual;
            try
            {
                var mesh = cara.Triangulate(0.2);
                var acum = XYZ.Zero;
                for (int i = 0; i < mesh.NumTriangles; i++)
                {
                    var t = mesh.get_Triangle(i);
                    var p0 = t.get_Vertex(0); var p1 = t.get_Vertex(1); var p2 = t.get_Vertex(2);
                    acum += (p1 - p0).CrossProduct(p2 - p0);
                }
                if (acum.GetLength() > TOL)
                {
                    var n = acum.Normalize();
                    return n.DotProduct(nPuntual) < 0 ? n.Negate() : n;
                }
            }
            catch (Exception ex) { ErrorLogger.LogException("EncofraModelado", "EncofraCaraSolido.NormalMedia", ex); }
            return nPuntual;
        }

        /// <summary>
        /// Same as the overload below with no widening.
        /// </summary>
        public static Solid Construir(Face cara, Solid anfitrion, double espesor, ElementId materialId) => Construir(cara, anfitrion, espesor, materialId, 0);

        /// <summary>El panel sale de la cara, no del anfitrión.</summary>
        public static Solid Construir(Face cara, Solid anfitrion, double espesor, ElementId materialId, double ensanche)
        {
            // A null face or a thickness at or below TOL yields null.
            if (cara == null || espesor <= TOL) return null;
            var normal = NormalExterior(cara, anfitrion);
            var panel = PorCualquierVia(cara, normal, espesor, materialId, ensanche);
            if (panel == null || panel.Volume <= VOLUMEN_MIN) return null;

            // An overlap over 5% of the panel's volume is taken to mean the normal pointed into
            // the host, so the panel is rebuilt on the other side.
            if (anfitrion != null && Solapa(panel, anfitrion))
            {
                var opuesto = PorCualquierVia(cara, normal.Negate(), espesor, materialId, ensanche);
                // The opposite panel is kept only if it is a real solid and does not overlap the
                // host itself. Otherwise the first panel goes on to Despegar for trimming.
                if (opuesto != null && opuesto.Volume > VOLUMEN_MIN && !Solapa(opuesto, anfitrion)) return Despegar(opuesto, anfitrion);
            }
            return Despegar(panel, anfitrion);
        }

        /// <summary>
        /// Each builder returns null when the face is not its kind or it fails, so the mesh builder
        /// is the catch-all. It takes no ensanche.
        /// </summary>
        private static Solid PorCualquierVia(Face cara, XYZ dir, double espesor, ElementId materialId, double ensanche) => ConstruirPlana(cara, dir, espesor, materialId, ensanche) ?? ConstruirCilindrica(cara, dir, espesor, materialId, ensanche) ?? ConstruirPorMalla(cara, dir, espesor, materialId);

        /// <summary>
        /// Trims the part of the panel that lies inside the host. With no host, the panel is
        /// returned unchanged.
        /// </summary>
        private static Solid Despegar(Solid panel, Solid anfitrion)
        {
            if (anfitrion == null) return panel;
            try
            {
                var invasion = BooleanOperationsUtils.ExecuteBooleanOperation(panel, anfitrion, BooleanOperationsType.Intersect);
                // An intrusion under 1% of the panel's volume is left alone, so a panel that only
                // touches the host keeps its shape.
                if (invasion == null || invasion.Volume <= panel.Volume * SONDA) return panel;
                var salida = BooleanOperationsUtils.ExecuteBooleanOperation(panel, anfitrion, BooleanOperationsType.Difference);
                // The trimmed shape is kept only if over 20% of the panel survives. For example, a
                // 10 ft³ panel with 9 ft³ inside leaves 1 ft³, below the 2 ft³ bar, so the
                // untrimmed panel is returned.
                return salida != null && salida.Volume > panel.Volume * 0.2 ? salida : panel;
            }
            catch (Exception ex) { ErrorLogger.LogException("EncofraModelado", "EncofraCaraSolido.Despegar", ex); return panel; }
        }

        /// <summary>
        /// The overlap is measured against a's volume only, so Solapa(a, b) and Solapa(b, a) can
        /// differ. A failed boolean counts as no overlap.
        /// </summary>
        private static bool Solapa(Solid a, Solid b)
        {
            try
            {
                var r = BooleanOperationsUtils.ExecuteBooleanOperation(a, b, BooleanOperationsType.Intersect);
                return r != null && r.Volume > a.Volume * 0.05;
            }
            catch (Exception) { return false; }
        }

        private static Solid ConstruirPlana(Face cara, XYZ dir, double espesor, ElementId materialId, double ensanche)
        {
            if (!(cara is PlanarFace planar)) return null;
            try
            {
                // Only loops[0] is widened; the other loops are extruded as they are, so inner
                // openings keep their size.
                var loops = planar.GetEdgesAsCurveLoops();
                if (loops == null || loops.Count == 0) return null;
                // The exact extrusion is built first. It is both the fallback result and the
                // height reference for the widened panel.
                var solido = Extruir(loops, dir, espesor, materialId);
                if (ensanche > TOL)
                {
                    // The offset is taken in the face plane about FaceNormal, even when dir is its
                    // negation, so widening does not depend on the side the panel grows to.
                    var ensanchado = Ensanchar(loops[0], planar.FaceNormal, ensanche);
                    if (ensanchado != null)
                    {
                        var lazos = new List<CurveLoop> { ensanchado };
                        for (int i = 1; i < loops.Count; i++) lazos.Add(loops[i]);
                        var amplio = Extruir(lazos, dir, espesor, materialId);
                        // The widened panel is cut to the exact panel's Z range. If widening or
                        // cutting yields null, the exact panel is returned.
                        var acotado = AcotarEnAltura(amplio, solido);
                        if (acotado != null) return acotado;
                    }
                }
                return solido;
            }
            catch (Exception ex) { ErrorLogger.LogException("EncofraModelado", "EncofraCaraSolido.ConstruirPlana", ex); return null; }
        }

        /// <summary>El huelgo del ensanche no puede mandar sobre la altura fijada por la cara.</summary>
        private static Solid AcotarEnAltura(Solid ampliado, Solid exacto)
        {
            // With either input missing, the widened solid is passed back as is, which may be
            // null.
            if (ampliado == null || exacto == null) return ampliado;
            try
            {
                // The Z range comes from the exact panel and the X/Y range from the widened one,
                // so the window limits height only.
                double zMin = double.MaxValue, zMax = double.MinValue, xMin = double.MaxValue, xMax = double.MinValue, yMin = double.MaxValue, yMax = double.MinValue;
                foreach (Edge arista in exacto.Edges)
                    foreach (XYZ p in arista.Tessellate()) { if (p.Z < zMin) zMin = p.Z; if (p.Z > zMax) zMax = p.Z; }
                foreach (Edge arista in ampliado.Edges)
                    foreach (XYZ p in arista.Tessellate()) { if (p.X < xMin) xMin = p.X; if (p.X > xMax) xMax = p.X; if (p.Y < yMin) yMin = p.Y; if (p.Y > yMax) yMax = p.Y; }
                // A panel with no vertical extent, such as one on a horizontal face, is returned
                // unclipped, because a zero-height window cannot be extruded.
                if (zMax - zMin <= TOL) return ampliado;
                // The window's footprint is padded by 1 unit on every side of the widened X/Y
                // extent. For example, x from 0 to 10 gives a box from −1 to 11, so the
                // intersection cuts only above and below.
                var caja = CurveLoop.Create(new List<Curve>
                {
                    Line.CreateBound(new XYZ(xMin - 1, yMin - 1, zMin), new XYZ(xMax + 1, yMin - 1, zMin)),
                    Line.CreateBound(new XYZ(xMax + 1, yMin - 1, zMin), new XYZ(xMax + 1, yMax + 1, zMin)),
                    Line.CreateBound(new XYZ(xMax + 1, yMax + 1, zMin), new XYZ(xMin - 1, yMax + 1, zMin)),
                    Line.CreateBound(new XYZ(xMin - 1, yMax + 1, zMin), new XYZ(xMin - 1, yMin - 1, zMin)),
                });
                // The box is extruded upward from zMin by the exact panel's height.
                var ventana = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { caja }, XYZ.BasisZ, zMax - zMin);
                if (ventana == null) return ampliado;
                var acotado = BooleanOperationsUtils.ExecuteBooleanOperation(ampliado, ventana, BooleanOperationsType.Intersect);
                // An empty or failed intersection keeps the widened solid unclipped.
                return acotado != null && acotado.Volume > VOLUMEN_MIN ? acotado : ampliado;
            }
            catch (Exception ex) { ErrorLogger.LogException("EncofraModelado", "EncofraCaraSolido.AcotarEnAltura", ex); return ampliado; }
        }

        /// <summary>Desplaza el lazo hacia fuera y confirma el sentido comprobando que aumenta su huella.</summary>
        public static CurveLoop Ensanchar(CurveLoop loop, XYZ normal, double distancia)
        {
            try
            {
                // Which offset sign enlarges a loop depends on the loop's winding relative to
                // normal, so both signs are tried and the one whose bounding diagonal grows is
                // taken. For example, a 4×3 rectangle (diagonal 5) offset outward by 0.5 becomes
                // 5×4, with diagonal about 6.40.
                double diagonal = Diagonal(loop);
                var desplazado = CurveLoop.CreateViaOffset(loop, distancia, normal);
                if (desplazado != null && Diagonal(desplazado) > diagonal) return desplazado;
                var opuesto = CurveLoop.CreateViaOffset(loop, -distancia, normal);
                if (opuesto != null && Diagonal(opuesto) > diagonal) return opuesto;
            }
            catch (Exception ex) { ErrorLogger.LogException("EncofraModelado", "EncofraCaraSolido.Ensanchar", ex); }
            // Null when neither offset grows the loop or both throw; the caller then keeps the
            // unwidened outline.
            return null;
        }

        /// <summary>
        /// Length of the diagonal of the axis-aligned box around the loop's tessellated points; an
        /// empty loop gives 0.
        /// </summary>
        private static double Diagonal(CurveLoop loop)
        {
            double xMin = double.MaxValue, yMin = double.MaxValue, zMin = double.MaxValue, xMax = double.MinValue, yMax = double.MinValue, zMax = double.MinValue; bool hay = false;
            foreach (Curve c in loop)
                foreach (XYZ p in c.Tessellate()) { hay = true; if (p.X < xMin) xMin = p.X; if (p.Y < yMin) yMin = p.Y; if (p.Z < zMin) zMin = p.Z; if (p.X > xMax) xMax = p.X; if (p.Y > yMax) yMax = p.Y; if (p.Z > zMax) zMax = p.Z; }
            return hay ? new XYZ(xMax - xMin, yMax - yMin, zMax - zMin).GetLength() : 0;
        }

        /// <summary>
        /// Builds the panel as a ring sector: an annulus, or an annular sector, in the plane of the
        /// radius vectors, extruded along the axis.
        /// </summary>
        private static Solid ConstruirCilindrica(Face cara, XYZ nOut, double espesor, ElementId materialId, double ensanche)
        {
            if (!(cara is CylindricalFace cil)) return null;
            try
            {
                var eje = cil.Axis.Normalize();
                // The radius vectors at parameters 0 and 1 span the cross-section plane, and the
                // length of the first is taken as the radius.
                var radio0 = cil.get_Radius(0);
                var radio90 = cil.get_Radius(1);
                var maximo = radio0.GetLength();
                if (maximo <= TOL) return null;
                var x = radio0.Normalize();
                var y = radio90.Normalize();
                var caja = cara.GetBoundingBox();
                // The code treats U as the angle in radians and V as distance along the axis,
                // reading both ranges from the face's UV box.
                double theta0 = caja.Min.U, theta1 = caja.Max.U, v0 = caja.Min.V, v1 = caja.Max.V;
                if (theta1 - theta0 <= TOL || Math.Abs(v1 - v0) <= TOL) return null;
                // Only a partial cylinder is widened, by extending its angle range.
                bool parcial = theta1 - theta0 < 2 * Math.PI - 0.001;
                if (ensanche > TOL && parcial)
                {
                    // Converts arc length to angle. For example, ensanche 0.5 on radius 2 adds
                    // 0.25 rad at each end. A span that passes a full turn is clamped to a
                    // complete circle.
                    double extra = ensanche / maximo;
                    theta0 -= extra; theta1 += extra;
                    if (theta1 - theta0 > 2 * Math.PI) { theta0 = 0; theta1 = 2 * Math.PI; }
                }

                // The base and top centres come from the V range, so the extrusion runs from v0 to
                // v1 along the axis.
                var centro = cil.Origin + eje * v0;
                var fin = cil.Origin + eje * v1;
                var ejeExtrusion = fin - centro;
                double alto = ejeExtrusion.GetLength();
                if (alto <= TOL) return null;
                ejeExtrusion = ejeExtrusion.Normalize();

                double thetaMedia = (theta0 + theta1) / 2.0;
                var radialMedio = (x * Math.Cos(thetaMedia) + y * Math.Sin(thetaMedia)).Normalize();
                // The radial direction at mid-span is compared with the outward normal. If it
                // points outward, the panel sits outside the face; otherwise it sits inside. For
                // example, radius 2 and espesor 0.1 give 2 to 2.1 outward, or 1.9 to 2 inward.
                bool haciaFuera = radialMedio.DotProduct(nOut) >= 0;
                double radioInterior = haciaFuera ? maximo : maximo - espesor;
                double radioExterior = haciaFuera ? maximo + espesor : maximo;
                // An inward panel as thick as the radius or thicker cannot be built, so null.
                if (radioInterior <= TOL) return null;

                // A full ring is an outer circle and an inner circle, each made of two half arcs;
                // the inner loop forms the hole.
                bool completo = theta1 - theta0 >= 2 * Math.PI - 0.001;
                var loops = new List<CurveLoop>();
                if (completo)
                {
                    loops.Add(CurveLoop.Create(new List<Curve> { Arc.Create(centro, radioExterior, 0, Math.PI, x, y), Arc.Create(centro, radioExterior, Math.PI, 2 * Math.PI, x, y) }));
                    loops.Add(CurveLoop.Create(new List<Curve> { Arc.Create(centro, radioInterior, 0, Math.PI, x, y), Arc.Create(centro, radioInterior, Math.PI, 2 * Math.PI, x, y) }));
                }
                else
                {
                    // A partial sector is closed by going along the outer arc, down a radial line
                    // to the inner arc, back along the reversed inner arc, and up the other radial
                    // line.
                    var externo0 = x * Math.Cos(theta0) + y * Math.Sin(theta0);
                    var externo1 = x * Math.Cos(theta1) + y * Math.Sin(theta1);
                    var p00 = centro + externo0 * radioExterior;
                    var p01 = centro + externo1 * radioExterior;
                    var q00 = centro + externo0 * radioInterior;
                    var q01 = centro + externo1 * radioInterior;
                    loops.Add(CurveLoop.Create(new List<Curve> { Arc.Create(centro, radioExterior, theta0, theta1, x, y), Line.CreateBound(p01, q01), Arc.Create(centro, radioInterior, theta0, theta1, x, y).CreateReversed(), Line.CreateBound(q00, p00) }));
                }
                // Here espesor is radial and the height comes from the V range, so nOut only picks
                // the inner or outer side.
                return Extruir(loops, ejeExtrusion, alto, materialId);
            }
            catch (Exception ex) { ErrorLogger.LogException("EncofraModelado", "EncofraCaraSolido.ConstruirCilindrica", ex); return null; }
        }

        /// <summary>
        /// Triangulates the face and merges shared vertices. Each vertex is pushed along its
        /// averaged normal by espesor to make a second skin, and the mesh boundary is stitched with
        /// side walls into a closed solid.
        /// </summary>
        private static Solid ConstruirPorMalla(Face cara, XYZ nOut, double espesor, ElementId materialId)
        {
            try
            {
                var malla = cara.Triangulate(LOD_MALLA);
                if (malla == null || malla.NumTriangles == 0) return null;
                // Vertices are merged by coordinates rounded to 1e-6. For example, x values of
                // 1.0000004 and 0.9999996 both round to 1000000, so triangles that share a corner
                // share an index.
                var indices = new Dictionary<(long, long, long), int>();
                var vertices = new List<XYZ>();
                int Idx(XYZ p)
                {
                    var k = ((long)Math.Round(p.X * 1e6), (long)Math.Round(p.Y * 1e6), (long)Math.Round(p.Z * 1e6));
                    if (indices.TryGetValue(k, out int i)) return i;
                    i = vertices.Count; vertices.Add(p); indices[k] = i; return i;
                }

                var triangulos = new List<(int, int, int)>(malla.NumTriangles);
                var acumulada = XYZ.Zero;
                for (int t = 0; t < malla.NumTriangles; t++)
                {
                    var tri = malla.get_Triangle(t);
                    var p0 = tri.get_Vertex(0); var p1 = tri.get_Vertex(1); var p2 = tri.get_Vertex(2);
                    var areaX2 = (p1 - p0).CrossProduct(p2 - p0);
                    // Triangles with near-zero area, or whose corners merge together, are dropped.
                    if (areaX2.GetLength() <= TOL) continue;
                    int a = Idx(p0), b = Idx(p1), c = Idx(p2);
                    if (a == b || b == c || a == c) continue;
                    acumulada += areaX2;
                    triangulos.Add((a, b, c));
                }
                if (triangulos.Count == 0 || vertices.Count < 3) return null;

                int n = vertices.Count;
                var normalVertice = new XYZ[n];
                for (int i = 0; i < n; i++) normalVertice[i] = XYZ.Zero;
                // If the summed triangle normal opposes nOut, every triangle's second and third
                // corners are swapped, so all windings agree with the panel direction.
                if (acumulada.DotProduct(nOut) < 0)
                    for (int i = 0; i < triangulos.Count; i++) triangulos[i] = (triangulos[i].Item1, triangulos[i].Item3, triangulos[i].Item2);

                foreach (var (a, b, c) in triangulos)
                {
                    var areaX2 = (vertices[b] - vertices[a]).CrossProduct(vertices[c] - vertices[a]);
                    // Each vertex normal is the area-weighted sum of the normals of the triangles
                    // that use it.
                    normalVertice[a] += areaX2; normalVertice[b] += areaX2; normalVertice[c] += areaX2;
                }
                var inferior = new XYZ[n];
                for (int i = 0; i < n; i++)
                {
                    // A vertex whose summed normal cancels out uses nOut instead.
                    var nv = normalVertice[i].GetLength() > TOL ? normalVertice[i].Normalize() : nOut;
                    inferior[i] = vertices[i] + nv * espesor;
                }

                // Counts how many triangles use each undirected edge. Edges used once lie on the
                // mesh boundary and get side walls; edges shared by two do not.
                var bordes = new Dictionary<(int, int), int>();
                void Contar(int a, int b) { var k = a < b ? (a, b) : (b, a); bordes[k] = bordes.TryGetValue(k, out int v) ? v + 1 : 1; }
                foreach (var (a, b, c) in triangulos) { Contar(a, b); Contar(b, c); Contar(c, a); }

                var builder = new TessellatedShapeBuilder();
                builder.OpenConnectedFaceSet(true);
                foreach (var (a, b, c) in triangulos)
                {
                    // The offset skin keeps the triangle winding, while the original skin is wound
                    // a, c, b, so the two skins face opposite ways.
                    AgregarCara(builder, materialId, new[] { inferior[a], inferior[b], inferior[c] });
                    AgregarCara(builder, materialId, new[] { vertices[a], vertices[c], vertices[b] });
                }
                foreach (var (a, b, c) in triangulos)
                {
                    // Walls are added only on boundary edges, which AgregarLateral checks against
                    // the edge counts.
                    AgregarLateral(builder, materialId, bordes, vertices, inferior, a, b);
                    AgregarLateral(builder, materialId, bordes, vertices, inferior, b, c);
                    AgregarLateral(builder, materialId, bordes, vertices, inferior, c, a);
                }
                builder.CloseConnectedFaceSet();
                builder.Target = TessellatedShapeBuilderTarget.Solid;
                // Abort makes the build fail rather than return a non-solid result, so the method
                // then returns null.
                builder.Fallback = TessellatedShapeBuilderFallback.Abort;
                builder.Build();
                var resultado = builder.GetBuildResult();
                if (resultado == null) return null;
                foreach (GeometryObject g in resultado.GetGeometricalObjects())
                    if (g is Solid s && s.Volume > VOLUMEN_MIN) return s;
            }
            catch (Exception ex) { ErrorLogger.LogException("EncofraModelado", "EncofraCaraSolido.ConstruirPorMalla", ex); }
            return null;
        }

        /// <summary>
        /// Adds the two triangles of the quad between edge i–j on the original skin and the
        /// matching edge on the offset skin, but only when the edge is used by exactly one
        /// triangle.
        /// </summary>
        private static void AgregarLateral(TessellatedShapeBuilder builder, ElementId materialId, Dictionary<(int, int), int> bordes, IList<XYZ> v, XYZ[] w, int i, int j)
        {
            var k = i < j ? (i, j) : (j, i);
            if (!bordes.TryGetValue(k, out int n) || n != 1) return;
            AgregarCara(builder, materialId, new[] { v[i], v[j], w[j] });
            AgregarCara(builder, materialId, new[] { v[i], w[j], w[i] });
        }

        /// <summary>
        /// A face the builder rejects is logged and skipped, so the build goes on; the missing face
        /// may make the final Abort build fail.
        /// </summary>
        private static void AgregarCara(TessellatedShapeBuilder builder, ElementId materialId, XYZ[] puntos)
        {
            try { builder.AddFace(new TessellatedFace(puntos, materialId)); }
            catch (Exception ex) { ErrorLogger.LogException("EncofraModelado", "EncofraCaraSolido.AgregarCara", ex); }
        }

        private static Solid Extruir(IList<CurveLoop> loops, XYZ dir, double dist, ElementId materialId)
        {
            // The material is assigned only when a valid id is given.
            var opciones = materialId != ElementId.InvalidElementId
                ? new SolidOptions(materialId, ElementId.InvalidElementId)
                : new SolidOptions(ElementId.InvalidElementId, ElementId.InvalidElementId);
            // If the extrusion throws, it is retried with flipped copies of the loops, leaving the
            // caller's loops untouched.
            try { return GeometryCreationUtilities.CreateExtrusionGeometry(loops, dir, dist, opciones); }
            catch (Exception)
            {
                try
                {
                    var volteados = new List<CurveLoop>();
                    foreach (var loop in loops) { var copia = CurveLoop.CreateViaCopy(loop); copia.Flip(); volteados.Add(copia); }
                    return GeometryCreationUtilities.CreateExtrusionGeometry(volteados, dir, dist, opciones);
                }
                catch (Exception ex) { ErrorLogger.LogException("EncofraModelado", "EncofraCaraSolido.Extruir", ex); return null; }
            }
        }

        /// <summary>
        /// Returns the centre of the face's UV box if that point is on the face. Otherwise it
        /// returns the projection of the first triangle centroid that projects onto the face, and
        /// if all of that fails, the box centre anyway.
        /// </summary>
        public static UV CentroUV(Face cara)
        {
            var box = cara.GetBoundingBox();
            var central = new UV((box.Min.U + box.Max.U) * 0.5, (box.Min.V + box.Max.V) * 0.5);
            try { if (cara.IsInside(central)) return central; }
            catch (Exception ex) { ErrorLogger.LogException("EncofraModelado", "EncofraCaraSolido.CentroUV", ex); }
            try
            {
                var malla = cara.Triangulate(0.1);
                for (int i = 0; i < malla.NumTriangles; i++)
                {
                    var t = malla.get_Triangle(i);
                    var punto = (t.get_Vertex(0) + t.get_Vertex(1) + t.get_Vertex(2)) / 3.0;
                    var proyeccion = cara.Project(punto);
                    // A centroid of the tessellation lies close to the face, so its projection
                    // gives a UV point inside the face.
                    if (proyeccion != null) return proyeccion.UVPoint;
                }
            }
            catch (Exception ex) { ErrorLogger.LogException("EncofraModelado", "EncofraCaraSolido.CentroUV", ex); }
            return central;
        }
    }
}
