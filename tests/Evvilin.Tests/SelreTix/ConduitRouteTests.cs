/*
 * Reads one lighting circuit through CircuitSizer.Leer and splits its route into hops with
 * RouteHelper.BuildSegments. On level N1 a panel sits at x 0 ft, two fixtures in its electrical
 * system sit at 20 ft and 10 ft, and a third fixture at 30 ft belongs to no circuit. The read
 * returns the circuit, the panel name and the loose fixture, and the route goes panel → 10 ft → 20
 * ft.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Electrical.Catalog;
using Xunit;

namespace Evvilin.Tests.SelreTix
{
    // Conduit routing: a circuit is read from its panel and fixtures on the level, and routed hop by hop.
    public class ConduitRouteTests
    {
        /// <summary>
        /// Places a family instance of the given category on the level at point (xFt, 0, 0), in
        /// feet.
        /// </summary>
        private static FamilyInstance Aparato(Document doc, Level nivel, BuiltInCategory cat, double xFt)
            => doc.Add(new FamilyInstance { Category = new Category { Id = new ElementId(cat) }, LevelId = nivel.Id, Location = new LocationPoint(new XYZ(xFt, 0, 0)) });

        [Fact]
        public void LightingCircuitIsReadFromItsPanelAndRoutedHopByHop()
        {
            var doc = new Document();
            var nivel = doc.Add(new Level { Name = "N1" });
            var tablero = Aparato(doc, nivel, BuiltInCategory.OST_ElectricalEquipment, 0);
            var sistema = doc.Add(new ElectricalSystem { PanelName = "TD-1", BaseEquipment = tablero });
            sistema.Elements.Insert(Aparato(doc, nivel, BuiltInCategory.OST_LightingFixtures, 20));
            // Inserted after the 20 ft fixture, yet the first hop runs 10 ft (3.048 m) and the
            // total is 20 ft (6.096 m). Following insertion order would give 20 + 10 = 30 ft, so
            // the route visits the nearer fixture first.
            sistema.Elements.Insert(Aparato(doc, nivel, BuiltInCategory.OST_LightingFixtures, 10));
            // Not added to any system, so it comes back as the single loose fixture in Sueltas.
            Aparato(doc, nivel, BuiltInCategory.OST_LightingFixtures, 30);

            var lectura = CircuitSizer.Leer(doc, nivel, LoadScope.Iluminacion);

            var circuito = Assert.Single(lectura.Circuitos);
            Assert.Equal(new[] { "TD-1" }, lectura.Paneles);
            Assert.Single(lectura.Sueltas);
            var tramos = RouteHelper.BuildSegments(circuito);
            Assert.Equal(2, tramos.Count);
            Assert.Equal(3.048, tramos[0].LargoM, 6);
            Assert.Equal(6.096, tramos.Sum(t => t.LargoM), 6);
        }
    }
}
