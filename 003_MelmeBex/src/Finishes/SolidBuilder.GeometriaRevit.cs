/*
 * Converts Revit curve loops into flat Point2D lists, measures and tidies them, and builds solids
 * from them with extrusion and Boolean operations. SimplifyLoop and NormalizeLoops put the outer
 * contour first and counterclockwise, so TotalArea on their output gives a net area with holes
 * subtracted. ComputeCoverLoops chains ExtrudeLoops, ApplyBoolean and GetTopFaceLoops to cut edge
 * strips out of an area and read back the remaining top outline. GetElementSolids gathers an
 * element's solids, and the interval methods report where those solids cut a vertical column or a
 * 3D segment. Most geometry failures are logged and returned as null or empty results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;

namespace Finishes
{
    internal static class SolidBuilder
    {
        // Constantes de medida
        public const double Mm = 1.0 / 304.8;        // 1 mm en pies internos
        public const double Cm = 1.0 / 30.48;        // 1 cm en pies internos
        /// <summary>
        /// Compared in square feet against the net area (outer minus holes) of each top face in
        /// GetTopFaceLoops.
        /// </summary>
        public const double AreaMinima = 0.02;       // descartar caras basura

        // Motor de geometria Revit — Solid/Face/Curve/BooleanOperation
        private static Options _opciones = null;
        /// <summary>
        /// Built once on first use and then shared by every GetElementSolids call, so changing its
        /// settings affects all later geometry reads.
        /// </summary>
        private static Options OpcionesGeometria
        {
            get
            {
                if (_opciones == null)
                {
                    _opciones = new Options { DetailLevel = ViewDetailLevel.Fine, ComputeReferences = false, IncludeNonVisibleObjects = false };
                }
                return _opciones;
            }
        }

        public static Point2D ToPoint2D(XYZ punto) => new Point2D(punto.X, punto.Y);

        // CurveLoop Revit -> poligono (puntos vertice en orden).
        public static List<Point2D> LoopToPoints(CurveLoop loop)
        {
            // Z is dropped; only plan coordinates are kept.
            List<Point2D> puntos = new List<Point2D>();
            foreach (Curve curva in loop)
            {
                List<XYZ> vertices = curva is Line
                    ? new List<XYZ> { curva.GetEndPoint(0), curva.GetEndPoint(1) }
                    : curva.Tessellate().ToList();
                // Each curve's last vertex is skipped because the next curve starts there, so the
                // closing point of the loop is never repeated.
                for (int i = 0; i < vertices.Count - 1; i++)
                {
                    Point2D punto = ToPoint2D(vertices[i]);
                    // Points within 1e-06 feet of the previous one are dropped, so tessellated
                    // arcs don't add near-duplicate vertices.
                    if (puntos.Count == 0 || (punto - puntos[puntos.Count - 1]).Largo > 1e-06)
                        puntos.Add(punto);
                }
            }
            return puntos;
        }

        public static List<IReadOnlyList<Point2D>> LoopsToPointLists(IEnumerable<CurveLoop> loops)
            => loops.Select(l => (IReadOnlyList<Point2D>)LoopToPoints(l)).ToList();

        // area total de los CurveLoops (en pies^2).
        public static double TotalArea(IEnumerable<CurveLoop> loops)
            => LoopsToPointLists(loops).Sum(p => GeometryUtils.SignedArea(p));

        /// <summary>
        /// Takes the Z of the first curve's start as the loop's height; for example, a loop at Z 3
        /// moved to Z 10 is translated by 7.
        /// </summary>
        public static CurveLoop MoveLoopToElevation(CurveLoop loop, double z)
        {
            double zActual = loop.First().GetEndPoint(0).Z;
            // Within 1e-09 the same instance is returned, not a copy.
            if (Math.Abs(zActual - z) < 1e-09)
                return loop;
            return CurveLoop.CreateViaTransform(loop, Transform.CreateTranslation(new XYZ(0d, 0d, z - zActual)));
        }

        public static List<CurveLoop> MoveLoopsToElevation(IEnumerable<CurveLoop> loops, double z)
            => loops.Select(l => MoveLoopToElevation(l, z)).ToList();

        // Contorno exterior primero y antihorario; huecos en sentido horario.
        public static List<CurveLoop> NormalizeLoops(IEnumerable<CurveLoop> loops)
        {
            // Null and empty loops are dropped first, so an all-empty input returns an empty list.
            List<CurveLoop> validos = loops.Where(l => l != null && l.Any()).ToList();
            if (validos.Count == 0)
                return validos;

            // The sign of SignedArea is read as orientation: positive means
            // counterclockwise.
            List<double> areas = validos.Select(l => GeometryUtils.SignedArea(LoopToPoints(l))).ToList();
            // The loop with the largest absolute value is taken as the outer contour; on a tie the
            // earlier one wins.
            int exterior = 0;
            for (int i = 1; i < validos.Count; i++)
            {
                if (Math.Abs(areas[i]) > Math.Abs(areas[exterior]))
                    exterior = i;
            }

            List<CurveLoop> resultado = new List<CurveLoop>();
            for (int j = 0; j < validos.Count; j++)
            {
                bool antihorario = areas[j] > 0d;
                bool esExterior = j == exterior;
                CurveLoop loop = validos[j];
                // A loop is flipped when its orientation disagrees with its role; for example, an
                // exterior at -50 is flipped, and so is a hole at +4.
                if (antihorario != esExterior)
                {
                    // Flipping is done on a copy so the caller's loop is left untouched.
                    loop = CurveLoop.CreateViaCopy(loop);
                    loop.Flip();
                }
                if (esExterior)
                    resultado.Insert(0, loop);
                else
                    resultado.Add(loop);
            }
            return resultado;
        }

        // Quita vertices de tramos cortos o colineales (solo loops de lineas rectas).
        public static CurveLoop SimplifyLoop(CurveLoop loop, double tolerancia)
        {
            // Loops containing any arc or spline are returned unchanged.
            if (loop.Any(c => !(c is Line)))
                return loop;

            double z = loop.First().GetEndPoint(0).Z;
            // Each line's start point is one vertex, since consecutive lines share their
            // endpoints.
            List<XYZ> vertices = loop.Select(c => c.GetEndPoint(0)).ToList();
            bool cambio = true;
            // Passes repeat until nothing changes, and the polygon never drops below three
            // vertices.
            while (cambio && vertices.Count > 3)
            {
                cambio = false;
                for (int h = 0; h < vertices.Count && vertices.Count > 3; h++)
                {
                    XYZ previo = vertices[(h - 1 + vertices.Count) % vertices.Count];
                    XYZ actual = vertices[h];
                    XYZ siguiente = vertices[(h + 1) % vertices.Count];
                    Point2D entrada = ToPoint2D(actual) - ToPoint2D(previo);
                    Point2D salida = ToPoint2D(siguiente) - ToPoint2D(actual);
                    bool corto = entrada.Largo < tolerancia;
                    // The positive dot product requirement means only vertices where the path
                    // keeps going the same way are removed; a vertex where it turns back on itself
                    // is kept. For example, (0,0)-(5,0)-(10,0) loses (5,0).
                    bool colineal = Math.Abs(GeometryUtils.Cross(entrada.Normalized(), salida.Normalized())) < 1e-06
                                    && GeometryUtils.Dot(entrada, salida) > 0d;
                    if (corto | colineal)
                    {
                        vertices.RemoveAt(h);
                        cambio = true;
                        // The index is stepped back so the vertex that slid into this slot is
                        // checked next.
                        h--;
                    }
                }
            }

            // Only reachable when the input already had fewer than three lines.
            if (vertices.Count < 3)
                return loop;

            CurveLoop simplificado = new CurveLoop();
            for (int t = 0; t < vertices.Count; t++)
            {
                // Every rebuilt vertex is flattened to the first vertex's Z.
                XYZ inicio = new XYZ(vertices[t].X, vertices[t].Y, z);
                XYZ fin = new XYZ(vertices[(t + 1) % vertices.Count].X, vertices[(t + 1) % vertices.Count].Y, z);
                simplificado.Append(Line.CreateBound(inicio, fin));
            }
            return simplificado;
        }

        /// <summary>
        /// Moves the loops to zBase and extrudes them upward along Z by altura; an empty input or
        /// any Revit failure returns null.
        /// </summary>
        public static Solid ExtrudeLoops(IEnumerable<CurveLoop> loops, double zBase, double altura)
        {
            try
            {
                List<CurveLoop> enBase = MoveLoopsToElevation(loops, zBase);
                if (enBase.Count == 0)
                    return null;
                return GeometryCreationUtilities.CreateExtrusionGeometry(enBase, XYZ.BasisZ, altura);
            }
            catch (Exception ex)
            {
                FileLogger.LogDebug(StringTable.LookupString6458() + ex.Message, StringTable.LookupString6459());
                return null;
            }
        }

        /// <summary>
        /// Null or empty operands are handled before calling Revit: a null a gives b for Union and
        /// null otherwise, and a null or empty b gives null for Intersect and a otherwise. A failed
        /// operation follows the same fallback.
        /// </summary>
        public static Solid ApplyBoolean(Solid a, Solid b, BooleanOperationsType operacion)
        {
            if (a == null)
                return operacion == BooleanOperationsType.Union ? b : null;
            if (b == null || b.Volume <= 1e-09)
                return operacion == BooleanOperationsType.Intersect ? null : a;
            try
            {
                return BooleanOperationsUtils.ExecuteBooleanOperation(a, b, operacion);
            }
            catch (Exception ex)
            {
                FileLogger.LogDebug(string.Format(StringTable.LookupString6460(), operacion, ex.Message), StringTable.LookupString6461());
                return operacion == BooleanOperationsType.Intersect ? null : a;
            }
        }

        // Caras planas del solido que miran hacia arriba (las mas altas): contornos
        // normalizados, en unidades INTERNAS de Revit (pies).
        public static List<List<CurveLoop>> GetTopFaceLoops(Solid banda, double tolerancia)
        {
            List<List<CurveLoop>> resultado = new List<List<CurveLoop>>();
            if (banda == null || banda.Volume <= 1e-09)
                return resultado;

            // First pass: finds the Z of the highest planar face whose normal points up.
            double zTope = double.MinValue;
            foreach (Face cara in banda.Faces)
            {
                PlanarFace plana = cara as PlanarFace;
                if (plana != null && plana.FaceNormal.Z > 0.999)
                    zTope = Math.Max(zTope, plana.Origin.Z);
            }

            foreach (Face cara in banda.Faces)
            {
                PlanarFace plana = cara as PlanarFace;
                // Second pass: keeps only upward faces within 0.0001 feet of that top Z, so lower
                // steps in the solid are ignored.
                if (plana == null || plana.FaceNormal.Z < 0.999 || Math.Abs(plana.Origin.Z - zTope) > 0.0001)
                    continue;
                try
                {
                    // Loops are simplified before normalizing, so the orientation check sees the
                    // cleaned outline.
                    List<CurveLoop> loops = NormalizeLoops(plana.GetEdgesAsCurveLoops().Select(l => SimplifyLoop(l, tolerancia)));
                    if (loops.Count == 0)
                        continue;
                    // Because holes come out negative after normalizing, this tests net area.
                    if (TotalArea(loops) < AreaMinima)
                        continue;
                    resultado.Add(loops);
                }
                catch (Exception ex)
                {
                    // A failing face is logged and skipped; the remaining faces are still
                    // returned.
                    FileLogger.LogDebug(StringTable.LookupString6462() + ex.Message, StringTable.LookupString6463());
                }
            }
            return resultado;
        }

        // Desfasa los contornos; null si el desfase falla o no agranda/encoge el area.
        public static List<CurveLoop> OffsetLoops(IList<CurveLoop> loops, double desfase)
        {
            // A zero offset returns a new list holding the same loop instances.
            if (Math.Abs(desfase) < 1e-09)
                return loops.ToList();

            List<CurveLoop> desfasados = new List<CurveLoop>();
            try
            {
                double areaOriginal = TotalArea(loops);
                foreach (CurveLoop loop in loops)
                {
                    CurveLoop nuevo = CurveLoop.CreateViaOffset(loop, desfase, XYZ.BasisZ);
                    // If any single loop fails to offset, the whole result is null.
                    if (nuevo == null || nuevo.NumberOfCurves() == 0)
                        return null;
                    desfasados.Add(nuevo);
                }
                double areaNueva = TotalArea(desfasados);
                // Acceptance is judged by net area: a positive offset must grow it, and a negative
                // one must shrink it while staying above zero.
                bool valido = desfase > 0d ? areaNueva > areaOriginal : areaNueva < areaOriginal && areaNueva > 0d;
                if (!valido)
                    return null;
                return desfasados;
            }
            catch (Exception ex)
            {
                // The offset is multiplied by 304.8 to log it in millimetres.
                FileLogger.LogDebug(string.Format(StringTable.LookupString6464(), desfase * 304.8, ex.Message), StringTable.LookupString6465());
                return null;
            }
        }

        // Contornos superiores del area descontando una franja de ancho dado a lo largo de cada borde.
        public static List<List<CurveLoop>> ComputeCoverLoops(IList<CurveLoop> loops, double ancho, double tolerancia)
        {
            // The area is extruded one foot tall from Z 0, so the returned top faces lie at Z 1.
            Solid baseSolida = ExtrudeLoops(loops, 0d, 1d);
            if (baseSolida == null)
                return new List<List<CurveLoop>>();
            // With no strip width, the outline is returned as the top faces of the plain
            // extrusion.
            if (ancho < 1e-06)
                return GetTopFaceLoops(baseSolida, tolerancia);

            Solid franjas = null;
            foreach (CurveLoop loop in loops)
            {
                foreach (Curve curva in loop)
                {
                    IList<XYZ> puntos = curva.Tessellate();
                    for (int n = 0; n + 1 < puntos.Count; n++)
                    {
                        Point2D inicio = ToPoint2D(puntos[n]);
                        Point2D fin = ToPoint2D(puntos[n + 1]);
                        Point2D direccion = (fin - inicio).Normalized();
                        // Segments whose direction did not normalize to unit length are skipped.
                        if (direccion.Largo < 0.5)
                            continue;

                        // The strip is built on the left side of each segment; with loops in
                        // NormalizeLoops orientation, that side faces into the area.
                        Point2D normal = direccion.PerpendicularLeft();
                        // The rectangle runs ancho past each end of the segment and spans from 1
                        // mm outside the edge to ancho inside it. For example, with ancho 0.5 it
                        // covers -Mm to 0.5 across the edge.
                        Point2D s = inicio - direccion * ancho - normal * Mm;
                        Point2D t = fin + direccion * ancho - normal * Mm;
                        Point2D u = t + normal * (ancho + Mm);
                        Point2D v = s + normal * (ancho + Mm);
                        CurveLoop cuadro = CreateQuadLoop(s, t, u, v, -0.1);
                        if (cuadro == null)
                            continue;

                        // Strips run from Z -0.1 to 1.1, fully enclosing the 0 to 1 base height,
                        // so the difference cuts clean through.
                        Solid franja = ExtrudeLoops(new[] { cuadro }, -0.1, 1.2);
                        franjas = franjas == null ? franja : ApplyBoolean(franjas, franja, BooleanOperationsType.Union);
                    }
                }
            }
            // If no strip was built, franjas stays null and ApplyBoolean returns the base solid
            // unchanged.
            return GetTopFaceLoops(ApplyBoolean(baseSolida, franjas, BooleanOperationsType.Difference), tolerancia);
        }

        public static CurveLoop CreateQuadLoop(Point2D a, Point2D b, Point2D c, Point2D d, double z)
        {
            try
            {
                Point2D[] esquinas = { a, b, c, d };
                // A negative CumulativeRanges means clockwise, so the corners are reversed to a,
                // d, c, b to keep the loop counterclockwise.
                if (GeometryUtils.SignedArea(esquinas) < 0d)
                    esquinas = new[] { a, d, c, b };
                CurveLoop loop = new CurveLoop();
                for (int i = 0; i < 4; i++)
                {
                    loop.Append(Line.CreateBound(
                        new XYZ(esquinas[i].X, esquinas[i].Y, z),
                        new XYZ(esquinas[(i + 1) % 4].X, esquinas[(i + 1) % 4].Y, z)));
                }
                return loop;
            }
            catch
            {
                // Any failure while building the lines gives null, and callers skip that quad.
                return null;
            }
        }

        // Extrae todos los solidos de un elemento (recursivo en instancias).
        public static List<Solid> GetElementSolids(Element elemento, Transform transformada)
        {
            List<Solid> salida = new List<Solid>();
            GeometryElement geometria;
            try
            {
                geometria = elemento.get_Geometry(OpcionesGeometria);
            }
            catch
            {
                // An element whose geometry can't be read yields an empty list.
                return salida;
            }
            if (geometria == null)
                return salida;

            foreach (GeometryObject objeto in geometria)
                Recoger(objeto);

            if (transformada != null && !transformada.IsIdentity)
            {
                for (int i = 0; i < salida.Count; i++)
                {
                    try
                    {
                        // A solid that fails to transform is logged and kept in its original
                        // position.
                        salida[i] = SolidUtils.CreateTransformed(salida[i], transformada);
                    }
                    catch (Exception ex)
                    {
                        FileLogger.LogDebug(StringTable.LookupString6466() + ex.Message, StringTable.LookupString6467());
                    }
                }
            }
            return salida;

            // Keeps solids with volume above 1e-06 and recurses into instance geometry at any
            // depth; other geometry objects are ignored.
            void Recoger(GeometryObject objeto)
            {
                Solid solido = objeto as Solid;
                if (solido != null && solido.Volume > 1e-06)
                {
                    salida.Add(solido);
                    return;
                }
                GeometryInstance instancia = objeto as GeometryInstance;
                if (instancia != null)
                {
                    foreach (GeometryObject hijo in instancia.GetInstanceGeometry())
                        Recoger(hijo);
                }
            }
        }

        // Intervalos [zmin, zmax] dentro de la columna [zBase, zTecho] que estan
        // ocupados por los solidos.
        public static List<(double, double)> GetVerticalIntervals(IEnumerable<Solid> solidos, double x, double y, double zBase, double zTecho)
        {
            List<(double, double)> intervalos = new List<(double, double)>();
            // A column shorter than 1e-06 feet gives no intervals.
            if (zTecho - zBase < 1e-06)
                return intervalos;

            // The column is a vertical line at (x, y) from zBase to zTecho, so intervals never
            // extend outside that range.
            Line columna = Line.CreateBound(new XYZ(x, y, zBase), new XYZ(x, y, zTecho));
            foreach (Solid solido in solidos)
            {
                try
                {
                    SolidCurveIntersection corte = solido.IntersectWithCurve(columna, new SolidCurveIntersectionOptions());
                    for (int m = 0; m < corte.SegmentCount; m++)
                    {
                        Curve segmento = corte.GetCurveSegment(m);
                        double z0 = segmento.GetEndPoint(0).Z;
                        double z1 = segmento.GetEndPoint(1).Z;
                        // Intervals are stored low-to-high, one per cut segment. They are neither
                        // sorted nor merged, so overlapping solids give overlapping entries.
                        intervalos.Add((Math.Min(z0, z1), Math.Max(z0, z1)));
                    }
                }
                catch (Exception ex)
                {
                    FileLogger.LogDebug(StringTable.LookupString6468() + ex.Message, StringTable.LookupString6469());
                }
            }
            return intervalos;
        }

        // Version 3D: intervalos [t0,t1] (fraccion 0..1 del recorrido) cubiertos por
        // los solidos siguiendo el segmento pi->pf.
        public static List<(double, double)> GetLineIntervals(IEnumerable<Solid> solidos, XYZ pi, XYZ pf)
        {
            List<(double, double)> intervalos = new List<(double, double)>();
            double largo = pi.DistanceTo(pf);
            if (largo < 1e-06)
                return intervalos;

            Line recorrido = Line.CreateBound(pi, pf);
            // The unit direction is used so each fraction is a projection onto the path.
            XYZ direccion = (pf - pi) / largo;
            foreach (Solid solido in solidos)
            {
                try
                {
                    SolidCurveIntersection corte = solido.IntersectWithCurve(recorrido, new SolidCurveIntersectionOptions());
                    for (int m = 0; m < corte.SegmentCount; m++)
                    {
                        Curve segmento = corte.GetCurveSegment(m);
                        // The fraction is the distance from pi along the path divided by its
                        // length. For example, with pi at X 0, pf at X 10 and a cut from X 2 to X
                        // 5, the result is (0.2, 0.5).
                        double t0 = (segmento.GetEndPoint(0) - pi).DotProduct(direccion) / largo;
                        double t1 = (segmento.GetEndPoint(1) - pi).DotProduct(direccion) / largo;
                        intervalos.Add((Math.Min(t0, t1), Math.Max(t0, t1)));
                    }
                }
                catch (Exception ex)
                {
                    FileLogger.LogDebug(StringTable.LookupString6470() + ex.Message, StringTable.LookupString6471());
                }
            }
            return intervalos;
        }

        // Puntos interiores de muestreo en una rejilla de divisiones x divisiones sobre
        // las regiones; si ninguno cae dentro, se prueban puntos junto al centro de cada arista.
        public static List<Point2D> GenerateInteriorPoints(IReadOnlyList<IReadOnlyList<Point2D>> regiones, int divisiones)
        {
            List<Point2D> puntos = new List<Point2D>();
            if (regiones.Count == 0)
                return puntos;

            // The bounding box covers every region together, so the grid spans all of them.
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;
            foreach (Point2D p in regiones.SelectMany(r => r))
            {
                minX = Math.Min(minX, p.X);
                maxX = Math.Max(maxX, p.X);
                minY = Math.Min(minY, p.Y);
                maxY = Math.Max(maxY, p.Y);
            }

            for (int i = 0; i < divisiones; i++)
            {
                for (int j = 0; j < divisiones; j++)
                {
                    // Candidates are cell centres. For example, a box from 0 to 10 with divisiones
                    // 2 gives 2.5 and 7.5 on each axis.
                    Point2D candidato = new Point2D(
                        minX + (maxX - minX) * (i + 0.5) / divisiones,
                        minY + (maxY - minY) * (j + 0.5) / divisiones);
                    if (GeometryUtils.IsInsideRegions(candidato, regiones))
                        puntos.Add(candidato);
                }
            }

            // Runs only when no grid point landed inside, as with thin regions or divisiones of
            // zero or less.
            if (puntos.Count == 0)
            {
                foreach (IReadOnlyList<Point2D> region in regiones)
                {
                    for (int k = 0; k < region.Count; k++)
                    {
                        Point2D v = region[k];
                        Point2D w = region[(k + 1) % region.Count];
                        Point2D direccion = (w - v).Normalized();
                        foreach (Point2D normal in new[] { direccion.PerpendicularLeft(), direccion.PerpendicularRight() })
                        {
                            // Each edge midpoint is pushed a fixed distance to the left, then to
                            // the right, and at most one side is kept per edge.
                            Point2D candidato = (v + w) * 0.5 + normal * 0.16404199475065617;
                            if (GeometryUtils.IsInsideRegions(candidato, regiones))
                            {
                                puntos.Add(candidato);
                                break;
                            }
                        }
                    }
                }
            }
            return puntos;
        }
    }
}
