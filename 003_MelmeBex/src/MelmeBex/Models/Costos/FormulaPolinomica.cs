/*
 * Holds a price-adjustment formula for a budget as a list of monomials, each with a weight, a base
 * index and a current index. ReajusteMensual is a row that applies a factor to a monthly amount.
 * Each monomial computes its own Aporte, and the formula exposes the sum of the weights and a
 * validity check; the sum of the Aportes is not computed here.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelmeBex.Models.Costos
{
    /// <summary>
    /// Fórmula polinómica de reajuste del presupuesto: Kr = Σ aᵢ × (Iᵢ_actual / Iᵢ_base)
    /// con Σ aᵢ = 1. Cada monomio toma los índices del catálogo ReajusteIndice;
    /// el índice actual se refresca desde las importaciones INEI del catálogo.
    /// </summary>
    public class FormulaPolinomica
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string PresupuestoId { get; set; } = "";
        public string Nombre { get; set; } = "Fórmula Principal";
        /// <summary>Fecha de cierre del presupuesto (determina el período base del índice).</summary>
        public DateTime FechaBase { get; set; } = DateTime.Today;
        public List<MonomioPolinomico> Monomios { get; set; } = new List<MonomioPolinomico>();
        public DateTime FechaCreacion { get; set; } = DateTime.Now;

        /// <summary>Σ aᵢ — debe ser ~1 (validado con tolerancia en la UI y el servicio).</summary>
        public decimal SumaCoeficientes => Monomios.Sum(m => m.Coeficiente);
        /// <summary>
        /// Example with the default tolerance: weights 0.4, 0.35 and 0.249 sum to 0.999, a gap of
        /// exactly 0.001, which still passes; a sum of 0.998 fails.
        /// </summary>
        public bool Valida(decimal tolerancia = 0.001m) => Math.Abs(SumaCoeficientes - 1m) <= tolerancia;
    }

    /// <summary>
    /// Monomio a × (I_actual / I_base). El índice base es el del mes de cierre del
    /// presupuesto; el actual se toma del último período disponible en el catálogo.
    /// </summary>
    public class MonomioPolinomico
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        /// <summary>e1..en u otro rótulo corto.</summary>
        public string Simbolo { get; set; } = "a";
        public string Descripcion { get; set; } = "";
        /// <summary>Código del índice en el catálogo ("" = constante 100).</summary>
        public string IndiceCodigo { get; set; } = "";
        public decimal Coeficiente { get; set; }
        public decimal IndiceBase { get; set; } = 100m;
        public decimal IndiceActual { get; set; } = 100m;
        /// <summary>
        /// Example: weight 0.4, base 400 and current 420 give 0.4 × 1.05 = 0.42. A zero base yields
        /// 0 instead of the exception a decimal division by zero would throw. With the default
        /// indices of 100 and 100, the contribution equals the weight.
        /// </summary>
        public decimal Aporte => IndiceBase == 0 ? 0 : Coeficiente * (IndiceActual / IndiceBase);
    }

    /// <summary>
    /// Fila de la tabla de reajuste mensual (parte del informe de valorización):
    /// el monto del mes se multiplica por el factor k correspondiente.
    /// </summary>
    public class ReajusteMensual
    {
        public DateTime Periodo { get; set; }
        public decimal FactorK { get; set; }
        public decimal MontoBase { get; set; }
        public decimal MontoReajustado { get; set; }
        public decimal Diferencia => MontoReajustado - MontoBase;
        /// <summary>
        /// MontoBase 1000 and MontoReajustado 1050 give a Diferencia of 50 and a variation of 5%; a
        /// zero base returns 0 instead of dividing.
        /// </summary>
        public decimal VariacionPct => MontoBase == 0 ? 0 : (Diferencia / MontoBase) * 100m;
    }
}
