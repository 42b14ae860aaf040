using System.Linq;
using Floorplan;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Brick
{
    // The floor plan job: base cabinets laid along a kitchen wall by LayoutPlanner.
    public class KitchenLayoutTests
    {
        internal static RoomModel Kitchen(double ancho, double largo) =>
            new RoomModel(Room2.FromPoints(new[] { new Vector2D(0, 0), new Vector2D(ancho, 0), new Vector2D(ancho, largo), new Vector2D(0, largo) }));

        [Fact]
        public void ThreeMetreWallGetsFillerSinkFillerStoveFiller()
        {
            var first = LayoutPlanner.BuildLayouts(Kitchen(3.0, 2.5), new Requirement { Id = "cocina" }).First();

            // The fridge group needs 0.75 + 0.8 + 0.6 + 1.1 of fillers > 3.0, so the second slot group is laid: 0.9 | sink 0.8 | 0.4 | stove 0.6 | 0.3.
            var pieces = first.Piezas;
            Assert.Equal(new[] { 0.9, 0.8, 0.4, 0.6, 0.3 }, pieces.Select(p => p.Modelo.Ancho).ToArray());
            Assert.Same(FurnitureCatalog.ModuloLavadero, pieces[1].Modelo);
            Assert.Same(FurnitureCatalog.ModuloCocina, pieces[3].Modelo);
            Assert.Equal(new[] { 0.45, 1.3, 1.9, 2.4, 2.85 }, pieces.Select(p => System.Math.Round(p.Caja.Centro.X, 6)).ToArray());
            Assert.All(pieces, p => Assert.Equal(0.30, p.Caja.Centro.Y, 6));
            Assert.All(pieces, p => Assert.Equal("cocina", p.Requisito));
            Assert.InRange(first.Puntaje, 0.0, 1.0);
        }

        [Fact]
        public void DoorOnTheWallLeavesOnlyTheFreeSpans()
        {
            // A 0.8 m door centred at 2.0 m blocks 1.5..2.5 of the 4 m wall: the 1.5 m stretch left of it is too short, and the 1.5 m on the right too.
            var mapa = Kitchen(4.0, 1.0);
            mapa.Planta.Puertas.Add(new Opening2 { Centro = new Vector2D(2.0, 0), Normal = new Vector2D(0, 1), Ancho = 0.8 });
            Assert.DoesNotContain(LayoutPlanner.BuildLayouts(mapa, new Requirement { Id = "cocina" }), g => g.Piezas.Any(p => p.Caja.Centro.Y < 0.5 && p.Caja.Centro.X > 0.1 && p.Caja.Centro.X < 3.9 && System.Math.Abs(System.Math.Abs(p.Caja.Angulo) - System.Math.PI) < 1e-9));
        }
    }
}
