using System.Linq;
using Floorplan;
using MelmeBex.Syneno.Motor;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Brick
{
    // The furnishing job: CabinetPlanner ranks layouts for a room request; a kitchen line goes along a wall.
    public class CabinetPlannerTests
    {
        [Fact]
        public void KitchenLineIsLaidAlongAWall()
        {
            var pedido = new EnvironmentSpec { Tipo = TipoAmbiente.Cocina };
            pedido.Requisitos.Add(new Requirement { Id = "cocina", Regla = Regla.LineaCocina, Opciones = new[] { FurnitureCatalog.ModuloCocina } });
            var layouts = CabinetPlanner.GenerateLayouts(KitchenLayoutTests.Kitchen(3.0, 2.5).Planta, pedido);
            var best = layouts[0];
            Assert.Empty(best.Faltantes);
            Assert.Contains(best.Piezas, p => p.Modelo == FurnitureCatalog.ModuloCocina);
            Assert.Contains(best.Piezas, p => p.Modelo == FurnitureCatalog.ModuloLavadero);
            Assert.True(layouts.Count <= 3);
        }

        [Fact]
        public void EmptyRequestGivesNoLayouts()
        {
            Assert.Empty(CabinetPlanner.GenerateLayouts(KitchenLayoutTests.Kitchen(3.0, 2.5).Planta, new EnvironmentSpec()));
        }
    }
}
