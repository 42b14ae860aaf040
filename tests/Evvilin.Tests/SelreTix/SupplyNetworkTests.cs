/*
 * Builds a three-pipe water network with two fixtures and gives each fixture its fixture units.
 * Routes are built from the origin pipe, and the worst point is checked for flow, friction loss
 * and final pressure. A second case leaves out the material's C coefficient and expects the
 * pressure to stay open.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Electrical.Catalog;
using Xunit;

namespace Evvilin.Tests.SelreTix
{
    // Hydraulic calculation (CmdCalculoHidraulico): the water network walked from the origin pipe, the worst point found and sized.
    public class SupplyNetworkTests
    {
        /// <summary>
        /// Converts metres to feet on each axis; for example, 10 m becomes 10 / 0.3048 ≈ 32.81 ft.
        /// </summary>
        private static XYZ M(double x, double y, double z) => new XYZ(x / 0.3048, y / 0.3048, z / 0.3048);

        private static Pipe Tubo(Document doc, ElementId tipo, XYZ a, XYZ b)
        {
            Pipe tubo = Pipe.Create(doc, ElementId.InvalidElementId, tipo, ElementId.InvalidElementId, a, b);
            tubo.Diameter = 0.025 / 0.3048;
            return tubo;
        }

        private static FamilyInstance Aparato(Document doc, XYZ p)
        {
            var aparato = doc.Add(new FamilyInstance { Name = "Lavatorio", Category = new Category { Id = new ElementId(BuiltInCategory.OST_PlumbingFixtures) }, MEPModel = new MEPModel(), Location = new LocationPoint(p) });
            aparato.MEPModel.ConnectorManager.Connectors.Insert(new Connector { Owner = aparato, Origin = p });
            return aparato;
        }

        /// <summary>
        /// Links the connector of tubo that lies within 1e-6 ft of punto to the connector of otro
        /// at that same point. If otro is an MEPCurve, its own manager is used; otherwise its
        /// MEPModel's is. First throws if either side has no connector there.
        /// </summary>
        private static void Unir(MEPCurve tubo, XYZ punto, Element otro)
        {
            Connector a = tubo.ConnectorManager.Connectors.Cast<Connector>().First(c => c.Origin.DistanceTo(punto) < 1e-6);
            ConnectorManager gestor = (otro as MEPCurve)?.ConnectorManager ?? ((FamilyInstance)otro).MEPModel.ConnectorManager;
            a.ConnectTo(gestor.Connectors.Cast<Connector>().First(c => c.Origin.DistanceTo(punto) < 1e-6));
        }

        /// <summary>
        /// In metres, the trunk is the origin pipe and runs 10 m. From its end, a 3 m riser goes up
        /// to the high fixture and a 2 m branch goes to the low fixture.
        /// </summary>
        private static (Document Doc, Pipe Origen, FamilyInstance Alto, FamilyInstance Bajo) Red()
        {
            var doc = new Document();
            var pvc = doc.Add(new PipeType { Name = "PVC" });
            Pipe troncal = Tubo(doc, pvc.Id, M(0, 0, 0), M(10, 0, 0));
            Pipe subida = Tubo(doc, pvc.Id, M(10, 0, 0), M(10, 0, 3));
            Pipe ramal = Tubo(doc, pvc.Id, M(10, 0, 0), M(12, 0, 0));
            FamilyInstance alto = Aparato(doc, M(10, 0, 3));
            FamilyInstance bajo = Aparato(doc, M(12, 0, 0));
            Unir(troncal, M(10, 0, 0), subida);
            Unir(troncal, M(10, 0, 0), ramal);
            Unir(subida, M(10, 0, 3), alto);
            Unir(ramal, M(12, 0, 0), bajo);
            return (doc, troncal, alto, bajo);
        }

        [Fact]
        public void TheHighestFixtureIsTheWorstPointAndItsPressureDropsByLossAndRise()
        {
            var (doc, origen, alto, bajo) = Red();
            var aparatos = SupplyCalculator.ReadFixtures(doc).ToDictionary(a => a.Id);
            aparatos[alto.Id.Value].UnidadesGasto = 3;
            aparatos[bajo.Id.Value].UnidadesGasto = 5;

            var red = SupplyCalculator.Construir(doc, origen.Id, aparatos);
            var proyecto = new PlumbingProject { PresionEntradaM = 20 };
            proyecto.CoeficienteC["PVC"] = 150;
            var peor = SupplyCalculator.PeorPunto(red, proyecto).Value;

            // There is one route per fixture, and the fixture 3 m up is the worst point even
            // though the low one has more units.
            Assert.Equal(2, red.Count);
            Assert.Same(aparatos[alto.Id.Value], peor.Ruta.Aparato);
            SegmentCalculation troncal = peor.Calculo.Tramos[0], subida = peor.Calculo.Tramos[1];
            // The trunk carries both fixtures, 3 + 5 = 8 units, while the riser carries only the
            // high fixture's 3.
            Assert.Equal(8, troncal.Tramo.UnidadesAcumuladas, 6);
            Assert.Equal(0.29, troncal.CaudalLs.Value, 6);
            Assert.Equal(0.12, subida.CaudalLs.Value, 6);
            Assert.Equal(3, subida.Tramo.DesnivelM, 6);
            // The final pressure is the 20 m inlet less each segment's loss, less the 3 m rise.
            Assert.Equal(20 - troncal.PerdidaM.Value - subida.PerdidaM.Value - 3, peor.Calculo.PresionFinalM.Value, 6);
            Assert.True(peor.Calculo.PresionSuficiente);
        }

        [Fact]
        public void WithoutTheMaterialsCoefficientThePressureCannotBeClosed()
        {
            var (doc, origen, alto, bajo) = Red();
            var aparatos = SupplyCalculator.ReadFixtures(doc).ToDictionary(a => a.Id);
            aparatos[alto.Id.Value].UnidadesGasto = 3;
            aparatos[bajo.Id.Value].UnidadesGasto = 5;

            var peor = SupplyCalculator.PeorPunto(SupplyCalculator.Construir(doc, origen.Id, aparatos), new PlumbingProject { PresionEntradaM = 20 }).Value;

            Assert.Equal(new[] { "PVC" }, SupplyCalculator.GetMaterialNames(new[] { peor.Ruta }));
            // Both segments lack a C coefficient for PVC, so no final pressure is given and the
            // supply is not judged sufficient.
            Assert.Equal(2, peor.Calculo.SinC.Count());
            Assert.Null(peor.Calculo.PresionFinalM);
            Assert.False(peor.Calculo.PresionSuficiente);
        }
    }
}
