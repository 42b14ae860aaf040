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
        private static XYZ M(double x, double y, double z = 0) => new XYZ(x / 0.3048, y / 0.3048, z / 0.3048);

        [Fact]
        public void AColumnInsideTheRoomIsAnObstacleAndLevelBasedLightsGoUpToTheRoomHeight()
        {
            var doc = new Document();
            Level nivel = Level.Create(doc, 0);
            var esquinas = new[] { M(0, 0), M(6, 0), M(6, 4), M(0, 4) };
            var lazo = Enumerable.Range(0, 4).Select(i => new BoundarySegment(Line.CreateBound(esquinas[i], esquinas[(i + 1) % 4]))).ToList<BoundarySegment>();
            var sala = doc.Add(new Room { Name = "Oficina", Number = "101", Level = nivel, LevelId = nivel.Id, UnboundedHeight = 2.8 / 0.3048, Boundary = { lazo } });
            doc.Add(new Element { Name = "Columna", Category = new Category { Id = new ElementId(BuiltInCategory.OST_StructuralColumns) }, BoundingBox = new BoundingBoxXYZ { Min = M(2.8, 1.8), Max = M(3.2, 2.2, 3) } });
            doc.Add(new Element { Name = "Afuera", Category = new Category { Id = new ElementId(BuiltInCategory.OST_StructuralColumns) }, BoundingBox = new BoundingBoxXYZ { Min = M(8, 8), Max = M(8.4, 8.4, 3) } });
            doc.Add(new FamilySymbol { Name = "Plafón", Category = new Category { Id = new ElementId(BuiltInCategory.OST_LightingFixtures) } });

            List<Zone> obstaculos = PlacementGeometry.GetObstacles(doc, sala);
            PlacementSpec tipo = PlacementGeometry.GetLuminaireTypes(doc).Single();
            LayoutPlan plan = LayoutSolver.BuildLayout(PlacementGeometry.ContornoEn(sala), obstaculos, 4, 1.0, 0.5);
            PlacementResult anfitriones = PlacementGeometry.MatchPoints(plan, new CeilingSet(), new[] { false, false, false, false });
            List<ElementId> nuevos = PlacementGeometry.Colocar(doc, sala, plan, anfitriones, p => tipo);

            Assert.Equal("101 Oficina", PlacementGeometry.GetRoomLabel(sala));
            Assert.Equal("Columna", obstaculos.Single().Nombre);
            Assert.False(tipo.NecesitaAnfitrion);
            Assert.Equal(plan.Colocables, nuevos.Count);
            Assert.True(nuevos.Count > 0);
            Assert.All(nuevos, id => Assert.Equal(2.8, ((LocationPoint)doc.GetElement(id).Location).Point.Z * 0.3048, 6));
        }
    }
}
