/*
 * One filler brick of the lightening grid, in the grid's plane coordinates: S along the joists and
 * T across them. S0..S1 and T0..T1 bound the (possibly trimmed) piece, CeldaT0..CeldaT1 the whole
 * cell of its row; Estado tells a whole piece from a trimmed edge piece.
 */
namespace MelmeBex.Models.Ladrillo
{
    public sealed class PiezaAligerante
    {
        public int Fila { get; set; }
        public int Columna { get; set; }
        public double S0 { get; set; }
        public double S1 { get; set; }
        public double T0 { get; set; }
        public double T1 { get; set; }
        public double CeldaT0 { get; set; }
        public double CeldaT1 { get; set; }
        public EstadoPieza Estado { get; set; }

        /// <summary>Length along the joists.</summary>
        public double Largo => S1 - S0;

        /// <summary>Width across the joists.</summary>
        public double Ancho => T1 - T0;

        public double TMedio => (T0 + T1) / 2.0;

        public double SMedio => (S0 + S1) / 2.0;

        /// <summary>A piece with some length and width left after trimming.</summary>
        public bool Viable => Largo > 0 && Ancho > 0;
    }
}
