/*
 * The section scales (1:n) a detailing order may take besides the automatic one.
 */
namespace RalnoVan.Helpers
{
    public static class EscalasDespiece
    {
        /// <summary>Escalas normalizadas de detalle, de la mayor a la menor.</summary>
        public static readonly int[] EscalasNormalizadas = { 10, 20, 25, 50, 75, 100 };
    }
}
