/*
 * Checks the wall brick catalogue: a default entry exists, at least one type is solid, every solid
 * type's geometry has zero hole area, and every cored type with holes in both directions has
 * positive hole area and a net volume below its length × width × height.
 */
using System.Linq;
using MelmeBex.Models.SmartBrick;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Brick
{
    // The wall brick catalogue: solid bricks have no holes, cored ones lose volume to them.
    public class BrickCatalogRuleTests
    {
        [Fact]
        public void SolidBricksHaveNoHolesAndCoredOnesDo()
        {
            Assert.NotNull(CatalogoLadrilloMuro.PorDefecto);
            var macizos = CatalogoLadrilloMuro.Tipos.Where(t => t.Perforacion == PerforacionLadrillo.Macizo).ToList();
            // Cored types whose hole counts are zero in either direction are left out of the
            // check.
            var perforados = CatalogoLadrilloMuro.Tipos.Where(t => t.Perforacion != PerforacionLadrillo.Macizo && t.HuecosLargo > 0 && t.HuecosAncho > 0).ToList();
            Assert.NotEmpty(macizos);
            Assert.All(macizos, t => Assert.Equal(0.0, t.Geometria().AreaHuecosM2));
            Assert.All(perforados, t => Assert.True(t.Geometria().AreaHuecosM2 > 0 && t.Geometria().VolumenNetoM3 < t.LargoM * t.AnchoM * t.AltoM));
        }
    }
}
