/*
 * Holds the price-parameter settings, a value-with-source pair, and a resolver that picks the
 * first usable price. The resolver has no Revit dependency, so it runs and can be tested without a
 * Revit session.
 */
namespace MelmeBex.Models.Costos.Regional
{
    /// <summary>
    /// Configuración de resolución de precios: parámetros de precio que se
    /// consultan en orden y uso del costo incorporado del tipo.
    /// </summary>
    public sealed class BimCostConfig
    {
        /// <summary>
        /// The list order is the intended lookup priority, so reordering it changes which parameter
        /// wins when several carry a price.
        /// </summary>
        public System.Collections.Generic.List<string> ParametrosPrecio { get; set; } = new System.Collections.Generic.List<string>
        {
            "TELVIVIO_PRECIO_UNITARIO",
            "PrecioUnitario",
            "PRECIO_UNITARIO",
            "COSTO_UNITARIO",
            "CostoUnitario",
            "COSTO",
            "Unit Cost",
            "Costo Unitario",
        };
        public bool UsarCostBuiltIn { get; set; } = true;

        /// <summary>
        /// Default is a settable shared instance; changing its list or flag affects every reader of
        /// Default.
        /// </summary>
        public static BimCostConfig Default { get; set; } = new BimCostConfig();
    }

    /// <summary>Un candidato de precio junto con su procedencia.</summary>
    public readonly struct CandidatoPrecio
    {
        public string Fuente { get; }
        public decimal Valor { get; }
        public CandidatoPrecio(string fuente, decimal valor) { Fuente = fuente; Valor = valor; }
    }

    /// <summary>
    /// Resolución de precios del país. La lógica es pura (sin API de
    /// Revit) para correr sin instancia Revit.
    /// </summary>
    public static class BimCostResolver
    {
        /// <summary>Primer candidato &gt; 0; si ninguno y fallback &gt; 0 → (fallback, fuenteFallback); si no → (0, "Sin precio").</summary>
        public static (decimal Precio, string Fuente) Resolver(
            System.Collections.Generic.IEnumerable<CandidatoPrecio> candidatos,
            decimal fallback, string fuenteFallback)
        {
            // Candidates are tried in enumeration order, and zero or negative values are skipped.
            // For (A,0), (B,12.5), (C,9) the result is (12.5, "B").
            foreach (var c in candidatos)
                if (c.Valor > 0m) return (c.Valor, c.Fuente);
            // If every candidate is ≤ 0 and the fallback is 7, the result is (7, fuenteFallback).
            // If the fallback is also ≤ 0, the result is (0, "Sin precio").
            return fallback > 0m ? (fallback, fuenteFallback) : (0m, "Sin precio");
        }
    }
}
