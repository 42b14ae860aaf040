using System.Collections.Generic;
using System.Linq;
using MelmeBex.Models.Ladrillo;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Brick
{
    // The ribbed slab job: filler bricks and joist lines laid over a slab outline by MallaAligerante.
    public class SlabGridTests
    {
        [Fact]
        public void FlatSlabGetsWholeAndTrimmedBricksBetweenJoists()
        {
            IReadOnlyList<IReadOnlyList<(double X, double Y)>> contorno = new[] { new[] { (0.0, 0.0), (4.0, 0.0), (4.0, 3.0), (0.0, 3.0) } };

            // 0.30 × 0.30 bricks, 0.10 joists along x: rows every 0.40 m (8 rows), columns every 0.30 m (14 columns).
            var malla = MallaAligerante.Armar(contorno, new Vec3(0, 0, 0), new Vec3(0, 0, 1), (1, 0), 0.30, 0.30, 0.15, 0.10, 0.001);

            Assert.Equal(7 * 13, malla.Piezas.Count(p => p.Estado == EstadoPieza.Entera));
            Assert.Equal(14 + 7, malla.Piezas.Count(p => p.Estado == EstadoPieza.Borde));
            // Trimmed pieces end on the slab edge: the last column is 0.10 long, the last row 0.20 wide.
            Assert.All(malla.Piezas.Where(p => p.Estado == EstadoPieza.Borde), p => Assert.True(p.S1 <= 4.0 + 1e-3 && p.T1 <= 3.0 + 1e-3));
            Assert.Equal(0.20, malla.Piezas.First(p => p.Fila == 7).Ancho, 2);
            Assert.Equal(new[] { 0.35, 0.75, 1.15, 1.55, 1.95, 2.35, 2.75 }, malla.Viguetas.Select(v => System.Math.Round(v, 6)).ToArray());
        }
    }
}
