/*
 * Checks Quantifier.Check against per-category clearance rules: for each given element it reports
 * whether the front, sides and top are free, whether it complies overall, and which elements
 * invade. Here a cabinet sits 0.5 m in front of a panel, inside the 1.0 m front clearance.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Electrical.Catalog;
using Xunit;

namespace Evvilin.Tests.SelreTix
{
    // Maintenance clearances: what stands in front of a panel invades its service space.
    public class ServiceSpaceTests
    {
        /// <summary>
        /// Box from (x0, y0) to (x1, y1) in metres, 2 m tall, converted to feet.
        /// </summary>
        private static BoundingBoxXYZ Caja(double x0, double y0, double x1, double y1) =>
            new BoundingBoxXYZ { Min = new XYZ(x0 / 0.3048, y0 / 0.3048, 0), Max = new XYZ(x1 / 0.3048, y1 / 0.3048, 2 / 0.3048) };

        [Fact]
        public void CabinetInFrontOfAPanelInvadesItsFront()
        {
            var doc = new Document();
            var tablero = doc.Add(new FamilyInstance { Name = "TG", Category = new Category { Id = new ElementId(BuiltInCategory.OST_ElectricalEquipment), Name = "Equipos" }, BoundingBox = Caja(0, 0, 0.6, 0.3) });
            doc.Add(new FamilyInstance { Name = "Mueble", Category = new Category { Id = new ElementId(BuiltInCategory.OST_Furniture), Name = "Mobiliario" }, BoundingBox = Caja(0, 0.8, 0.6, 1.2) });
            // The rule is keyed by the category's integer id and asks for 1.0 m in front, 0.6 m at
            // the sides and 0.6 m above.
            var criterios = new List<ClearanceRule> { new ClearanceRule { CategoriaId = (int)BuiltInCategory.OST_ElectricalEquipment, FrenteM = 1.0, LadosM = 0.6, ArribaM = 0.6 } };

            var fichas = Quantifier.Check(doc, new Element[] { tablero }, criterios);

            var ficha = Assert.Single(fichas);
            // The panel ends at y = 0.3 and the cabinet starts at y = 0.8, a 0.5 m gap, so only
            // the front fails.
            Assert.False(ficha.Cumple);
            Assert.False(ficha.FrenteLibre);
            Assert.True(ficha.LadosLibres && ficha.ArribaLibre);
            Assert.Equal("Mueble", ficha.Invasores.Single().Nombre);
        }
    }
}
