/*
 * Builds a month-by-month cash flow. Each period's cost is paid out in its own month, an advance
 * is received in the first month, and each month's cost is billed back a fixed number of months
 * later, with the advance deducted from the first billing. Saldo is the monthly net and
 * SaldoAcumulado is its running sum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelmeBex.Models.Costos;

namespace Budgeting
{
    /// <summary>
    /// Projected cash-flow: offsets an advance payment against the monthly
    /// progress billing. Pure local calculation, no API access.
    /// </summary>
    public class CashFlowCalculator
    {
        /// <summary>
        /// Para cada mes, Egreso = costo del mes; Ingreso = el adelanto en el primer
        /// mes más el costo del mes cobrado con desfase (descontando el adelanto en
        /// el primer cobro). Saldo = Ingreso − Egreso. SaldoAcumulado va sumando el
        /// saldo mensual.
        /// </summary>
        public List<CashFlowRow> BuildCashFlow(List<AvanceMensual> periodos,
            decimal adelantoDirecto = 20m, int duracionMeses = 30)
        {
            var resultado = new List<CashFlowRow>();
            // Null or empty input returns an empty list.
            if (periodos == null || periodos.Count == 0) return resultado;

            decimal costoTotal = 0;
            foreach (var p in periodos) costoTotal += p.CostoMensual;

            // The advance is a percentage of the summed monthly costs; e.g. costs 100, 200 and 300
            // with 20 give 600 × 0.20 = 120.
            var montoAdelanto = costoTotal * (adelantoDirecto / 100);
            // Integer division turns duracionMeses into the billing lag in months: values from 30
            // to 59 give 1, anything below 30 gives 0, and Math.Max holds a negative result at 0.
            var mesesAmortizacion = Math.Max(0, duracionMeses / 30);

            decimal saldoAcumulado = 0;
            for (int i = 0; i < periodos.Count; i++)
            {
                var mes = periodos[i];
                decimal egreso = mes.CostoMensual;
                decimal ingreso = 0;

                if (i == 0) ingreso += montoAdelanto;

                // Period i collects the cost of period i minus the lag. With lag 1 and the costs
                // above, month 0 gets 120 and pays 100 (saldo 20); month 1 collects 100 − 120 =
                // −20 and pays 200 (accumulated −200); month 2 collects 200 and pays 300
                // (accumulated −300). With lag 0, month 0 gets 120 + 100 − 120 = 100. Costs of the
                // final lag months are never collected within the returned rows.
                int idxAmort = i - mesesAmortizacion;
                if (idxAmort >= 0 && idxAmort < periodos.Count)
                    ingreso += periodos[idxAmort].CostoMensual - (idxAmort == 0 ? montoAdelanto : 0);

                var saldo = ingreso - egreso;
                saldoAcumulado += saldo;
                resultado.Add(new CashFlowRow
                {
                    Periodo = mes.Periodo,
                    Etiqueta = mes.Etiqueta,
                    Egreso = egreso,
                    Ingreso = ingreso,
                    Saldo = saldo,
                    SaldoAcumulado = saldoAcumulado,
                });
            }

            return resultado;
        }

        /// <summary>
        /// Output row; Ingreso and Saldo can be negative because the advance is subtracted from the
        /// first billing.
        /// </summary>
        public class CashFlowRow
        {
            public DateTime Periodo { get; set; }
            public string Etiqueta { get; set; } = GenericTerms.EmptyPlaceholder;
            public decimal Egreso { get; set; }
            public decimal Ingreso { get; set; }
            public decimal Saldo { get; set; }
            public decimal SaldoAcumulado { get; set; }
        }
    }
}
