/*
 * Holds an immutable interval along the wall, from Desde to Hasta, flagged when it is a
 * compensador; Largo is Hasta − Desde, and nothing checks the order of the two ends.
 */
namespace MelmeBex.Models.EncofraMetal
{
    /// <summary>
    /// Tramo a lo largo del muro, que puede ser un compensador.
    /// </summary>
    public readonly struct Tramo
    {
        public double Desde { get; }
        public double Hasta { get; }
        public bool Compensador { get; }

        public Tramo(double desde, double hasta, bool compensador)
        {
            Desde = desde;
            Hasta = hasta;
            Compensador = compensador;
        }

        public double Largo => Hasta - Desde;

        /// <summary>
        /// For example, 1.2 to 2.45 as a compensador prints 1.200-2.450 C, with the current
        /// culture's decimal separator.
        /// </summary>
        public override string ToString()
            => $"{Desde:0.000}-{Hasta:0.000}{(Compensador ? " C" : "")}";

    }
}
