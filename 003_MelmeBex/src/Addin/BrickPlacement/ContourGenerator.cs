/*
 * Produces the points of a graded surface. Every terrain vertex is first re-heighted through the
 * slope calculator. Then, from samples along each platform outline and fans at its corners, rays
 * are cast outward and tested at ring offsets until grading stops changing the terrain height, and
 * that limit is found by bisection. Samples off the terrain or too near its outer edge are
 * dropped, and the set is deduplicated by SeparacionMinima before GenerateContourMesh triangulates
 * it.
 */
using System;
using System.Collections.Generic;

namespace Addin.BrickPlacement
{
    /// <summary>
    /// Genera los puntos del terreno nivelado: los vértices del terreno con la cota que resulta
    /// de las plataformas y, a continuación, muestras radiales desde el contorno de cada
    /// plataforma hasta donde la nivelación deja de modificar el terreno.
    /// </summary>
    public static class ContourGenerator
    {
        /// <summary>
        /// Height change above which a sample counts as modified by grading.
        /// </summary>
        private const double TolCota = 1e-5;

        /// <summary>Vértices del terreno nivelado más las muestras de los bordes, sin duplicados.</summary>
        public static List<Vertex3D> GenerateContourPoints(TriangleMesh2 terreno, SlopeCalculator nivelacion, ContourSettings opciones = null)
        {
            ContourSettings o = opciones ?? new ContourSettings();
            // The terrain's outer edges as plan segments; samples within MargenContorno of them
            // are rejected.
            List<(double x1, double y1, double x2, double y2)> contornoTerreno = BoundarySegments(terreno);
            var puntos = new List<Vertex3D>(terreno.CantidadVertices * 2);

            for (int i = 0; i < terreno.CantidadVertices; i++)
            {
                Vertex3D v = terreno.VertexAt(i);
                // A NaN result keeps the vertex's original height.
                double rehecha = nivelacion.ResolveHeight(v.X, v.Y, v.Z);
                puntos.Add(new Vertex3D(v.X, v.Y, double.IsNaN(rehecha) ? v.Z : rehecha));
            }

            IReadOnlyList<Platform> plataformas = nivelacion.Plataformas;
            for (int ip = 0; ip < plataformas.Count; ip++)
            {
                Platform plataforma = plataformas[ip];
                // Ray reach: the platform radius plus twice Arista; for example, radius 5 with the
                // default Arista gives 5.04.
                double cota = nivelacion.GetRadius(ip) + o.Arista * 2.0;
                foreach (Polygon2D contorno in plataforma.Contornos)
                {
                    foreach ((double px, double py, double hx, double hy) in EnumerateContourSamples(contorno, o))
                    {
                        SampleRadial(terreno, nivelacion, contornoTerreno, o, plataforma.Holgura, cota, px, py, hx, hy, puntos);
                    }
                }
            }

            // Terrain vertices and edge samples can coincide, so points closer than
            // SeparacionMinima are merged.
            return TriangleMesh2.DeduplicatePoints(puntos, o.SeparacionMinima);
        }

        /// <summary>Genera los puntos nivelados y los triangula en una malla.</summary>
        public static TriangleMesh2 GenerateContourMesh(TriangleMesh2 terreno, SlopeCalculator nivelacion, ContourSettings opciones = null)
            => TriangleMesh2.FromScatteredPoints(GenerateContourPoints(terreno, nivelacion, opciones), (opciones ?? new ContourSettings()).SeparacionMinima);

        // Recorre un radial desde un punto del contorno y añade las muestras en las que la nivelación
        // modifica el terreno; el límite donde deja de modificarlo se afina por bisección.
        private static void SampleRadial(TriangleMesh2 terreno, SlopeCalculator nivelacion, List<(double x1, double y1, double x2, double y2)> contorno, ContourSettings settings, double holgura, double alcance, double px, double py, double hx, double hy, List<Vertex3D> puntos)
        {
            double originX = px, dirX = hx, originY = py, dirY = hy;

            // Smallest offset step, at least 0.0001; the default Arista makes it 0.02.
            double epsilon = Math.Max(0.0001, settings.Arista);
            // First sample just before the clearance: holgura 0.3 gives 0.28, while zero or
            // negative holgura gives -epsilon, slightly behind the start point.
            double desde = Math.Max(holgura - epsilon, -epsilon);
            Agregar(desde);
            // primero means some sample was modified, cortePendiente means the first ring is still
            // due and is kept regardless, and retroceso is the last offset tested, the inner bound
            // for bisection.
            bool primero = false;
            double retroceso = holgura;
            bool cortePendiente = true;

            foreach (double t in RingOffsets(holgura, epsilon, settings.Anillos))
            {
                // Offsets are measured from the clearance; with holgura 0 and reach 5.04, ring 5.0
                // is tested and ring 6.0 ends the ray.
                if (t - holgura > alcance) break;
                double x = originX + dirX * t;
                double y = originY + dirY * t;
                double v = terreno.InterpolateZ(x, y);
                // Leaving the terrain ends the ray.
                if (double.IsNaN(v)) break;

                double rampa = nivelacion.ResolveHeight(x, y, v);
                bool rehecho = Math.Abs(rampa - v) > TolCota;

                // At the first unmodified sample after modified ones, bisects between the last
                // modified offset and this one, for up to 40 halvings or until the gap is under
                // 0.0001; a 0.5 gap takes 13 halvings.
                if (!rehecho && primero)
                {
                    double lejos = retroceso;
                    double cerca = t;
                    for (int k = 0; k < 40 && cerca - lejos > 0.0001; k++)
                    {
                        double mitad = (lejos + cerca) / 2;
                        double mx = originX + dirX * mitad;
                        double my = originY + dirY * mitad;
                        double mv = terreno.InterpolateZ(mx, my);
                        // Off-terrain midpoints count as unmodified, pulling the outer bound
                        // inward.
                        if (double.IsNaN(mv)) cerca = mitad;
                        else if (Math.Abs(nivelacion.ResolveHeight(mx, my, mv) - mv) > TolCota) lejos = mitad;
                        else cerca = mitad;
                    }
                    // Both the limit and the first unmodified sample are kept, so the mesh reaches
                    // undisturbed ground.
                    Agregar(cerca);
                    Agregar(t);
                    return;
                }

                // With no modification yet, the first ring is still added; a second unmodified
                // sample then ends the ray.
                if (rehecho || cortePendiente) Agregar(t);
                if (!rehecho && !cortePendiente) return;

                primero |= rehecho;
                cortePendiente = false;
                retroceso = t;
            }

            // Skips points off the terrain or within MargenContorno of its outer edge; otherwise
            // adds the graded height.
            void Agregar(double distancia)
            {
                double ax = originX + dirX * distancia;
                double ay = originY + dirY * distancia;
                double av = terreno.InterpolateZ(ax, ay);
                if (double.IsNaN(av)) return;

                if (DistanceToContour(contorno, ax, ay) < settings.MargenContorno) return;

                double rehecha = nivelacion.ResolveHeight(ax, ay, av);
                puntos.Add(new Vertex3D(ax, ay, double.IsNaN(rehecha) ? av : rehecha));
            }
        }

        /// <summary>
        /// The clearance plus eps, then the clearance plus each ring larger than 1.5 eps; holgura
        /// 0.3 and eps 0.02 give 0.32, 0.45, 0.6 and so on.
        /// </summary>
        private static IEnumerable<double> RingOffsets(double holgura, double eps, double[] anillos)
        {
            yield return holgura + eps;

            foreach (double anillo in anillos)
            {
                if (anillo > eps * 1.5) yield return holgura + anillo;
            }
        }

        private static List<(double x1, double y1, double x2, double y2)> BoundarySegments(TriangleMesh2 terreno)
        {
            var segmentos = new List<(double, double, double, double)>();
            // Each edge pair from FindBoundaryEdges becomes a plan segment.
            foreach ((int i1, int i2) in terreno.FindBoundaryEdges())
            {
                Vertex3D p1 = terreno.VertexAt(i1);
                Vertex3D p2 = terreno.VertexAt(i2);
                segmentos.Add((p1.X, p1.Y, p2.X, p2.Y));
            }
            return segmentos;
        }

        /// <summary>Separación en planta desde un punto al segmento más próximo de un contorno cerrado.</summary>
        internal static double DistanceToContour(List<(double x1, double y1, double x2, double y2)> contorno, double x, double y)
        {
            // With no segments the result is infinity, so no sample is rejected on margin.
            double minima = double.PositiveInfinity;
            foreach ((double x1, double y1, double x2, double y2) in contorno)
            {
                double dx = x2 - x1, dy = y2 - y1;
                double lon = dx * dx + dy * dy;
                // Projection of the point onto the segment, clamped to [0,1]; a zero-length
                // segment uses its first end.
                double s = lon <= 0 ? 0 : ((x - x1) * dx + (y - y1) * dy) / lon;
                if (s < 0) s = 0; else if (s > 1) s = 1;
                double ex = x1 + s * dx - x;
                double ey = y1 + s * dy - y;
                minima = Math.Min(minima, ex * ex + ey * ey);
            }
            return Math.Sqrt(minima);
        }

        /// <summary>Puntos de arranque y direcciones de los radiales a lo largo del contorno, separados como máximo el paso.</summary>
        internal static IEnumerable<(double x, double y, double dx, double dy)> EnumerateContourSamples(Polygon2D contorno, ContourSettings o)
        {
            int n = contorno.Cantidad;
            // Outline step of at least 0.05, and fan step of at least 1 degree, converted to
            // radians.
            double paso = Math.Max(0.05, o.PasoBorde);
            double tope = Math.Max(1.0, o.PasoAbanicoGrados) * Math.PI / 180.0;

            for (int i = 0; i < n; i++)
            {
                // Neighbour indices wrap around, so the outline is treated as closed.
                int pri = (i - 1 + n) % n;
                int seg = (i + 1) % n;

                double px = contorno.GetVertexX(i), py = contorno.GetVertexY(i);

                double qx = contorno.GetVertexX(seg), qy = contorno.GetVertexY(seg);
                double ax = qx - px, ay = qy - py;
                double longitud = Math.Sqrt(ax * ax + ay * ay);
                // Zero-length edges from repeated vertices produce no samples.
                if (longitud < 1e-9) continue;

                // Unit normal to the right of the edge direction; an edge along +x gives (0,-1).
                double nx = ay / longitud;
                double ny = -ax / longitud;

                // The previous edge's normal is compared with this one to measure the turn at this
                // vertex.
                double ex = px - contorno.GetVertexX(pri), ey = py - contorno.GetVertexY(pri);
                double lonAnterior = Math.Sqrt(ex * ex + ey * ey);
                if (lonAnterior > 1e-9)
                {
                    double enx = ey / lonAnterior, eny = -ex / lonAnterior;

                    // Giro orientado entre la normal del tramo anterior y la del tramo siguiente.
                    double desvio = Math.Atan2(enx * ny - eny * nx, enx * nx + eny * ny);

                    // A 40-degree turn with a 15-degree step gives 3 steps, so there are interior
                    // rays at about 13.3 and 26.7 degrees; the new normal itself comes from the
                    // edge samples below.
                    if (desvio > 1e-6)
                    {
                        // Abanico de radiales entre ambas normales, sin superar el paso angular.
                        int pasos = (int)Math.Ceiling(desvio / tope);
                        double inicio = Math.Atan2(eny, enx);
                        for (int k = 1; k < pasos; k++)
                        {
                            double angulo = inicio + desvio * k / pasos;
                            yield return (px, py, Math.Cos(angulo), Math.Sin(angulo));
                        }
                    }
                    else if (desvio < -1e-6)
                    {
                        // Giro contrario: un único radial por la bisectriz de ambas normales.
                        double bisectrizX = enx + nx, bisectrizY = eny + ny;
                        // Opposite normals give a zero-length bisector, and no ray is emitted.
                        double bisectriz = Math.Sqrt(bisectrizX * bisectrizX + bisectrizY * bisectrizY);
                        if (bisectriz > 1e-9) yield return (px, py, bisectrizX / bisectriz, bisectrizY / bisectriz);
                    }
                }

                // Muestras a lo largo del tramo hacia el vértice siguiente, con la normal del tramo.
                int anillos = Math.Max(1, (int)Math.Ceiling(longitud / paso));
                // Samples at fractions k/count of the edge: length 1.2 and step 0.5 give 0, 1/3
                // and 2/3. The end vertex is sampled as the start of the next edge.
                for (int k = 0; k < anillos; k++)
                {
                    double f = (double)k / anillos;
                    yield return (px + f * ax, py + f * ay, nx, ny);
                }
            }
        }
    }
}
