/*
 * Immutable 2D point or vector in millimetres, with U across the wall section and V in elevation.
 * It supplies the addition, subtraction, scaling, length and distance used by the section outlines
 * and the run splitting.
 */
using System;

namespace RalnoVan.Services.MuroEspecial
{
    /// <summary>Punto o vector de la sección, en milímetros.</summary>
    public readonly struct PuntoMuro
    {
        public PuntoMuro(double u, double v)
        {
            U = u;
            V = v;
        }

        public double U { get; }
        public double V { get; }

        public static PuntoMuro operator +(PuntoMuro a, PuntoMuro b) => new PuntoMuro(a.U + b.U, a.V + b.V);
        public static PuntoMuro operator -(PuntoMuro a, PuntoMuro b) => new PuntoMuro(a.U - b.U, a.V - b.V);
        /// <summary>
        /// Scales both components, for example to offset a point by one bar diameter along a unit
        /// direction.
        /// </summary>
        public static PuntoMuro operator *(PuntoMuro a, double k) => new PuntoMuro(a.U * k, a.V * k);

        public double Largo => Math.Sqrt(U * U + V * V);

        /// <summary>Vector de largo uno; si es casi nulo, hacia arriba.</summary>
        public PuntoMuro Unitario()
        {
            double largo = Largo;
            return largo < 1e-9 ? new PuntoMuro(0, 1) : new PuntoMuro(U / largo, V / largo);
        }

        public double Distancia(PuntoMuro otro) => (this - otro).Largo;

        /// <summary>
        /// Prints one decimal per component, separated by a semicolon, using current-culture
        /// formatting.
        /// </summary>
        public override string ToString() => string.Format("({0:F1}; {1:F1})", U, V);
    }
}
