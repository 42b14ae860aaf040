/*
 * Checks that CutRebarService.FromPairs packs picked bar lengths, given in millimetres, into 12 m
 * stock bars, and reports the stock-bar count per size, the cut patterns and the waste, including
 * bars longer than stock that must be spliced.
 */
using System.Collections.Generic;
using System.Linq;
using RebarPlacement;
using Xunit;

namespace Evvilin.Tests.RalnoVan
{
    /// <summary>The cut-rebar command's optimisation of the picked bars (millimetres) against 12 m stock.</summary>
    public class CutRebarTests
    {
        [Fact]
        public void Picked_lengths_in_mm_pack_into_12_m_bars_with_their_waste()
        {
            // Four 5000 mm pieces of 12M: two fit in one 12 m bar, so all four need two stock bars
            // cut the same way.
            var pares = new List<CutRebarService.CutRebarEntry>
            {
                new CutRebarService.CutRebarEntry("12M", 12, 5000, 4),
            };

            var lote = CutRebarService.FromPairs(pares);

            Assert.Equal(2, lote.SizeSummaries.Single().Count);
            var patron = lote.CutPlans.Single();
            Assert.Equal(new[] { 5.0, 5.0 }, patron.Cuts);
            // Each bar uses 5 + 5 = 10 m and leaves 12 − 10 = 2 m.
            Assert.Equal((2, 10.0, 2.0), (patron.Count, patron.Used, patron.Waste));
            // Waste as a share of stock: 2 m of each 12 m bar is 2 / 12 = 16.67 %.
            Assert.Equal(16.67, lote.WasteSummaries.Single().Percent, 2);
        }

        [Fact]
        public void A_bar_longer_than_stock_is_split_with_a_lap_of_40_diameters()
        {
            var lote = CutRebarService.FromPairs(new List<CutRebarService.CutRebarEntry>
            {
                new CutRebarService.CutRebarEntry("16M", 16, 30000, 1),
            });

            // 30 m with a 0.64 m lap: 12 + 12 + 7.28 m, three stock bars.
            Assert.Equal(3, lote.SizeSummaries.Single().Count);
            // Used times Count includes the two laps: 30 + 2 × 0.64 = 31.28 m, where 0.64 m is 40
            // × 16 mm.
            Assert.Equal(31.28, lote.CutPlans.Sum(p => p.Used * p.Count), 3);
        }
    }
}
