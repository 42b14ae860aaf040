/*
 * Checks SectionSizing.Evaluate against the Peru feeder limits and conductor sizes. It also checks
 * that a limit table matches the standard only while it is left unedited.
 */
using System;
using System.Collections.Generic;
using CompletenessCheck;
using Electrical.Catalog;
using Xunit;

namespace Evvilin.Tests.SelreTix
{
    // The voltage-drop rule (CmdCaidaTension) on the standard's own limits and sections.
    public class VoltageDropRuleTests
    {
        [Fact]
        public void ThreePhaseFeederUsesRootThreeAndIsFlaggedNearItsLimit()
        {
            var alimentador = new CableCheck { Voltios = 380, Polos = 3, Amperios = 20, LongitudM = 100, SeccionMm2 = 6, EsAlimentador = true };

            SectionSizing.Evaluate(alimentador, 0.0175, 0.9, SizingTables.GetFeederLimits(ProjectRegion.Peru),
                SizingTables.GetConductorSizes(ProjectRegion.Peru));

            // The three-phase drop is √3 × 0.0175 × 100 m × 20 A × 0.9 / 6 mm² ≈ 9.09 V, about
            // 2.39 % of 380 V.
            double caida = Math.Sqrt(3) * 0.0175 * 100 * 20 * 0.9 / 6;
            Assert.Equal(caida, alimentador.CaidaVoltios, 6);
            Assert.Equal(2.5, alimentador.LimitePct);
            // 2.39 % is under the 2.5 % limit but above nine tenths of it.
            Assert.Equal(Veredicto.AlLimite, alimentador.Veredicto);
            // The installed 6 mm² is already the minimum section.
            Assert.Equal(6, alimentador.SeccionMinimaMm2);
        }

        [Fact]
        public void CircuitNoSectionCanCarryGetsTheLargestOfTheTable()
        {
            var circuito = new CableCheck { Voltios = 220, Polos = 1, Amperios = 32, LongitudM = 400, SeccionMm2 = 6 };

            // The sizes are passed out of order, and 10 is expected, the largest of them, since
            // the drop stays over the 1.5 % limit.
            SectionSizing.Evaluate(circuito, 0.0175, 1.0, SizingTables.GetFeederLimits(ProjectRegion.Peru), new List<double> { 6, 1.5, 10, 4 });

            Assert.Equal(Veredicto.Excede, circuito.Veredicto);
            Assert.Equal(1.5, circuito.LimitePct);
            Assert.Equal(10, circuito.SeccionMinimaMm2);
        }

        [Fact]
        public void EditedLimitsNoLongerMatchTheStandard()
        {
            Assert.True(SizingTables.MatchesClearanceRules(SizingTables.GetFeederLimits(ProjectRegion.Peru), ProjectRegion.Peru));
            Assert.False(SizingTables.MatchesClearanceRules(SizingTables.GetFeederLimits(ProjectRegion.Europa), ProjectRegion.Peru));

            // Changing one MaxPct to 2 is enough to break the match, and a null list does not
            // match either.
            var editados = SizingTables.GetFeederLimits(ProjectRegion.Peru);
            editados[1].MaxPct = 2;
            Assert.False(SizingTables.MatchesClearanceRules(editados, ProjectRegion.Peru));
            Assert.False(SizingTables.MatchesClearanceRules((IList<FeederSetting>)null, ProjectRegion.Peru));
        }
    }
}
