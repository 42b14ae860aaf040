/*
 * Tests the contract job in three parts: reading the model through the handler's external event,
 * laying out the priced table that ContractBuilder builds from resolved lines, and spelling
 * amounts in Spanish words for the payment clause. The detection test must call RequestDetection
 * before ExternalEvent.RunPending, because the Detected callback has not fired until the pending
 * event runs. The builder test gets its fixed Peruvian input from Resolved.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ContractDocuments;
using Excavation;
using Finishes;
using MelmeBex.Models.Contratos;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Quantities
{
    // The contracts job: the window's handler (ContractSource) builds the contract from the priced
    // take-off lines and writes it as PDF when Revit runs the external event.
    public class ContractTests
    {
        /// <summary>
        /// Builds a Peruvian input with two lines: a hand-priced line on Nivel 1 and a line with an
        /// empty level. Its total is 12.5 x 80 + 10 x 110 = 1000 + 1100 = 2100. Each test picks the
        /// scope mode and the output path.
        /// </summary>
        private static ContratoResolved Resolved(ContratoScopeMode modo, string ruta) => new ContratoResolved
        {
            CountryCode = "PE", CultureName = "es-PE", CurrencyCode = "PEN", CurrencySymbol = "S/",
            Datos = new ContratoProjectData { NombreObra = "Vivienda", Propietario = new ParteContractual { Nombre = "Ana" }, Contratista = new ParteContractual { Nombre = "Obras SAC" } },
            Config = new ContratoConfig { Modo = modo, OutputPath = ruta },
            Lineas =
            {
                new LineaContrato { Key = "concreto", Descripcion = "Concreto", Nivel = "Nivel 1", Unidad = "m3", CantidadMetrica = 12.5, PrecioUnitario = 80, PrecioManual = true },
                new LineaContrato { Key = "muro", Descripcion = "Muro", Nivel = "", Unidad = "m2", CantidadMetrica = 10, PrecioUnitario = 110 },
            }
        };

        [Fact]
        public void DetectionRequestMeasuresTheModelThroughTheExternalEvent()
        {
            // The third value that Model returns, the concrete material, is not needed here and is
            // discarded.
            var (doc, level, _) = TakeoffTests.Model();
            doc.ProjectInformation.Name = "Vivienda";
            doc.ProjectInformation.ClientName = "Ana";
            // A 10 m2 partition wall: its area and twice its area go to two items of its level.
            var wall = doc.Add(new Wall { Name = "M-1", LevelId = level.Id, Category = new Category { Id = new ElementId(BuiltInCategory.OST_Walls) } });
            // The area is given in the parameter's units through M2, and the detection reports it
            // back as the plain 10.
            wall.Parameters.Add(TakeoffTests.Param(BuiltInParameter.HOST_AREA_COMPUTED, 10 * TakeoffTests.M2));
            var app = new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) };
            var handler = new ContractSource();
            handler.Initialize();
            ContratoModelData? data = null;
            ProjectInfo2? info = null;
            // Keeps the callback's arguments so the asserts after the event runs can inspect what
            // the handler published.
            handler.Detected += (d, i) => { data = d; info = i; };
            try
            {
                handler.RequestDetection();
                // Requesting only queues the work, so nothing has been published yet.
                Assert.Null(data);
                ExternalEvent.RunPending(app);

                Assert.NotNull(data);
                Assert.Equal("Vivienda", info!.NombreObra);
                Assert.Equal("Ana", info.Propietario);
                // Only the PISO 1 items are compared, sorted so that the order the take-off emits
                // them in does not matter: 10 is the area and 20 is its double.
                Assert.Equal(new[] { 10.0, 20.0 }, data!.Partidas.Where(p => p.Nivel == "PISO 1").Select(p => p.Cantidad).OrderBy(c => c));
                Assert.Equal(new[] { "PISO 1" }, data.Niveles);
            }
            finally { handler.Dispose(); }
        }

        [Fact]
        public void PricedTableHasOneRowPerLineAndTheTotalInTheAmountColumn()
        {
            // PorPartidas scope with a null output path. The test reads only the returned
            // document's clauses.
            var d = new ContractBuilder().Build(Resolved(ContratoScopeMode.PorPartidas, null!));
            // Selects the priced table as the single table block, across all clauses, that has
            // exactly three right-aligned columns. Single throws if there are none or several.
            var tabla = d.Clausulas.SelectMany(c => c.Blocks).OfType<App.Quantities.TableBlock>().Single(t => t.RightAlignedColumns.Count == 3);

            // Whole-model scope: no level column, so 6 columns; 2 lines plus the total row.
            Assert.Equal(6, tabla.Headers.Count);
            Assert.Equal(3, tabla.Rows.Count);
            Assert.All(tabla.Rows, r => Assert.Equal(6, r.Count));
            // The last row is the total row, and index 5 is its sixth column, the amount. The
            // amount is formatted with two decimals in the es-PE culture and prefixed with the
            // currency symbol and a space.
            Assert.Equal("S/ " + 2100.0.ToString("0.00", System.Globalization.CultureInfo.GetCultureInfo("es-PE")), tabla.Rows.Last()[5]); // 12.5 x 80 + 10 x 110
        }

        [Fact]
        public void PaymentClauseSpellsNineHundredAndShortensUnoBeforeMilAndMillones()
        {
            // 21950 has no cents, so it ends in 00/100 and then the given currency code.
            Assert.Equal("veintiun mil novecientos cincuenta 00/100 XYZ", AmountWords.ToWords(21950, "XYZ"));
            // The .5 becomes 50/100. Uno shortens to un before millones, just as before mil in the
            // first case.
            Assert.Equal("treinta y un millones 50/100 XYZ", AmountWords.ToWords(31000000.5, "XYZ"));
        }
    }
}
