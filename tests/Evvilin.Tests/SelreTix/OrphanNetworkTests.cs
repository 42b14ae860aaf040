/*
 * Tests how OrphanFinder.Buscar groups plumbing elements joined through connectors into networks
 * and reports those that reach no plumbing fixture or belong to no MEP system. Tubo builds a
 * straight pipe along the x axis with a connector at each end, and the tests link connectors with
 * ConnectTo to form the connected groups. Each reported network carries its member ids, a number,
 * its system name, a reason and its length in metres.
 */
using System.Linq;
using App.Layout;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Xunit;

namespace Evvilin.Tests.SelreTix
{
    // Orphan networks: connected groups of plumbing elements that reach no fixture or lie in no system.
    public class OrphanNetworkTests
    {
        /// <summary>
        /// Pipe from (x0, 0, 0) to (x1, 0, 0) in feet; sistema may be null to leave it outside any
        /// system. The connector at x0 is inserted first and the one at x1 second, which the tests
        /// rely on through First and Last.
        /// </summary>
        private static Pipe Tubo(Document doc, MEPSystem sistema, double x0, double x1)
        {
            var tubo = doc.Add(new Pipe
            {
                Category = new Category { Id = new ElementId(BuiltInCategory.OST_PipeCurves), Name = "Pipes" },
                MEPSystem = sistema,
                Location = new LocationCurve(Line.CreateBound(new XYZ(x0, 0, 0), new XYZ(x1, 0, 0)))
            });
            tubo.ConnectorManager.Connectors.Insert(new Connector { Owner = tubo, Origin = new XYZ(x0, 0, 0) });
            tubo.ConnectorManager.Connectors.Insert(new Connector { Owner = tubo, Origin = new XYZ(x1, 0, 0) });
            return tubo;
        }

        [Fact]
        public void NetworkReachingAFixtureInASystemIsNotAnOrphan()
        {
            var doc = new Document();
            var sistema = doc.Add(new MEPSystem { Name = "Desague" });
            Pipe tubo = Tubo(doc, sistema, 0, 10);
            var inodoro = doc.Add(new FamilyInstance { Category = new Category { Id = new ElementId(BuiltInCategory.OST_PlumbingFixtures) }, MEPModel = new MEPModel() });
            var desague = new Connector { Owner = inodoro };
            inodoro.MEPModel.ConnectorManager.Connectors.Insert(desague);
            // Joining the toilet's drain connector to the pipe's start puts a fixture in the same
            // network as a pipe that has a system, so nothing is reported.
            desague.ConnectTo(tubo.ConnectorManager.Connectors.First());

            Assert.Empty(OrphanFinder.Buscar(doc, new Element[] { tubo, inodoro }));
        }

        [Fact]
        public void LooseRunsAreGroupedAndMeasuredWithTheirReason()
        {
            var doc = new Document();
            Pipe a = Tubo(doc, null, 0, 10), b = Tubo(doc, null, 10, 20);
            // Connects a's end at x = 10 to b's start at x = 10, so a and b form one network with
            // neither a system nor a fixture.
            a.ConnectorManager.Connectors.Last().ConnectTo(b.ConnectorManager.Connectors.First());
            Pipe suelto = Tubo(doc, doc.Add(new MEPSystem { Name = "Agua fria" }), 50, 60);

            var redes = OrphanFinder.Buscar(doc, new Element[] { a, b, suelto });

            Assert.Equal(2, redes.Count);
            Assert.Equal(new[] { a.Id, b.Id }, redes[0].Ids);
            Assert.Equal(OrphanReason.SinAparatoNiSistema, redes[0].Motivo);
            // Two 10 ft pipes give 20 ft, and 20 × 0.3048 = 6.096 m, checked to six decimals.
            Assert.Equal(20 * 0.3048, redes[0].LongitudM, 6);
            // The loose pipe lies in a system but touches no fixture, so it forms the second
            // network, numbered 2, whose reason is the missing fixture alone.
            Assert.Equal(2, redes[1].Numero);
            Assert.Equal("Agua fria", redes[1].Sistema);
            Assert.Equal(OrphanReason.SinAparato, redes[1].Motivo);
        }
    }
}
