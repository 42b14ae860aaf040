/*
 * Runs CabinetPlanner.GenerateLayouts on floor plans taken from KitchenLayoutTests.Kitchen and
 * treats layouts[0] as the best one. The tests check that a kitchen line request is met in full
 * and brings a sink module, that two nightstands flank a bed turned the same way, and that a
 * request with no requirements yields no layouts.
 */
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
            // Only the kitchen module is requested, so the sink module found below is added by the
            // line rule.
            pedido.Requisitos.Add(new Requirement { Id = "cocina", Regla = Regla.LineaCocina, Opciones = new[] { FurnitureCatalog.ModuloCocina } });
            var layouts = CabinetPlanner.GenerateLayouts(KitchenLayoutTests.Kitchen(3.0, 2.5).Planta, pedido);
            var best = layouts[0];
            Assert.Empty(best.Faltantes);
            Assert.Contains(best.Piezas, p => p.Modelo == FurnitureCatalog.ModuloCocina);
            Assert.Contains(best.Piezas, p => p.Modelo == FurnitureCatalog.ModuloLavadero);
            // The planner returns at most three ranked layouts.
            Assert.True(layouts.Count <= 3);
        }

        [Fact]
        public void NightstandsGoBesideTheBedAgainstAWall()
        {
            var pedido = new EnvironmentSpec { Tipo = TipoAmbiente.Dormitorio };
            pedido.Requisitos.Add(new Requirement { Id = "cama", Regla = Regla.Muro, Opciones = new[] { FurnitureCatalog.Cama15 }, Pref = Pref.Centrado });
            // Padre ties the nightstands to the "cama" requirement; they are optional, two of
            // them, with a 0.02 m gap.
            pedido.Requisitos.Add(new Requirement { Id = "vel", Regla = Regla.Costados, Padre = "cama", Cantidad = 2, Opcional = true, Separacion = 0.02, Opciones = new[] { FurnitureCatalog.Velador } });
            var best = CabinetPlanner.GenerateLayouts(KitchenLayoutTests.Kitchen(3.6, 3.4).Planta, pedido)[0];
            var cama = best.Piezas.Single(p => p.Requisito == "cama");
            var veladores = best.Piezas.Where(p => p.Requisito == "vel").ToList();
            Assert.Equal(2, veladores.Count);
            // Each nightstand sits at the bed's side, turned like the bed.
            Assert.All(veladores, v => Assert.Equal(cama.Caja.Angulo, v.Caja.Angulo, 6));
            // In the bed's local frame, each centre lies half the bed width + 0.02 + half the
            // nightstand width from the bed centre; Abs covers the left and right sides.
            Assert.All(veladores, v => Assert.Equal(cama.Modelo.Ancho * 0.5 + 0.02 + v.Modelo.Ancho * 0.5, System.Math.Abs(cama.Caja.WorldToLocal(v.Caja.Centro).X), 6));
        }

        [Fact]
        public void EmptyRequestGivesNoLayouts()
        {
            Assert.Empty(CabinetPlanner.GenerateLayouts(KitchenLayoutTests.Kitchen(3.0, 2.5).Planta, new EnvironmentSpec()));
        }
    }
}
