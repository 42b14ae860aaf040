/*
 * Options for opening reinforcement, filled by VanosWindow: bar type names, which bar families to
 * place (edge bars, diagonals, both faces), bars per side and the lengths, spacing and cover in
 * millimetres.
 */
namespace RalnoVan.Acciones.RefuerzoVanos
{
    public sealed class OpcionesVano
    {
        public string TipoBorde { get; set; } = string.Empty;
        public string TipoDiagonal { get; set; } = string.Empty;
        public bool Bordes { get; set; } = true;
        public bool Diagonales { get; set; } = true;
        public bool AmbasCaras { get; set; }
        public int BarrasPorLado { get; set; } = 1;
        public double ProlongacionMm { get; set; } = 600;
        public double DiagonalMm { get; set; } = 900;
        public double SeparacionMm { get; set; } = 60;
        public double RecubrimientoMm { get; set; } = 25;
    }
}
