using Excavation;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Quantities
{
    // The 4D planning window's resource estimate (CrewEstimator): days and crew scale from quantity and output.
    public class CrewEstimateTests
    {
        [Theory]
        [InlineData(100, 10, 0.5, 20)]   // 100 / (10 x 0.5)
        [InlineData(101, 10, 0.5, 21)]   // part days round up
        [InlineData(3, 10, 1, 1)]        // at least one day
        [InlineData(0, 10, 1, 1)]        // no quantity, no output or no hours: one day
        [InlineData(100, 0, 1, 1)]
        [InlineData(100, 10, 0, 1)]
        public void DaysAreTheQuantityOverTheScaledOutputRoundedUp(double cantidad, double rendimiento, double horas, int dias) =>
            Assert.Equal(dias, CrewEstimator.ComputeDays(cantidad, rendimiento, horas));

        [Theory]
        [InlineData(120, 5, 4, 6)]
        [InlineData(30, 10, 4, 1)]       // never below the base crew
        [InlineData(-5, 10, 4, 1)]
        public void CrewScaleIsNeverBelowTheBaseCrew(double cantidad, double cuadrilla, int horas, double escala) =>
            Assert.Equal(escala, CrewEstimator.ComputeDurationFactor(cantidad, cuadrilla, horas), 9);
    }
}
