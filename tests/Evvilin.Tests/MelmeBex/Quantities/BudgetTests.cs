/*
 * Checks the cost side of the budgeting code. A shared helper builds a two-title budget with one
 * item priced directly and one priced by its unit-price analysis. The Presupuesto totals are
 * checked under both tax rules. Other cases cover the monthly cash flow, the two-step sync plan
 * that only records rows once told to, and reading a semicolon-separated file with a quoted field.
 */
using System.Linq;
using MelmeBex.Models.Costos;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Quantities
{
    // The budget job: items times unit prices, overheads, profit and tax give the budget total.
    public class BudgetTests
    {
        /// <summary>
        /// One item sits directly under its title and the other inside a subtitle, so the direct
        /// cost has to sum across nesting levels.
        /// </summary>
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
            // Overheads, profit and tax are given as percentages: 10, 8 and 18.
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
            // Overheads are 10 % of the 2100 direct cost.
            Assert.Equal(210m, p.MontoGastosGenerales);
            // Profit is 8 % of the direct cost, 2100, not of direct cost plus overheads.
            Assert.Equal(168m, p.MontoUtilidad);
            // 2100 + 210 + 168 = 2478.
            Assert.Equal(2478m, p.Subtotal);
            // Tax is 18 % of the 2478 subtotal.
            Assert.Equal(446.04m, p.MontoIGV);
            Assert.Equal(2924.04m, p.Total);
        }

        [Fact]
        public void TaxOnProfitOnlyRegionTaxesTheProfit()
        {
            var p = Budget(taxOnProfitOnly: true);

            Assert.Equal(30.24m, p.MontoIGV);          // 18 % of the 168 profit
            // 2478 + 30.24 = 2508.24.
            Assert.Equal(2508.24m, p.Total);
        }

        [Fact]
        public void CashFlowCollectsEachMonthOneMonthLateLessTheAdvance()
        {
            var meses = new System.Collections.Generic.List<AvanceMensual>
            {
                new AvanceMensual { CostoMensual = 100m }, new AvanceMensual { CostoMensual = 200m }, new AvanceMensual { CostoMensual = 300m },
            };

            // Monthly costs total 600, so a 20 % advance is 120.
            var flujo = new Budgeting.CashFlowCalculator().BuildCashFlow(meses, adelantoDirecto: 20m, duracionMeses: 30);

            Assert.Equal(new[] { 120m, -20m, 200m }, flujo.ConvertAll(f => f.Ingreso));   // advance 20 % of 600, then last month's cost
            // Each balance is the previous balance plus this month's income less this month's
            // cost. 0 + 120 - 100 = 20, then 20 - 20 - 200 = -200, then -200 + 200 - 300 = -300.
            Assert.Equal(new[] { 20m, -200m, -300m }, flujo.ConvertAll(f => f.SaldoAcumulado));
        }

        [Fact]
        public void SyncRetryAfterAFailedWriteAppendsTheNewRowAgain()
        {
            // All three caches and the index start empty, so every item of the budget is new.
            var p = Budget(taxOnProfitOnly: false);
            var estado = new Budgeting.BudgetIndex();
            var precios = new ContractDocuments.PriceCache();
            var insumos = new ContractDocuments.PriceCache();
            var metrados = new ContractDocuments.PriceCache();

            // The first batch is never written (the workbook was locked), so its recordar is not called.
            var primero = Budgeting.BudgetFile.BuildSyncPlan(p, null, estado, precios, insumos, metrados, out _);
            // The index is unchanged since the first call, so the retry plans the same rows again.
            var reintento = Budgeting.BudgetFile.BuildSyncPlan(p, null, estado, precios, insumos, metrados, out var recordar);

            // The budget's two items give two new rows.
            Assert.Equal(2, primero.FilasNuevas.Count);
            Assert.Equal(primero.FilasNuevas.Select(f => f.FilaMatriz), reintento.FilasNuevas.Select(f => f.FilaMatriz));   // rows 5 and 6 again
            // The retry plans no cell updates.
            Assert.Empty(reintento.Celdas);
            // Calling recordar is what records the rows in the index. Only after that does the
            // next plan come out empty.
            recordar();
            Assert.True(Budgeting.BudgetFile.BuildSyncPlan(p, null, estado, precios, insumos, metrados, out _).Vacio);
        }

        [Fact]
        public void ImportedTextKeepsAQuotedDescriptionWithTheSeparatorInOneColumn()
        {
            string ruta = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "presupuesto-" + System.Guid.NewGuid().ToString("N") + ".csv");
            // Fields are separated by semicolons. The quoted description holds a separator and
            // stays one field, while the unquoted inch mark in the third line is kept as a literal
            // character.
            System.IO.File.WriteAllLines(ruta, new[] { "01;OBRAS PROVISIONALES", "01.01;\"Cerco; malla\";m;40;12.5", "01.02;Tubo PVC 1/2\" SAP;m;10;3" });
            try
            {
                var p = new Budgeting.BudgetImporter().ReadBudget(ruta);

                // The single title holds the two items through its subtitles rather than directly.
                var partidas = p!.Titulos.Single().SubTitulos.SelectMany(t => t.Partidas).ToList();
                Assert.Equal(new[] { "Cerco; malla", "Tubo PVC 1/2\" SAP" }, partidas.Select(x => x.Descripcion));
                Assert.Equal(new[] { "m", "m" }, partidas.Select(x => x.Unidad));
                Assert.Equal(new[] { 40m, 10m }, partidas.Select(x => x.Metrado));
                Assert.Equal(new[] { 12.5m, 3m }, partidas.Select(x => x.PrecioUnitario));
            }
            finally { System.IO.File.Delete(ruta); }
        }
    }
}
