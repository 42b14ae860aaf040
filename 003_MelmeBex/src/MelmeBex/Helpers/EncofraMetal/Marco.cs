/*
 * Defines a section frame that maps local u, v, w offsets in metres onto document points in feet,
 * and maps them back again. The constructor normalizes the axes, so one metre-to-feet scale
 * applies along each of them. Trasladado and Local are both built on P.
 */
using System;
using Autodesk.Revit.DB;
using MelmeBex.Models.EncofraMetal;

namespace MelmeBex.Helpers.EncofraMetal
{
    /// <summary>
    /// Sección de una pieza metálica llevada al marco de su guía: u = a lo ancho del elo,
    /// v = canto fuera de plano (contra el anfitrión en la pared; hacia arriba en la losa),
    /// w = a lo largo de la guía (positivo en sentido de la guía).
    /// </summary>
    public readonly struct Marco
    {
        public XYZ Origen { get; }
        public XYZ U { get; }
        public XYZ V { get; }
        public XYZ N { get; }
        public Marco(XYZ origen, XYZ u, XYZ v, XYZ n)
        { Origen = origen; U = u.Normalize(); V = v.Normalize(); N = n.Normalize(); }

        /// <summary>
        /// P multiplies local metre offsets by this value, and Local divides by it.
        /// </summary>
        public const double FeetPerMeter = 1.0 / 0.3048;

        /// <summary>
        /// E.g. with U along X, P(1, 0) lies 1/0.3048 ≈ 3.2808 feet from the origin along X.
        /// </summary>
        public XYZ P(double u, double v, double w = 0)
            => Origen + (U * u + V * v + N * w) * FeetPerMeter;
        public XYZ P(Point2D p, double w = 0) => P(p.X, p.Y, w);

        /// <summary>Desplazamiento del origen del marco (en m propios de esta cara).</summary>
        public Marco Trasladado(double u, double v, double w = 0)
            => new Marco(P(u, v, w), U, V, N);

        /// <summary>
        /// U/V/N LOCALES de un punto del documento en este marco. Es la inversa de <see cref="P(double, double, double)"/>,
        /// y la necesita quien rota una sección alrededor de un punto ajeno al eje.
        /// </summary>
        public (double U, double V, double W) Local(XYZ p)
        {
            // The dot products recover u, v and w as the inverse of P only when U, V and N are
            // perpendicular, and the constructor does not check this.
            var d = (p - Origen) / FeetPerMeter;
            return (d.DotProduct(U), d.DotProduct(V), d.DotProduct(N));
        }
    }
}
