/*
 * Follows a floor drain from room to placed instance. DrainLocator.ReadAreas reads a 2 m by 1.5 m
 * bathroom. The area is marked, FixtureLayout.BuildPlans plans a drain in a free corner,
 * DrainLocator.ListTypes finds the one plumbing fixture type, and DrainLocator.Place puts a family
 * instance there. Each step takes the previous step's output, so they run in this order.
 */
using System.Collections.Generic;
using System.Linq;
using App.Layout;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Xunit;

namespace Evvilin.Tests.SelreTix
{
    // Floor drains: rooms read from the model, a drain placed in each marked room.
    public class FloorDrainPlacementTests
    {
        /// <summary>
        /// Converts metres to feet on the z = 0 plane.
        /// </summary>
        private static XYZ M(double x, double y) => new XYZ(x / 0.3048, y / 0.3048, 0);

        [Fact]
        public void FlatRoomGetsItsDrainInAFreeCornerAndItIsPlaced()
        {
            var doc = new Document();
            var nivel = doc.Add(new Level { Name = "N1" });
            var bano = doc.Add(new Room { Name = "Baño", Level = nivel });
            var esquinas = new[] { M(0, 0), M(2, 0), M(2, 1.5), M(0, 1.5) };
            // Joins each corner to the next, with (i + 1) % 4 closing the last corner back to the
            // first so the boundary is a closed loop.
            bano.Boundary.Add(esquinas.Select((p, i) => new BoundarySegment(Line.CreateBound(p, esquinas[(i + 1) % 4]))).ToList());
            var sumidero = doc.Add(new FamilySymbol { Name = "Sumidero 2\"", Category = new Category { Id = new ElementId(BuiltInCategory.OST_PlumbingFixtures), Name = "Aparatos" } });

            var ambientes = new Dictionary<long, Room>();
            List<FloorArea> areas = DrainLocator.ReadAreas(doc, ambientes, new Dictionary<long, FloorInfo>());
            // Marks the room so the planner produces a drain plan for it.
            areas[0].Marcado = true;
            PlacementSet plan = FixtureLayout.BuildPlans(areas, new ClearanceSettings());
            List<FamilyTypeInfo> tipos = DrainLocator.ListTypes(doc);
            // The document holds a single fixture type, so Single picks it.
            var reporte = DrainLocator.Place(doc, tipos.Single(), plan.Planes);

            // A 2 m × 1.5 m rectangle gives 3.0 m².
            Assert.Equal(3.0, areas[0].AreaM2, 6);
            Assert.Equal(PlacementOrigin.EsquinaLibre, plan.Planes.Single().Origen);
            Assert.Equal(1, reporte.Colocadas);
            Assert.IsType<FamilyInstance>(doc.GetElement(reporte.Nuevas.Single()));
        }
    }
}
