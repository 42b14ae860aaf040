/*
 * Tests BalanceEntry's derived values. The outflow is return plus extraction, and the difference
 * is a percentage of the larger of supply and outflow. The tests also cover
 * BalanceOrdering.Balance, which sums each terminal's flow per Space under the classification of
 * the system its connector belongs to. It then judges each space against a tolerance.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using CompletenessCheck;
using Xunit;

namespace Evvilin.Tests.SelreTix
{
    // Air balance: supply against return plus extraction, as a share of the larger flow.
    public class AirBalanceTests
    {
        [Fact]
        public void DifferenceIsMeasuredAgainstTheLargerFlow()
        {
            // Outflow is 80 + 10 = 90. The difference of 10 over the larger flow of 100 gives 10
            // %, which Desvio holds as the fraction 0.10.
            var espacio = new BalanceEntry { ImpulsionLs = 100, RetornoLs = 80, ExtraccionLs = 10 };

            Assert.Equal(90, espacio.SalidaLs, 6);
            Assert.Equal(10, espacio.DiferenciaPct, 6);
            Assert.Equal(0.10, espacio.Desvio, 6);
        }

        private static FamilyInstance Terminal(Document doc, Space espacio, MEPSystem sistema, double litros)
        {
            // The terminal belongs to a space and reaches its system through a single connector.
            var terminal = doc.Add(new FamilyInstance { Space = espacio, MEPModel = new MEPModel() });
            terminal.MEPModel.ConnectorManager.Connectors.Insert(new Connector { Owner = terminal, MEPSystem = sistema });
            var caudal = new Parameter("Flow", StorageType.Double) { Id = new ElementId(BuiltInParameter.RBS_DUCT_FLOW_PARAM) };
            // Flow is stored in ft³/s; one ft³ is 28.316846592 L, so 100 L/s is about 3.53.
            caudal.Set(litros / 28.316846592);
            terminal.Parameters.Add(caudal);
            return terminal;
        }

        [Fact]
        public void TerminalsAreSummedPerSpaceBySystemAndJudged()
        {
            var doc = new Document();
            MEPSystem Sistema(MEPSystemClassification c) => doc.Add(new MEPSystem { TypeId = doc.Add(new MechanicalSystemType { SystemClassification = c }).Id });
            MEPSystem impulsion = Sistema(MEPSystemClassification.SupplyAir), retorno = Sistema(MEPSystemClassification.ReturnAir);
            Space oficina = doc.Add(new Space { Name = "Oficina" }), sala = doc.Add(new Space { Name = "Sala" });

            // The last argument, 10, is the tolerance.
            var filas = BalanceOrdering.Balance(doc, new Element[]
            {
                Terminal(doc, oficina, impulsion, 100), Terminal(doc, oficina, retorno, 95),
                Terminal(doc, sala, impulsion, 100), Terminal(doc, sala, retorno, 60),
            }, 10);

            BalanceEntry deOficina = filas.Single(f => f.Nombre == "Oficina"), deSala = filas.Single(f => f.Nombre == "Sala");
            Assert.Equal(100, deOficina.ImpulsionLs, 6);
            Assert.Equal(2, deOficina.Difusores);
            // The office has 100 in and 95 out, a 5 % difference within 10, so it is balanced. The
            // room has 100 in and 60 out, a 40 % difference with supply ahead, so it is
            // pressurised.
            Assert.Equal(AirVerdict.Equilibrado, deOficina.Veredicto);
            Assert.Equal(AirVerdict.EnPresion, deSala.Veredicto);
        }

        [Fact]
        public void SpaceWithoutAirHasNoDifference()
        {
            var espacio = new BalanceEntry();
            // With no flow at all, the difference is 0 rather than a division by zero.
            Assert.Equal(0.0, espacio.DiferenciaPct);
        }
    }
}
