/*
 * One column outline read from a CAD layer for ColumnModelingWindow. Each closed loop of the layer
 * gives one: a circle is Circular; a polygon is read in the frame of its longest edge, where four
 * corners make a rectangle, six an L and eight a T. The centroid is the centre of the outline's box
 * in that frame, Width runs along the longest edge and Height across it; for an L the arms are the
 * thicknesses of its two legs, for a T the web width (BrazoAncho) and the flange depth (BrazoAlto).
 * Esquinas are the corners in that frame, relative to the centroid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RalnoVan.Helpers
{
    public sealed class FeelingArmature
    {
        private const double Tol = 1e-4;

        public FormaColumna Shape { get; private set; }
        public XYZ Centroid { get; private set; } = XYZ.Zero;
        public double RotationRad { get; private set; }
        public double WidthFt { get; private set; }
        public double HeightFt { get; private set; }
        public double BrazoAnchoFt { get; private set; }
        public double BrazoAltoFt { get; private set; }
        public List<XYZ> Esquinas { get; private set; } = new List<XYZ>();

        /// <summary>
        /// The column outlines of the curves; <paramref name="descartadas"/> counts the curves that
        /// close no loop.
        /// </summary>
        public static List<FeelingArmature> Delimitar(List<Curve> curves, out int descartadas)
        {
            var loops = CadGeometryService.ChainCurvesIntoLoops(curves);
            descartadas = Math.Max(0, curves.Count - loops.Sum(l => l.Count()));
            var salida = new List<FeelingArmature>();
            foreach (var loop in loops)
            {
                var col = Leer(loop.ToList());
                if (col != null) salida.Add(col);
            }
            return salida;
        }

        private static FeelingArmature? Leer(List<Curve> curvas)
        {
            if (curvas.All(c => c is Arc))
            {
                var arco = (Arc)curvas[0];
                return new FeelingArmature
                {
                    Shape = FormaColumna.Circular, Centroid = arco.Center,
                    WidthFt = 2 * arco.Radius, HeightFt = 2 * arco.Radius,
                };
            }
            var larga = curvas.OfType<Line>().OrderByDescending(l => l.Length).FirstOrDefault();
            if (larga == null) return null;
            var u = new XYZ(larga.Direction.X, larga.Direction.Y, 0).Normalize();
            var v = new XYZ(-u.Y, u.X, 0);
            // Corners: the start of each straight edge where the direction turns.
            var pts = curvas.Select(c => c.GetEndPoint(0)).ToList();
            var esquinas = new List<XYZ>();
            for (int i = 0; i < pts.Count; i++)
            {
                XYZ prev = pts[(i + pts.Count - 1) % pts.Count], p = pts[i], next = pts[(i + 1) % pts.Count];
                var d1 = (p - prev).Normalize(); var d2 = (next - p).Normalize();
                if (d1.CrossProduct(d2).GetLength() > Tol) esquinas.Add(p);
            }
            var loc = esquinas.Select(p => new XYZ(p.DotProduct(u), p.DotProduct(v), 0)).ToList();
            double x0 = loc.Min(p => p.X), x1 = loc.Max(p => p.X), y0 = loc.Min(p => p.Y), y1 = loc.Max(p => p.Y);
            double cx = (x0 + x1) / 2, cy = (y0 + y1) / 2;
            var col = new FeelingArmature
            {
                Shape = loc.Count == 6 ? FormaColumna.LShape : loc.Count == 8 ? FormaColumna.TShape : FormaColumna.Rectangular,
                RotationRad = Math.Atan2(u.Y, u.X),
                WidthFt = x1 - x0,
                HeightFt = y1 - y0,
                Esquinas = loc.Select(p => new XYZ(p.X - cx, p.Y - cy, 0)).ToList(),
            };
            var c = u * cx + v * cy;
            col.Centroid = new XYZ(c.X, c.Y, pts[0].Z);

            bool Borde(double a, double b) => Math.Abs(a - b) < Tol;
            // Reflex corners lie on no side of the box.
            var dentro = loc.Where(p => !Borde(p.X, x0) && !Borde(p.X, x1) && !Borde(p.Y, y0) && !Borde(p.Y, y1)).ToList();
            if (col.Shape == FormaColumna.LShape && dentro.Count == 1)
            {
                var r = dentro[0];
                // The box corner the L lacks; each leg runs along the box sides away from it.
                var falta = new[] { new XYZ(x0, y0, 0), new XYZ(x1, y0, 0), new XYZ(x0, y1, 0), new XYZ(x1, y1, 0) }
                    .First(k => !loc.Any(p => Borde(p.X, k.X) && Borde(p.Y, k.Y)));
                col.BrazoAnchoFt = Math.Abs(r.X - (Borde(falta.X, x0) ? x1 : x0));
                col.BrazoAltoFt = Math.Abs(r.Y - (Borde(falta.Y, y0) ? y1 : y0));
            }
            else if (col.Shape == FormaColumna.TShape && dentro.Count == 2)
            {
                XYZ a = dentro[0], b = dentro[1];
                if (Borde(a.Y, b.Y))
                {
                    // Web along Height: the flange is the side holding both ends of the width.
                    col.BrazoAnchoFt = Math.Abs(a.X - b.X);
                    double ala = loc.Count(p => Borde(p.Y, y0)) == 2 && loc.Any(p => Borde(p.Y, y0) && Borde(p.X, x0)) ? y0 : y1;
                    col.BrazoAltoFt = Math.Abs(a.Y - ala);
                }
                else
                {
                    col.BrazoAnchoFt = Math.Abs(a.Y - b.Y);
                    double ala = loc.Any(p => Borde(p.X, x0) && Borde(p.Y, y0)) && loc.Any(p => Borde(p.X, x0) && Borde(p.Y, y1)) ? x0 : x1;
                    col.BrazoAltoFt = Math.Abs(a.X - ala);
                }
            }
            return col;
        }
    }
}
