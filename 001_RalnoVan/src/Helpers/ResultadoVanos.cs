/*
 * What one VanosService.Generar call did: openings reinforced, bars placed, and openings skipped
 * because no host wall or slab was found.
 */
namespace RalnoVan.Helpers
{
    /// <summary>Las cifras de una tanda de vanos.</summary>
    public sealed class ResultadoVanos
    {
        public int Vanos { get; set; }
        public int Barras { get; set; }
        public int SinAnfitrion { get; set; }
    }
}
