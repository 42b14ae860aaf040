/*
 * Counts of model elements by kind, with a grand total.
 */
namespace Evvilin.Structural.Models.StructuralIntelligence
{
    /// <summary>
    /// Estadísticas conteo por tipo
    /// </summary>
    public sealed class EstadisticasModeloDto
    {
        public int TotalVigas { get; set; }
        public int TotalColumnas { get; set; }
        public int TotalZapatas { get; set; }
        public int TotalMuros { get; set; }
        public int TotalLosas { get; set; }
        public int TotalArmaduras { get; set; }
        public int TotalOtros { get; set; }

        /// <summary>
        /// The sum is recomputed on every read: 3 beams, 4 columns and nothing else give 7.
        /// </summary>
        public int TotalElementos => TotalVigas + TotalColumnas + TotalZapatas + 
                                      TotalMuros + TotalLosas + TotalArmaduras + TotalOtros;
    }
}
