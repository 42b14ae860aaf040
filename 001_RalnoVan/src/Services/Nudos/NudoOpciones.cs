/*
 * Options for joint steel, filled by NudosWindow: automatic or manual stirrup spacing, the manual
 * spacing in millimetres, and whether steel already in the joint is replaced.
 */
namespace RalnoVan.Services.Nudos
{
    public sealed class NudoOpciones
    {
        public bool Automatico { get; set; } = true;
        public bool Reemplazar { get; set; }
        public double SeparacionMm { get; set; } = 100;
    }
}
