/*
 * Plan geometry of irregular column stirrups, in feet. StirrupThrough orders a group of bars into a
 * counter-clockwise loop around their centroid; OffsetOutward moves each side of such a loop out by
 * its own clearance and joins the moved sides (null when the result folds over); WrapAround is the
 * fallback: the convex hull of the points moved out by one clearance. Dentro is the placer's
 * point-in-polygon test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalnoVan.Helpers.ColumnPlacer;

namespace RalnoVan.UI.Controls
{
    internal static class IrregularColumnGeometry
    {
        /// <summary>Lazo que pasa por todas las barras, en sentido antihorario.</summary>
        public static List<Pt2> StirrupThrough(IReadOnlyList<Pt2> barras)
        {
            var pts = new List<Pt2>();
            foreach (var p in barras)
                if (!pts.Contains(p)) pts.Add(p);
            if (pts.Count < 3) return pts;
            var c = new Pt2(pts.Average(p => p.X), pts.Average(p => p.Y));
            return pts.OrderBy(p => (p - c).Angle).ToList();
        }

        /// <summary>
        /// Desplaza cada lado i (de p[i] a p[i+1]) hacia fuera su holgura y une los lados movidos.
        /// </summary>
        public static List<Pt2>? OffsetOutward(IReadOnlyList<Pt2> lazo, IReadOnlyList<double> holguras)
        {
            int n = lazo.Count;
            if (n < 3) return null;
            bool invertido = AreaConSigno(lazo) < 0;
            var pts = invertido ? lazo.Reverse().ToList() : lazo.ToList();
            // Side i of the reversed loop is side n-2-i of the original one (mod n).
            double Holgura(int i)
            {
                int k = invertido ? ((n - 2 - i) % n + n) % n : i;
                return k < holguras.Count ? holguras[k] : holguras.Count > 0 ? holguras[holguras.Count - 1] : 0;
            }
            var res = new List<Pt2>(n);
            for (int i = 0; i < n; i++)
            {
                int ant = (i - 1 + n) % n;
                var (a0, d0) = LadoMovido(pts[ant], pts[i], Holgura(ant));
                var (a1, d1) = LadoMovido(pts[i], pts[(i + 1) % n], Holgura(i));
                if (d0.Length < 1e-9 || d1.Length < 1e-9) return null;
                double cruz = d0.Cross(d1);
                if (Math.Abs(cruz) < 1e-9)
                {
                    // Collinear sides: the vertex moves out along their common normal.
                    res.Add(a1);
                    continue;
                }
                double t = (a1 - a0).Cross(d1) / cruz;
                res.Add(a0 + d0 * t);
            }
            // A loop that turned over or shrank is no valid offset.
            if (AreaConSigno(res) <= AreaConSigno(pts)) return null;
            return res;
        }

        /// <summary>Envolvente convexa de los puntos, desplazada hacia fuera la holgura.</summary>
        public static List<Pt2> WrapAround(IReadOnlyList<Pt2> puntos, double holgura)
        {
            var casco = Envolvente(puntos);
            if (casco.Count < 3) return new List<Pt2>();
            var movido = OffsetOutward(casco, Enumerable.Repeat(Math.Max(0, holgura), casco.Count).ToList());
            return movido ?? casco;
        }

        /// <summary>
        /// Barras que pide un lazo para no pasar de la separación máxima: una por vértice como
        /// mínimo, y tantas como vanos de esa separación quepan en su perímetro.
        /// </summary>
        public static int SuggestBarCount(IReadOnlyList<Pt2> lazo, double separacionMaxima)
        {
            double perimetro = 0;
            for (int i = 0; i < lazo.Count; i++) perimetro += lazo[i].DistanceTo(lazo[(i + 1) % lazo.Count]);
            int porSeparacion = separacionMaxima > 0 ? (int)Math.Ceiling(perimetro / separacionMaxima - 1e-9) : 0;
            return Math.Max(lazo.Count, porSeparacion);
        }

        /// <summary>True si el punto cae dentro del polígono.</summary>
        public static bool Dentro(IReadOnlyList<Pt2> poligono, Pt2 p) => PlantaColumnas.Dentro(poligono, p);

        private static (Pt2 Origen, Pt2 Dir) LadoMovido(Pt2 a, Pt2 b, double h)
        {
            var d = b - a;
            if (d.Length < 1e-9) return (a, d);
            // In a counter-clockwise loop the outside of a side is on its right.
            var fuera = new Pt2(d.Y, -d.X).Normalized();
            return (a + fuera * h, d);
        }

        private static double AreaConSigno(IReadOnlyList<Pt2> pts)
        {
            double s = 0;
            for (int i = 0; i < pts.Count; i++)
                s += pts[i].Cross(pts[(i + 1) % pts.Count]);
            return s / 2;
        }

        private static List<Pt2> Envolvente(IReadOnlyList<Pt2> puntos)
        {
            var pts = puntos.Distinct().OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
            if (pts.Count < 3) return pts;
            var casco = new List<Pt2>();
            for (int pasada = 0; pasada < 2; pasada++)
            {
                int inicio = casco.Count;
                foreach (var p in pasada == 0 ? pts : Enumerable.Reverse(pts))
                {
                    while (casco.Count >= inicio + 2 && (casco[casco.Count - 1] - casco[casco.Count - 2]).Cross(p - casco[casco.Count - 2]) <= 0)
                        casco.RemoveAt(casco.Count - 1);
                    casco.Add(p);
                }
                casco.RemoveAt(casco.Count - 1);
            }
            return casco;
        }
    }
}
