/*
 * What one EmisorNudos.GenerarMuchos call did: joints armed, stirrups placed, joints whose old steel
 * was replaced, and columns skipped for lack of a beam or of a stirrup template.
 */
namespace RalnoVan.Helpers
{
    /// <summary>Las cifras de una tanda de nudos.</summary>
    public sealed class ResultadoNudos
    {
        public int Nudos { get; set; }
        public int Estribos { get; set; }
        public int Reemplazados { get; set; }
        public int SinViga { get; set; }
        public int SinPlantilla { get; set; }
    }
}
