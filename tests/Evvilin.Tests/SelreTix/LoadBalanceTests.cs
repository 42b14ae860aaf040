/*
 * Checks Panel's imbalance figures and PhaseFormatting's spreading of circuit loads. The imbalance
 * is read from the per-phase loads in PorFase. ToCircuit builds circuits and Distribute assigns
 * their slots and phases and fills PorFase. An unloaded panel gives zero imbalance instead of
 * dividing by zero.
 */
using CompletenessCheck;
using Xunit;

namespace Evvilin.Tests.SelreTix
{
    // Load balancing: a panel's imbalance is the largest deviation of a phase from the mean.
    public class LoadBalanceTests
    {
        [Fact]
        public void UnevenPanelFailsTheLimitAndNamesItsPhases()
        {
            var panel = new Panel { LimitePct = 10.0 };
            // The mean is 1000. The largest deviation is 200 (phase 1, or phase 2 at 800), so 200
            // / 1000 = 20%, above the 10% limit.
            panel.PorFase[0] = 1000; panel.PorFase[1] = 1200; panel.PorFase[2] = 800;

            Assert.Equal(20.0, panel.DesbalancePct, 6);
            Assert.False(panel.Cumple);
            Assert.Equal(1, panel.FaseMasCargada);
            Assert.Equal(2, panel.FaseMenosCargada);
        }

        [Fact]
        public void CircuitLoadsAreSpreadOverThePhasesOfTheirSlots()
        {
            var panel = new Panel();
            // A 900 load that Distribute places on phase 0 alone.
            panel.Circuitos.Add(PhaseFormatting.ToCircuit(Autodesk.Revit.DB.ElementId.InvalidElementId, "1", 1, 900, 3));
            // Distribute gives circuit "3A" slot 3 and phases 1 and 2, and splits its 1200 evenly
            // as 600 on each.
            panel.Circuitos.Add(PhaseFormatting.ToCircuit(Autodesk.Revit.DB.ElementId.InvalidElementId, "3A", 2, 1200, 3));

            PhaseFormatting.Distribute(panel);

            Assert.Equal(3, panel.Circuitos[1].Slot);
            Assert.Equal(new[] { 1, 2 }, panel.Circuitos[1].Fases);
            // Phase 0 holds 900 from the first circuit, and phases 1 and 2 hold 600 each from the
            // second.
            Assert.Equal(new[] { 900.0, 600.0, 600.0 }, panel.PorFase);
        }

        [Fact]
        public void PanelWithoutLoadHasNoImbalance()
        {
            var panel = new Panel();
            Assert.True(panel.SinCarga);
            // With no load, the imbalance is 0 rather than a division by a zero mean, and the
            // panel counts as compliant.
            Assert.Equal(0.0, panel.DesbalancePct);
            Assert.True(panel.Cumple);
            Assert.Equal(0.0, panel.PhaseShare(0));
        }
    }
}
