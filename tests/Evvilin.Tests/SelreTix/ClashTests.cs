/*
 * Checks that ClashDetector.Detect finds only the overlap between a drain pipe and a duct and
 * ranks it high. The document holds a drain pipe, a duct crossing it, and a branch pipe whose box
 * also overlaps the drain. The branch is joined to the drain through a pair of connectors, so that
 * second overlap is not reported.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using CompletenessCheck;
using Xunit;

namespace Evvilin.Tests.SelreTix
{
    // Prioritized clashes: a drain pipe through a duct ranks above a duct through a tray.
    public class ClashTests
    {
        /// <summary>
        /// Builds an axis-aligned box from two corners, with the first corner as Min and the second
        /// as Max, so each x0, y0, z0 must not exceed its x1, y1, z1.
        /// </summary>
        private static BoundingBoxXYZ Caja(double x0, double y0, double z0, double x1, double y1, double z1) =>
            new BoundingBoxXYZ { Min = new XYZ(x0, y0, z0), Max = new XYZ(x1, y1, z1) };

        [Fact]
        public void GravityPipeClashRanksHighAndConnectedRunsAreIgnored()
        {
            var doc = new Document();
            var tubo = doc.Add(new Pipe { Name = "Desagüe", Category = new Category { Id = new ElementId(BuiltInCategory.OST_PipeCurves) }, BoundingBox = Caja(0, 0, 0, 10, 0.5, 0.5) });
            // Overlaps the drain box in x 4 to 6, y 0 to 0.5 and z 0 to 0.5, a volume of 2 × 0.5 ×
            // 0.5 = 0.5 cubic feet, which is why a positive volume in litres is expected.
            var ducto = doc.Add(new Duct { Name = "Ducto", Category = new Category { Id = new ElementId(BuiltInCategory.OST_DuctCurves) }, BoundingBox = Caja(4, -2, -0.5, 6, 2, 1) });
            // This box overlaps the drain only between x 9 and 10, so it would be a second clash
            // unless the connector link below excludes it.
            var unido = doc.Add(new Pipe { Name = "Ramal", Category = new Category { Id = new ElementId(BuiltInCategory.OST_PipeCurves) }, BoundingBox = Caja(9, 0, 0, 12, 0.5, 0.5) });
            var ct = new Connector { Owner = tubo };
            tubo.ConnectorManager.Connectors.Insert(ct);
            var cu = new Connector { Owner = unido };
            unido.ConnectorManager.Connectors.Insert(cu);
            // Joining the two connectors makes the drain and branch one connected run, and that is
            // what keeps their overlap out of the result.
            ct.ConnectTo(cu);

            var choques = ClashDetector.Detect(doc, new Element[] { tubo, ducto, unido }, false);

            var choque = Assert.Single(choques);
            Assert.Equal(Prioridad.Alto, choque.Prioridad);
            // Both id pairs are sorted before comparing, because the order of IdA and IdB is not
            // fixed here.
            Assert.Equal(new[] { tubo.Id, ducto.Id }.OrderBy(i => i.Value), new[] { choque.IdA, choque.IdB }.OrderBy(i => i.Value));
            Assert.True(choque.VolumenLitros > 0);
        }
    }
}
