/*
 * Turns straight plan lines into fill-pattern grids. CollectLines reduces a selection to XY
 * segment endpoints, and TileSize takes their bounding box. BuildGrids treats that box, divided by
 * the scale, as the repeating cell of the plane. For each segment, MinLatticeLength searches the
 * box lattice for the shortest repeat along the line and the smallest positive step across it.
 * These become the dash period, Offset and Shift of a FillGrid. CreateOrReplace wraps the grids in
 * a FillPattern and updates or creates the pattern element, so it must run inside an open
 * transaction on doc.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace MelmeBex.Commands.Utilidades
{
    /// <summary>Segmento de recta tomado de una línea de proyecto, ya como X1/Y1/X2/Y2.</summary>
    public sealed class PatternSegment
    {
        /// <summary>
        /// The endpoints are kept in document units, and Z is dropped.
        /// </summary>
        public double X1, Y1, X2, Y2;

        /// <summary>
        /// Example: (0,0) to (3,4) gives 5.
        /// </summary>
        public double Length => Math.Sqrt((X2 - X1) * (X2 - X1) + (Y2 - Y1) * (Y2 - Y1));

        /// <summary>Ángulo de la recta respecto al eje X, en radianes (−π … π).</summary>
        public double Angle => Math.Atan2(Y2 - Y1, X2 - X1);
    }

    /// <summary>Construye un patrón a partir de rectas: caja envolvente de las líneas y una
    /// celda por cada recta (segmento + espacio restante del periodo) orientada paralela a su línea.
    /// Extraído de <see cref="Commands.Utilidades.CmdMakePattern"/> para que la matemática sea
    /// testeable sin ventana ni documento.</summary>
    internal static class PatternBuilder
    {
        /// <summary>
        /// This is the tolerance for zero width, height, length and offset. The lattice sweep
        /// compares against its own 1e-7.
        /// </summary>
        private const double Eps = 1e-9;
        /// <summary>Barrido del retículo para hallar el vector primitivo, en celdas. El patrón se repite
        /// al infinito, así que basta un periodo pequeño: buscamos la red densa que estas rectas generan.</summary>
        private const int LatticeRange = 24;

        /// <summary>Toma las líneas rectas de la selección. Ignora las curvas que no son rectas —arcos,
        /// splines— y devuelve cuántas ha saltado, para avisar en vez de fallar en silencio.</summary>
        internal static List<PatternSegment> CollectLines(Document doc, System.Collections.Generic.ICollection<ElementId> ids, out int skipped)
        {
            skipped = 0;
            var salida = new List<PatternSegment>();
            foreach (ElementId id in ids)
            {
                if (!(doc.GetElement(id) is CurveElement ce)) continue;
                if (!(ce.GeometryCurve is Line linea)) { skipped++; continue; }
                // Only the endpoints are kept, so the segment runs in the curve's start-to-end
                // order.
                XYZ p0 = linea.GetEndPoint(0), p1 = linea.GetEndPoint(1);
                salida.Add(new PatternSegment { X1 = p0.X, Y1 = p0.Y, X2 = p1.X, Y2 = p1.Y });
            }
            return salida;
        }

        /// <summary>Caja envolvente en planta de las líneas, en pies Revit.</summary>
        internal static void TileSize(IList<PatternSegment> segs, out double minX, out double minY, out double width, out double height)
        {
            // segs must not be empty, because Enumerable.Min throws on an empty sequence.
            minX = segs.Min(s => Math.Min(s.X1, s.X2));
            minY = segs.Min(s => Math.Min(s.Y1, s.Y2));
            double maxX = segs.Max(s => Math.Max(s.X1, s.X2));
            double maxY = segs.Max(s => Math.Max(s.Y1, s.Y2));
            // Example: segments (1,2)-(4,2) and (2,0)-(2,5) give minX 1, minY 0, width 3 and
            // height 5.
            width = maxX - minX;
            height = maxY - minY;
        }

        /// <summary>Una celda por recta: un segmento igual a su longitud más un espacio vacío que completa
        /// el periodo hasta la siguiente. Orientada paralela a su línea.
        ///
        /// <para><b>El offset se calcula, no se improvisa.</b> Que la celda sea exactamente la caja no
        /// garantiza nada: si dos líneas no son paralelas, o si su longitud no es un múltiplo entero del
        /// ancho, sus trazos se desalinean y la línea se corta o se duplica. El motivo de todo el
        /// patrón es lo contrario: conseguir continuidad.</para>
        ///
        /// <para>Offset, Shift y el periodo a lo largo de la recta salen de la red de traslaciones de la
        /// caja, hallada por barrido.</para></summary>
        internal static IList<FillGrid> BuildGrids(IList<PatternSegment> segs, double scale, out int degenerate)
        {
            degenerate = 0;
            TileSize(segs, out double minX, out double minY, out double width, out double height);
            // A box that is flat in either direction cannot tile the plane, for example when all
            // lines lie on one horizontal line. In that case every segment counts as degenerate
            // and no grid is returned.
            if (width <= Eps || height <= Eps) { degenerate = segs.Count; return new List<FillGrid>(); }

            // La caja se repite escalada: en espacio de patrón mide width/scale × height/scale.
            width /= scale;
            // scale must be non-zero. Example: with scale 2, a 3 × 5 box becomes 1.5 × 2.5 in
            // pattern space.
            height /= scale;

            var grids = new List<FillGrid>();
            foreach (PatternSegment s in segs)
            {
                double longitud = s.Length / scale;
                if (longitud <= Eps) { degenerate++; continue; }
                double angulo = s.Angle;                              // recta sin signo: se lleva a [0, π)
                // Direction does not matter for a hatch line. A line drawn right to left has Atan2
                // = π, which becomes 0; one drawn downward, at −π/2, becomes π/2.
                bool invertida = angulo < 0 || angulo >= System.Math.PI;
                if (angulo < 0) angulo += System.Math.PI;
                if (angulo >= System.Math.PI) angulo -= System.Math.PI;

                // Vectores de la red que tesela el PLANO, hallados por barrido.
                // Menor traslación a lo largo de la recta: periodo del trazo.
                double ux = System.Math.Cos(angulo), uy = System.Math.Sin(angulo);
                // n is u turned 90° counter-clockwise, so it is the grid's local +Y.
                double nx = -uy, ny = ux;
                // Example: a 2 × 1 box at angle 0 has u = (1,0). The lattice vectors with no
                // normal component are (2i, 0), so the period is 2.
                double periodo = MinLatticeLength(width, height, nx, ny, ux, uy, parallel: true);
                // Menor avance transversal positivo: define Offset; su componente a lo largo de la recta, Shift.
                double offset =
                    MinLatticeLength(width, height, nx, ny, ux, uy, parallel: false, out double shift);

                if (offset <= Eps) { degenerate++; continue; }       // sin avance transversal posible

                // Origin is the segment end the folded direction starts from, relative to the box
                // corner and scaled like the box, so the first dash lies on the drawn line.
                var fg = new FillGrid
                {
                    Angle = angulo,
                    Origin = invertida
                        ? new UV((s.X2 - minX) / scale, (s.Y2 - minY) / scale)
                        : new UV((s.X1 - minX) / scale, (s.Y1 - minY) / scale),
                    Offset = offset,
                    Shift = shift,
                };
                // If no lattice vector runs along the line, periodo is 0 and the grid stays
                // continuous; the same holds when the segment is as long as the period. Example:
                // length 1.5 and period 2 give dash 1.5 and gap 0.5.
                if (periodo > longitud + Eps)
                    fg.SetSegments(new List<double>
                    {
                        longitud,              // segmento que sí se traza: la longitud de la recta
                        periodo - longitud,    // espacio que completa el periodo
                    });
                // Sin segmentos, la línea es continua.
                grids.Add(fg);
            }
            return grids;
        }

        /// <summary>Menor traslación de la red del plano, barriendo el retículo.
        /// Con <paramref name="parallel"/>: menor longitud de las traslaciones a lo largo de la recta
        /// (componente normal ≈ 0), o 0 si no hay ninguna.
        /// Sin él: menor avance positivo en la normal, o 0 si no hay ninguno; en la sobrecarga con
        /// salida, también la componente a lo largo de la recta de ese avance.</summary>
        private static double MinLatticeLength(double w, double h, double nx, double ny, double ux, double uy,
            bool parallel)
        {
            return MinLatticeLength(w, h, nx, ny, ux, uy, parallel, out _);
        }

        private static double MinLatticeLength(
            double w, double h, double nx, double ny, double ux, double uy,
            bool parallel, out double outShift)
        {
            outShift = 0;
            double best = double.MaxValue, bestPerp = 0;
            // The sweep visits (2·24+1)² − 1 = 2400 lattice vectors per call, and BuildGrids makes
            // two calls per segment.
            for (int i = -LatticeRange; i <= LatticeRange; i++)
            for (int j = -LatticeRange; j <= LatticeRange; j++)
            {
                if (i == 0 && j == 0) continue;
                double px = i * w, py = j * h;
                double g = px * nx + py * ny;                        // normal a la recta (eje local Y)
                double perp = px * ux + py * uy;                     // a lo largo de la recta (eje local X)
                if (parallel)
                {
                    // A vector counts as lying along the line when its normal component is within
                    // 1e-7 of zero.
                    if (Math.Abs(g) > 1e-7) continue;
                    double l = Math.Abs(perp);
                    if (l > 1e-7 && l < best) best = l;
                }
                else
                {
                    if (g <= 1e-7) continue;                         // solo avances hacia +Y local
                    // Strict < keeps the first vector that reaches the minimum in loop order,
                    // which starts at i = −24. For a 2 × 1 box at angle 0 that vector is (−48, 1),
                    // giving offset 1 and shift −48, a whole number of 2-unit periods.
                    if (g < best) { best = g; bestPerp = perp; }
                }
            }

            if (best == double.MaxValue)
            {
                // Sin traslación válida: 0.
                outShift = 0;
                return parallel ? 0 : 0;
            }

            // In parallel mode bestPerp is never set, so the out value there is 0.
            outShift = bestPerp;
            return best;
        }

        /// <summary>Crea un patrón de tipo <paramref name="target"/> nuevo o reemplaza el del mismo
        /// nombre sin borrarlo, para no perder la referencia de los elementos que lo usan.
        /// Las listas de segmentos por grid las rellena el llamador, antes.</summary>
        internal static FillPatternElement CreateOrReplace(Document doc, string name,
            FillPatternTarget target, IList<FillGrid> grids)
        {
            var pattern = new FillPattern(name, target, FillPatternHostOrientation.ToView);
            pattern.SetFillGrids(grids);

            // The lookup is by target and name, so a drafting pattern and a model pattern with the
            // same name are handled separately.
            FillPatternElement existente = FillPatternElement.GetFillPatternElementByName(doc, target, name);
            if (existente != null)
            {
                // The existing element is returned with its id unchanged.
                existente.SetFillPattern(pattern);
                return existente;
            }
            return FillPatternElement.Create(doc, pattern);
        }
    }
}
