/*
 * Places ceiling lights in a 6 m × 4 m room whose unbounded height is 2.8 m.
 * PlacementGeometry.GetObstacles keeps only the column inside the room. LayoutSolver.BuildLayout
 * lays a grid over the room's contour around that obstacle, and MatchPoints finds no ceiling
 * hosts. Colocar then places one instance per placeable point at the room's height. A second test
 * drives LayoutSolver directly on a footprint in metres, checking point states, the spacing taken
 * from where points end up, and how states change after a point is moved and rechecked.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Electrical.Catalog;
using Xunit;

namespace Evvilin.Tests.SelreTix
{
    // Ceiling lights (CmdColocarIluminarias): a room's grid of luminaires around its columns, placed at the room's height.
    public class LuminaireLayoutTests
    {
        /// <summary>
        /// Converts metres to feet, with z defaulting to the floor.
        /// </summary>
        private static XYZ M(double x, double y, double z = 0) => new XYZ(x / 0.3048, y / 0.3048, z / 0.3048);

        [Fact]
        public void AColumnInsideTheRoomIsAnObstacleAndLevelBasedLightsGoUpToTheRoomHeight()
        {
            var doc = new Document();
            Level nivel = Level.Create(doc, 0);
            var esquinas = new[] { M(0, 0), M(6, 0), M(6, 4), M(0, 4) };
            var lazo = Enumerable.Range(0, 4).Select(i => new BoundarySegment(Line.CreateBound(esquinas[i], esquinas[(i + 1) % 4]))).ToList<BoundarySegment>();
            // The 2.8 m unbounded height is the height the level-based lights are expected to be
            // placed at.
            var sala = doc.Add(new Room { Name = "Oficina", Number = "101", Level = nivel, LevelId = nivel.Id, UnboundedHeight = 2.8 / 0.3048, Boundary = { lazo } });
            // This column's box (x 2.8 to 3.2, y 1.8 to 2.2) lies inside the room. The next one,
            // at 8 m, lies outside the 6 × 4 m room and is not an obstacle.
            doc.Add(new Element { Name = "Columna", Category = new Category { Id = new ElementId(BuiltInCategory.OST_StructuralColumns) }, BoundingBox = new BoundingBoxXYZ { Min = M(2.8, 1.8), Max = M(3.2, 2.2, 3) } });
            doc.Add(new Element { Name = "Afuera", Category = new Category { Id = new ElementId(BuiltInCategory.OST_StructuralColumns) }, BoundingBox = new BoundingBoxXYZ { Min = M(8, 8), Max = M(8.4, 8.4, 3) } });
            doc.Add(new FamilySymbol { Name = "Plafón", Category = new Category { Id = new ElementId(BuiltInCategory.OST_LightingFixtures) } });

            List<Zone> obstaculos = PlacementGeometry.GetObstacles(doc, sala);
            PlacementSpec tipo = PlacementGeometry.GetLuminaireTypes(doc).Single();
            // The 1.0 here is the minimum distance; the second test sets it to 0.0 and 1.3 to show
            // its effect.
            LayoutPlan plan = LayoutSolver.BuildLayout(PlacementGeometry.ContornoEn(sala), obstaculos, 4, 1.0, 0.5);
            // No ceilings are given and all four flags are false, so no point gets a host.
            PlacementResult anfitriones = PlacementGeometry.MatchPoints(plan, new CeilingSet(), new[] { false, false, false, false });
            // The selector returns the same type for every point.
            List<ElementId> nuevos = PlacementGeometry.Colocar(doc, sala, plan, anfitriones, p => tipo);

            // The label is the room number followed by its name.
            Assert.Equal("101 Oficina", PlacementGeometry.GetRoomLabel(sala));
            Assert.Equal("Columna", obstaculos.Single().Nombre);
            Assert.False(tipo.NecesitaAnfitrion);
            Assert.Equal(plan.Colocables, nuevos.Count);
            Assert.True(nuevos.Count > 0);
            // Every light's Z is 2.8 m, the room's height, because the type needs no host.
            Assert.All(nuevos, id => Assert.Equal(2.8, ((LocationPoint)doc.GetElement(id).Location).Point.Z * 0.3048, 6));
        }

        [Fact]
        public void ALightMovedOffAColumnSetsTheSpacingAndStaysDisplacedAfterAnEdit()
        {
            Footprint sala = Footprint.Create(new List<Point2D> { new Point2D(0, 0), new Point2D(6, 0), new Point2D(6, 4), new Point2D(0, 4) }, null);
            // The column covers x 1.0 to 2.5 and y 0.6 to 1.5, in the same metre units as the
            // footprint.
            var columna = new List<Zone> { new Zone { Caja = new BoundingBox { MinX = 1.0, MinY = 0.6, MaxX = 2.5, MaxY = 1.5 } } };

            // Without a minimum distance the spacing still comes from where the lights end up.
            LayoutPlan libre = LayoutSolver.BuildLayout(sala, columna, 4, 0.0, 0.5);
            Assert.Equal(PlacementState.Desplazada, libre.Puntos[0].Estado);
            // The spacing equals the distance between points 0 and 2 after the move, not a fixed
            // grid pitch.
            Assert.Equal(libre.Puntos[0].Position.DistanceTo(libre.Puntos[2].Position), libre.SeparacionM, 6);
            Assert.True(libre.SeparacionM < 1.5);

            // Too close at first; once its neighbour is moved away it is shown as displaced again.
            LayoutPlan plan = LayoutSolver.BuildLayout(sala, columna, 4, 1.3, 0.5);
            // With a 1.3 m minimum, the light pushed off the column ends up too close to a
            // neighbour.
            Assert.Equal(PlacementState.MuyJunta, plan.Puntos[0].Estado);
            // Moving point 2 to (1.75, 3.2) succeeds and takes it away from point 0.
            Assert.True(LayoutSolver.MovePoint(plan, 2, new Point2D(1.75, 3.2)));
            // States are recomputed with the same 1.3 m minimum after the edit.
            LayoutSolver.RefreshStates(plan, 1.3);
            Assert.Equal(PlacementState.Desplazada, plan.Puntos[0].Estado);
            // Point 0, no longer too close, shows as displaced again, and the moved point 2 counts
            // as in position.
            Assert.Equal(PlacementState.Enposicion, plan.Puntos[2].Estado);
        }
    }
}
