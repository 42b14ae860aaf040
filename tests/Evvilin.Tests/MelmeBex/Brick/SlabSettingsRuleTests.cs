/*
 * Checks SlabRebarSettings.Validate on its defaults and on values past its limits. A refused
 * setting returns false and gives a non-empty message, and the steel limits only start to count
 * once some steel is placed.
 */
using Addin.BrickPlacement;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Brick
{
    // The limits the ribbed slab settings are checked against before a layout is placed.
    public class SlabSettingsRuleTests
    {
        [Fact]
        public void DefaultsPass()
        {
            Assert.True(new SlabRebarSettings().Validate(out _));
        }

        /// <summary>
        /// Each row pushes one value past a limit and keeps the other three at 0.3, 0.3, 0.15 and
        /// 0.1: a zero brick length, a 1.6 brick width, a 0.6 brick height or a 0.6 joist spacing.
        /// </summary>
        [Theory]
        [InlineData(0.0, 0.3, 0.15, 0.1)]
        [InlineData(0.3, 1.6, 0.15, 0.1)]
        [InlineData(0.3, 0.3, 0.6, 0.1)]
        [InlineData(0.3, 0.3, 0.15, 0.6)]
        public void BrickOrJoistOutsideItsLimitsIsRefused(double largo, double ancho, double alto, double vigueta)
        {
            var s = new SlabRebarSettings { BrickLength = largo, BrickWidth = ancho, BrickHeight = alto, JoistSpacing = vigueta };
            Assert.False(s.Validate(out string mensaje));
            Assert.False(string.IsNullOrEmpty(mensaje));
        }

        [Fact]
        public void SteelLimitsAreCheckedOnlyWhenSteelIsPlaced()
        {
            // A cover of 0.5 passes while no positive, negative or temperature steel is asked for;
            // turning on positive steel alone makes the same cover fail.
            var s = new SlabRebarSettings { Cover = 0.5, PlacePositive = false, PlaceNegative = false, PlaceTemperature = false };
            Assert.True(s.Validate(out _));
            s.PlacePositive = true;
            Assert.False(s.Validate(out _));
        }
    }
}
