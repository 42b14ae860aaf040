using System.Linq;
using MelmeBex.Models.EncofraMetal;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Formwork
{
    // The metal formwork module layout along a wall: the fewest catalogue panels, the rest as a filler.
    public class MetalLayoutTests
    {
        [Fact]
        public void WallLengthIsCoveredByFewestPanelsAndOneFiller()
        {
            var tramos = RepartoModular.Repartir(5.25, new[] { 0.90, 0.60, 0.30 }, 0.15);
            Assert.Equal(5.25, tramos.Sum(t => t.Largo), 6);
            Assert.Equal(6, tramos.Count(t => !t.Compensador));
            var filler = Assert.Single(tramos, t => t.Compensador);
            Assert.Equal(0.15, filler.Largo, 6);
            // Panels run end to end from the start of the wall.
            for (int i = 1; i < tramos.Count; i++) Assert.Equal(tramos[i - 1].Hasta, tramos[i].Desde, 6);
        }

        [Fact]
        public void ExactMultipleNeedsNoFiller()
        {
            var tramos = RepartoModular.Repartir(2.70, new[] { 0.90, 0.60 }, 0.15);
            Assert.Equal(3, tramos.Count);
            Assert.All(tramos, t => { Assert.False(t.Compensador); Assert.Equal(0.90, t.Largo, 6); });
        }

        [Fact]
        public void NothingUsableGivesNoPieces()
        {
            Assert.Empty(RepartoModular.Repartir(0.002, new[] { 0.90 }, 0.15));
            Assert.Empty(RepartoModular.Repartir(double.NaN, new[] { 0.90 }, 0.15));
        }

        [Fact]
        public void EvenSplitStaysUnderTheMaximum()
        {
            var tramos = RepartoModular.Completo(5.0, 2.4);
            Assert.Equal(3, tramos.Count);
            Assert.All(tramos, t => Assert.True(t.Largo <= 2.4 + 1e-9));
            Assert.Equal(5.0, tramos.Sum(t => t.Largo), 6);
        }
    }
}
