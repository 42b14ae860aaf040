/*
 * Exercises the wall-outlet pipeline on a rectangular room. PlacementGeometry.ContornoEn reads the
 * room outline, WallObstacleScanner.PanosEn turns its boundary walls into panels with their
 * obstacles, WallPlanner.Calcular proposes outlets along those panels, and
 * WallObstacleScanner.Colocar places them in the model. Each step takes the previous step's
 * output, so the outline and panels are built before planning and placing. After placing, the
 * static WallObstacleScanner.Revisado holds a summary with the level name and a count of outlets
 * outside the room.
 */
using System.Collections.Generic;
using System.Linq;
using App.Layout;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Electrical.Catalog;
using Xunit;

namespace Evvilin.Tests.SelreTix
{
    // Wall outlets (CmdColocarTomacorrientes): a room's wall panels read from its outline, outlets proposed along them and placed.
    public class OutletLayoutTests
    {
        /// <summary>
        /// Converts metres to Revit's internal feet by dividing by 0.3048, so M(6, 0) is about
        /// 19.685 ft along x.
        /// </summary>
        private static XYZ M(double x, double y) => new XYZ(x / 0.3048, y / 0.3048, 0);

        /// <summary>A 6 m by 3 m room closed by four walls, with a door in the first one.</summary>
        private static (Document Doc, Room Sala) Ambiente(string nombre)
        {
            var doc = new Document();
            Level nivel = Level.Create(doc, 0);
            nivel.Name = "Nivel 1";
            var esquinas = new[] { M(0, 0), M(6, 0), M(6, 3), M(0, 3) };
            var lazo = new List<BoundarySegment>();
            for (int i = 0; i < 4; i++)
            {
                // The (i + 1) % 4 index wraps the last corner back to the first, closing the loop
                // with four wall segments, each tied to its wall through ElementId.
                Line linea = Line.CreateBound(esquinas[i], esquinas[(i + 1) % 4]);
                Wall muro = Wall.Create(doc, linea, ElementId.InvalidElementId, nivel.Id, 10, 0, false, false);
                lazo.Add(new BoundarySegment(linea) { ElementId = muro.Id });
                // The door spans 2.5 to 3.5 m along the first wall and 0.1 m to either side of it,
                // with its top at 7 ft, so it shows up as an opening on panel 0.
                if (i == 0)
                    doc.Add(new FamilyInstance { Name = "Puerta", Host = muro, BoundingBox = new BoundingBoxXYZ { Min = M(2.5, -0.1), Max = new XYZ(3.5 / 0.3048, 0.1 / 0.3048, 7) } });
            }
            var sala = doc.Add(new Room { Name = nombre, Level = nivel, LevelId = nivel.Id, Boundary = { lazo } });
            return (doc, sala);
        }

        [Fact]
        public void OutletsAreSpacedAlongEachPanelAroundTheDoorAndPlacedOnTheLevel()
        {
            var (doc, sala) = Ambiente("Sala");
            Footprint contorno = PlacementGeometry.ContornoEn(sala);
            List<Wall2> panos = WallObstacleScanner.PanosEn(doc, sala, contorno);
            var simbolo = doc.Add(new FamilySymbol { Name = "Doble", Category = new Category { Id = new ElementId(BuiltInCategory.OST_ElectricalFixtures) } });
            // The symbol added on the line before is the only electrical-fixture type in the
            // document, so Single picks it.
            FamilyTypeEntry tipo = WallObstacleScanner.Disponibles(doc).Single();

            Layout2 plan = WallPlanner.Calcular(contorno, panos, WallPlanner.ClassifyRoom(sala.Name), SizingTables.GetFixtureLayout(ProjectRegion.Peru), false, new List<Solid2>());
            List<ElementId> nuevos = WallObstacleScanner.Colocar(doc, sala, plan, tipo, contorno);

            Assert.Equal(4, panos.Count);
            Assert.Equal(ObstacleKind.Vano, panos[0].Estorbos.Single().Clase);
            Assert.True(tipo.Soportada);
            // No outlet on panel 0 may fall between 2.45 and 3.55 m along the wall, the 2.5–3.5 m
            // door widened by 0.05 m on each side.
            Assert.All(plan.Tomas.Where(t => t.Pano == 0), t => Assert.True(t.Recorrido < 2.45 || t.Recorrido > 3.55));
            Assert.True(plan.Colocables >= 4);
            Assert.Equal(plan.Colocables, nuevos.Count);
            // Every placed outlet sits 0.4 m above the level, read back from its location Z in
            // feet.
            Assert.All(nuevos, id => Assert.Equal(0.4, ((LocationPoint)doc.GetElement(id).Location).Point.Z * 0.3048, 6));
            Assert.Equal("Nivel 1", WallObstacleScanner.Revisado.Nivel);
            Assert.Equal(0, WallObstacleScanner.Revisado.FueraDelAmbiente);
        }

        [Fact]
        public void ABathGetsASingleOutletAtCounterHeight()
        {
            var (doc, sala) = Ambiente("Baño");
            Footprint contorno = PlacementGeometry.ContornoEn(sala);
            List<Wall2> panos = WallObstacleScanner.PanosEn(doc, sala, contorno);

            // Passing RoomKind.Bano directly skips ClassifyRoom; the bath gets exactly one outlet,
            // at 1.1 m.
            Layout2 plan = WallPlanner.Calcular(contorno, panos, RoomKind.Bano, SizingTables.GetFixtureLayout(ProjectRegion.Peru), false, new List<Solid2>());

            Outlet toma = Assert.Single(plan.Tomas);
            Assert.Equal(1.1, toma.AlturaM, 6);
        }
    }
}
