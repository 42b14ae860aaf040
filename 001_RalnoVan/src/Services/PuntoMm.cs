/*
 * A point or vector in millimetres, for the wire-tie geometry, which stays in millimetres until
 * WireTieService converts it to the host's feet.
 */
using System;

namespace RalnoVan.Services
{
    /// <summary>Punto o vector en milímetros.</summary>
    public readonly struct PuntoMm
    {
        public PuntoMm(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double Largo => Math.Sqrt(X * X + Y * Y + Z * Z);
        /// <summary>El vector unitario; el vector nulo queda nulo.</summary>
        public PuntoMm Unitario => Largo < 1e-12 ? this : this * (1.0 / Largo);

        public double Punto(PuntoMm o) => X * o.X + Y * o.Y + Z * o.Z;
        public PuntoMm Cruz(PuntoMm o) => new PuntoMm(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public double Distancia(PuntoMm o) => (this - o).Largo;

        public static PuntoMm operator +(PuntoMm a, PuntoMm b) => new PuntoMm(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static PuntoMm operator -(PuntoMm a, PuntoMm b) => new PuntoMm(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static PuntoMm operator -(PuntoMm a) => new PuntoMm(-a.X, -a.Y, -a.Z);
        public static PuntoMm operator *(PuntoMm a, double k) => new PuntoMm(a.X * k, a.Y * k, a.Z * k);

        public override string ToString() => $"({X:0.#}, {Y:0.#}, {Z:0.#})";
    }
}
