/*
 * Checks that RebarConfigValidator.ValidatePin accepts the default pin config and reports one
 * problem for each bad spacing pattern.
 */
using RalnoVan.Models;
using RebarPlacement;
using Xunit;

namespace Evvilin.Tests.RalnoVan
{
    /// <summary>Stirrup spacing patterns checked before pins are placed (CmdPinRebar).</summary>
    public class RebarConfigValidatorTests
    {
        [Fact]
        public void PinSpacingPattern_OutOfRangeOrUnreadable_IsReported()
        {
            Assert.Empty(RebarConfigValidator.ValidatePin(new PinRebarConfig()));
            // A readable pattern with one out-of-range segment and a free-text pattern each give
            // exactly one message.
            Assert.Single(RebarConfigValidator.ValidatePin(new PinRebarConfig { StirrupSpacing = "2@0.10, R@3.00" }));
            Assert.Single(RebarConfigValidator.ValidatePin(new PinRebarConfig { StirrupSpacing = "every 20 cm" }));
        }
    }
}
