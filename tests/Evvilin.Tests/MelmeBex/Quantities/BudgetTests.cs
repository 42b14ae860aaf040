using MelmeBex.Models.Costos;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Quantities
{
    // The budget job: items times unit prices, overheads, profit and tax give the budget total.
    public class BudgetTests
    {
        private static Presupuesto Budget(bool taxOnProfitOnly)
        {
            var concreto = new Partida { Codigo = "03.02.01", Descripcion = "CONCRETO EN COLUMNAS", Unidad = "m3", Metrado = 12.5m, PrecioUnitario = 80m };
            // An item priced by its unit-price analysis: 0.5 labour days at 100 plus 2 bags at 30 = 110 per m2; the declared 999 is ignored.
            var apu = new AnalisisPrecioUnitario();
            apu.Recursos.Add(new RecursoAPU { Tipo = TipoInsumo.ManoObra, Cantidad = 0.5m, PrecioUnitario = 100m });
            apu.Recursos.Add(new RecursoAPU { Tipo = TipoInsumo.Material, Cantidad = 2m, PrecioUnitario = 30m });
            var muro = new Partida { Codigo = "04.01.01", Descripcion = "MUROS Y TABIQUERIA", Unidad = "m2", Metrado = 10m, PrecioUnitario = 999m, APU = apu };
            var estructuras = new Titulo { Codigo = "03", Descripcion = "ESTRUCTURAS", Partidas = { concreto } };
            var arquitectura = new Titulo { Codigo = "04", Descripcion = "ARQUITECTURA", SubTitulos = { new Titulo { Codigo = "04.01", Partidas = { muro } } } };
            return new Presupuesto
            {
                GastosGenerales = 10m, Utilidad = 8m, IGV = 18m, ImpuestoSoloSobreUtilidad = taxOnProfitOnly,
                Titulos = { estructuras, arquitectura },
            };
        }

        [Fact]
        public void TotalIsDirectCostPlusOverheadProfitAndTax()
        {
            var p = Budget(taxOnProfitOnly: false);

            Assert.Equal(2100m, p.CostoDirecto);        // 12.5 x 80 + 10 x 110
            Assert.Equal(210m, p.MontoGastosGenerales);
            Assert.Equal(168m, p.MontoUtilidad);
            Assert.Equal(2478m, p.Subtotal);
            Assert.Equal(446.04m, p.MontoIGV);
            Assert.Equal(2924.04m, p.Total);
        }

        [Fact]
        public void TaxOnProfitOnlyRegionTaxesTheProfit()
        {
            var p = Budget(taxOnProfitOnly: true);

            Assert.Equal(30.24m, p.MontoIGV);          // 18 % of the 168 profit
            Assert.Equal(2508.24m, p.Total);
        }

        [Fact]
        public void CashFlowCollectsEachMonthOneMonthLateLessTheAdvance()
        {
            var meses = new System.Collections.Generic.List<AvanceMensual>
            {
                new AvanceMensual { CostoMensual = 100m }, new AvanceMensual { CostoMensual = 200m }, new AvanceMensual { CostoMensual = 300m },
            };

            var flujo = new Budgeting.CashFlowCalculator().BuildCashFlow(meses, adelantoDirecto: 20m, duracionMeses: 30);

            Assert.Equal(new[] { 120m, -20m, 200m }, flujo.ConvertAll(f => f.Ingreso));   // advance 20 % of 600, then last month's cost
            Assert.Equal(new[] { 20m, -200m, -300m }, flujo.ConvertAll(f => f.SaldoAcumulado));
        }
    }
}
