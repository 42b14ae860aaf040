using MelmeBex.Models.Encofra.Diseno;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Formwork
{
    // The formwork design check: lateral pressure of fresh concrete on a wall form and the spacings
    // the panel's timber sections allow, in the panel's feet.
    public class DesignCheckTests
    {
        private static EntradaDisenoVertical Muro(double alturaM) => new EntradaDisenoVertical
        {
            AlturaFt = alturaM / 0.3048,
            EspesorForroFt = 0.019 / 0.3048,
            BarroteDim1Ft = 0.05 / 0.3048, BarroteDim2Ft = 0.10 / 0.3048,
            SoleraDim1Ft = 0.05 / 0.3048, SoleraDim2Ft = 0.10 / 0.3048,
        };

        [Fact]
        public void WallPourPressureFollowsTheRateFormula()
        {
            // 3 m wall at 2 m/h (6.56 ft/h) and 20 °C (68 °F): 150 + 9000·6.56/68 ≈ 1018 psf ≈ 48.76 kPa,
            // under the liquid head of about 1475 psf.
            var r = PuenteDisenoEncofrado.Vertical(Muro(3.0));
            Assert.Equal(48.76, r.PresionKPa, 2);
            Assert.True(r.SepBarrotesFt > 0 && r.SepSolerasFt > 0 && r.SepTirantesFt > 0);
        }

        [Fact]
        public void TallWallUsesTheTallWallFormula()
        {
            // 5 m wall (16.4 ft, over 14 ft) at 2 m/h and 20 °C: 150 + 43400/68 + 2800·6.56/68 ≈ 1058 psf
            // ≈ 50.68 kPa, not the short-wall 1018 psf.
            var r = PuenteDisenoEncofrado.Vertical(Muro(5.0));
            Assert.Equal(50.68, r.PresionKPa, 2);
        }

        [Fact]
        public void LowPourIsCappedAtTheLiquidHead()
        {
            // 1 m pour: the liquid head (about 492 psf) is below the 600·Cw psf floor; the pressure
            // is never more than the liquid head, which governs: 23.54 kPa.
            var r = PuenteDisenoEncofrado.Vertical(Muro(1.0));
            Assert.Equal(23.54, r.PresionKPa, 2);
        }

        [Fact]
        public void NullInputIsRejected()
        {
            Assert.Throws<System.ArgumentNullException>(() => PuenteDisenoEncofrado.Vertical(null));
        }
    }
}
