using CompletenessCheck;
using Xunit;

namespace Evvilin.Tests.SelreTix
{
    // Air balance: supply against return plus extraction, as a share of the larger flow.
    public class AirBalanceTests
    {
        [Fact]
        public void DifferenceIsMeasuredAgainstTheLargerFlow()
        {
            var espacio = new BalanceEntry { ImpulsionLs = 100, RetornoLs = 80, ExtraccionLs = 10 };

            Assert.Equal(90, espacio.SalidaLs, 6);
            Assert.Equal(10, espacio.DiferenciaPct, 6);
            Assert.Equal(0.10, espacio.Desvio, 6);
        }

        [Fact]
        public void SpaceWithoutAirHasNoDifference()
        {
            var espacio = new BalanceEntry();
            Assert.Equal(0.0, espacio.DiferenciaPct);
        }
    }
}
