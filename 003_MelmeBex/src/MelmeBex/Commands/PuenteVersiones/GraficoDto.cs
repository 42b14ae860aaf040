/*
 * Transfer object for graphic override values: line and cut colors as byte arrays, patterns as
 * strings, weights, surface and cut foreground and background settings, halftone and transparency.
 */
namespace MelmeBex.Commands.PuenteVersiones
{
    public sealed class GraficoDto
    {
        public int Category { get; set; }
        public bool Oculta { get; set; }
        public byte[] LineaColor { get; set; }
        public string LineaPatron { get; set; }
        /// <summary>
        /// LineaGrosor, CorteGrosor and Detalle start at -1 rather than 0.
        /// </summary>
        public int LineaGrosor { get; set; } = -1;
        public byte[] CorteColor { get; set; }
        public string CortePatron { get; set; }
        public int CorteGrosor { get; set; } = -1;
        public string SupFrente { get; set; }
        public byte[] SupFrenteColor { get; set; }
        public string SupFondo { get; set; }
        public byte[] SupFondoColor { get; set; }
        public string CorteFrente { get; set; }
        public byte[] CorteFrenteColor { get; set; }
        public string CorteFondo { get; set; }
        public byte[] CorteFondoColor { get; set; }
        public bool MedioTono { get; set; }
        public int Transparencia { get; set; }
        public int Detalle { get; set; } = -1;
    }
}
