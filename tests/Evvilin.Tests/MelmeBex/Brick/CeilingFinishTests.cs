using System.Linq;
using Finishes;
using MelmeBex.Models.CieloPlafon;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Brick
{
    // The room finish job (false ceiling): pieces, LED length and spots of a single tray in a 4 × 5 m room.
    public class CeilingFinishTests
    {
        internal static Recinto Room(double ancho, double largo) =>
            new Recinto(new[] { new PuntoXY(0, 0), new PuntoXY(ancho, 0), new PuntoXY(ancho, largo), new PuntoXY(0, largo) });

        [Fact]
        public void SingleTrayQuantitiesForARectangularRoom()
        {
            var resultado = CeilingBuilder.Generate(CeilingBuilder.Todos[0], Room(4, 5), new ParametrosCielo());

            // 60 cm band: board ring 20 − 2.8 × 3.8 = 9.36 m², LED along the 13.2 m inner edge, spots every 1.2 m on the band's mid line.
            var tray = resultado.Piezas.First(p => p.Rol == RolPieza.Plancha);
            Assert.Equal(9.36, tray.AreaInferior, 6);
            Assert.Equal(0.30, tray.AltoM, 6);
            var led = resultado.Piezas.First(p => p.Rol == RolPieza.Led);
            Assert.Equal(13.2, led.LongitudM, 6);
            Assert.InRange(resultado.Spots.Count, 12, 14);
        }

        [Fact]
        public void BandIsLimitedByTheShorterSideOfTheRoom()
        {
            // 2 × 4 m room, 100 cm requested: the band is held to 2/2 − 0.25 = 0.75 m, leaving a 0.5 × 2.5 m opening.
            var resultado = CeilingBuilder.Generate(CeilingBuilder.Todos[0], Room(2, 4), new ParametrosCielo { AnchoBandaCm = 100 });
            Assert.Equal(8 - 0.5 * 2.5, resultado.Piezas.First(p => p.Rol == RolPieza.Plancha).AreaInferior, 6);
        }
    }
}
