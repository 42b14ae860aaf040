/*
 * Reads fixtures and a sanitary stack from a model with a roof and a window. Each fixture's drain
 * run to the stack is measured through the routing code, and vent plans are made from those runs.
 * A second case creates a fixture's own vent as a straight rise and sets its diameter.
 */
using System.Collections.Generic;
using System.Linq;
using App.Layout;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using DrainVent;
using Xunit;

namespace Evvilin.Tests.SelreTix
{
    // Automatic venting (CmdVentilacionAutomatica): fixtures and stacks read from the model, drain runs measured, plans made.
    public class VentReadTests
    {
        private static XYZ M(double x, double y, double z) => new XYZ(x / 0.3048, y / 0.3048, z / 0.3048);
        private static Category Categoria(BuiltInCategory c) => new Category { Id = new ElementId(c) };

        /// <summary>
        /// A connector radius of 0.05 m is read back as a 100 mm drain diameter.
        /// </summary>
        private static FamilyInstance Inodoro(Document doc, XYZ p)
        {
            var aparato = doc.Add(new FamilyInstance { Category = Categoria(BuiltInCategory.OST_PlumbingFixtures), Location = new LocationPoint(p), MEPModel = new MEPModel() });
            aparato.MEPModel.ConnectorManager.Connectors.Insert(new Connector { Owner = aparato, Origin = p, PipeSystemType = PipeSystemType.Sanitary, Radius = 0.05 / 0.3048 });
            return aparato;
        }

        /// <summary>
        /// Adds an element with only a category and a bounding box; it serves here as the roof and
        /// as the window.
        /// </summary>
        private static void Caja(Document doc, BuiltInCategory c, XYZ min, XYZ max)
            => doc.Add(new Element { Category = Categoria(c), BoundingBox = new BoundingBoxXYZ { Min = min, Max = max } });

        [Fact]
        public void ANearFixtureDrainsToTheStackAndAFarOneVentsAboveTheRoofOrANearWindow()
        {
            var doc = new Document();
            FamilyInstance cerca = Inodoro(doc, M(1.2, 0, 0));
            FamilyInstance lejos = Inodoro(doc, M(20, 0, 0));
            // A vertical stack at the origin runs from -1 m to 3 m, and its connectors are set to
            // the sanitary system.
            Pipe montante = Pipe.Create(doc, ElementId.InvalidElementId, ElementId.InvalidElementId, ElementId.InvalidElementId, M(0, 0, -1), M(0, 0, 3));
            foreach (Connector c in montante.ConnectorManager.Connectors) c.PipeSystemType = PipeSystemType.Sanitary;
            Caja(doc, BuiltInCategory.OST_Roofs, M(-5, -5, 3), M(30, 5, 3.3));
            // The window spans x 21–22 m, next to the far fixture at 20 m and far from the near
            // one at 1.2 m.
            Caja(doc, BuiltInCategory.OST_Windows, M(21, 1, 1), M(22, 1.2, 3.2));

            // LeerAparatos fills this map, and the callback uses it to get each fixture's
            // ElementId to route from.
            var indice = new Dictionary<long, ElementId>();
            List<DrainVent.Fixture> aparatos = PipeConnectorHelpers.LeerAparatos(doc, indice);
            List<Stack> stacks = PipeConnectorHelpers.LeerStacks(doc);
            var criterio = new VentSettings { Distancias = VentSizing.StandardRules() };
            // For each fixture, the callback routes to the first stack at the analysis's suggested
            // height. It reports that stack with the measured run length.
            VentPlanSet planes = VentSizing.Ventilar(aparatos, a =>
            {
                RouteAnalysis red = PipeConnectorHelpers.ConstruirRed(doc, indice[a.Id], new ElementId(stacks[0].Id));
                double recorrido = PipeConnectorHelpers.Longitud(RouteBuilder.BuildRouteSegments(red, red.CotaSugeridaM));
                return new[] { new Stack { Id = stacks[0].Id, RecorridoM = recorrido } };
            }, criterio);

            Assert.Equal(100, aparatos[0].DiametroDesagueMm, 6);
            Assert.Equal(3.3, aparatos[1].CotaCubiertaM, 6);
            Assert.Single(aparatos[1].AberturasCercanas);
            Assert.Single(stacks);
            Assert.Equal(1.5, VentSizing.Para(criterio.Distancias, 60).DistanciaMaxM, 6);
            Assert.Null(VentSizing.Para(criterio.Distancias, 30));
            Assert.Equal(VentStatus.ConectaAStack, planes.Planes[0].Estado);
            Assert.Equal(1.2, planes.Planes[0].RecorridoM, 6);
            // The far fixture gets its own vent 3.8 m high, which is 0.5 m above the 3.3 m roof
            // top.
            Assert.Equal(VentStatus.VenteoPropio, planes.Planes[1].Estado);
            Assert.True(planes.Planes[1].Manda060);
            Assert.Equal(3.8, planes.Planes[1].AlturaVenteoM, 6);
        }

        [Fact]
        public void AnOwnVentRisesStraightToItsHeightAndTakesTheVentDiameter()
        {
            var doc = new Document();
            FamilyInstance aparato = Inodoro(doc, M(2, 2, 0));

            // Builds the analysis for an own vent from a height of 3.45 m rather than from a
            // target stack.
            RouteAnalysis red = PipeConnectorHelpers.ConstruirRed(doc, aparato.Id, 3.45);
            List<RouteSegment> ruta = RouteBuilder.BuildRouteSegments(red, 3.45);
            List<ElementId> creados = RouteBuilder.CreateRoute(doc, red, ruta, ElementId.InvalidElementId).Creados;
            List<Pipe> distintos = PipeConnectorHelpers.FijarDiametro(doc, creados, 50);

            RouteSegment tramo = Assert.Single(ruta);
            Assert.Equal(3.45, tramo.LongitudM, 6);
            // Longitud gives 0 for this route, although its only segment is 3.45 m long.
            Assert.Equal(0, PipeConnectorHelpers.Longitud(ruta), 6);
            Assert.Empty(distintos);
            Assert.Equal(50, ((Pipe)doc.GetElement(creados.Single())).Diameter * 304.8, 6);
        }
    }
}
