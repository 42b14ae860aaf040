/*
 * Progress snapshot for a long operation; nothing here ties Porcentaje to the two counts, so
 * callers set each one.
 */
namespace Evvilin.Structural.Models.StructuralIntelligence
{
    /// <summary>
    /// Reporte de progreso de operaciones largas
    /// </summary>
    public sealed class ProgresoOperacionDto
    {
        public double Porcentaje { get; set; }

        public int ElementosProcesados { get; set; }

        public int TotalElementos { get; set; }

        public string Mensaje { get; set; } = string.Empty;

        /// <summary>
        /// A new report starts as in progress.
        /// </summary>
        public EstadoProcesamiento Estado { get; set; } = EstadoProcesamiento.EnProceso;
    }
}
