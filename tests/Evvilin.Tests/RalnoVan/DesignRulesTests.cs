/*
 * Checks two parts of the structural design. LoadCombinationService.StandardE060 turns a model's
 * load cases into numbered combinations whose factors are keyed by load case id. It is tested once
 * with dead, live and seismic cases, and once with no live case. NotacionDespiece supplies the
 * schedule notation: ClaveDeTramos builds a span key that is the same for a sequence and its
 * mirror, and SeparacionMm takes the median step between bar positions as a zone's spacing.
 */
using System.Linq;
using RalnoVan.Helpers.Despieces;
using RalnoVan.Models.IngEstruc;
using RalnoVan.Services.IngEstruc;
using Xunit;

namespace Evvilin.Tests.RalnoVan
{
    /// <summary>The load combinations the structural analysis runs, and the bar-detailing notation of the schedules.</summary>
    public class DesignRulesTests
    {
        [Fact]
        public void E060_combinations_take_each_seismic_case_both_ways()
        {
            var model = new StructuralModel();
            model.LoadCases.Add(LoadCase.DeadLoad());
            model.LoadCases.Add(LoadCase.LiveLoad());
            model.LoadCases.Add(LoadCase.SeismicX());

            // Dead, live and one seismic case give six combinations. Four of them add the seismic
            // case at +1 or −1.
            var combos = LoadCombinationService.StandardE060(model);

            Assert.Equal(6, combos.Count);
            Assert.Equal(Enumerable.Range(1, 6), combos.Select(c => c.Id));
            // The first combination is the gravity one, 1.4 times dead (id 1) plus 1.7 times live
            // (id 2).
            Assert.Equal(1.4, combos[0].Factors[1]);
            Assert.Equal(1.7, combos[0].Factors[2]);
            var sx = LoadCase.SeismicX().Id;
            // The seismic case also enters with the sign reversed, paired with 0.9 times dead and
            // no live term.
            Assert.Contains(combos, c => c.Factors.TryGetValue(sx, out var f) && f == -1.0 && c.Factors[1] == 0.9 && !c.Factors.ContainsKey(2));
            // The last combination is the unfactored service one, dead plus live.
            Assert.Equal("CM + CV (servicio)", combos.Last().Name);
        }

        [Fact]
        public void E060_combinations_without_a_live_case_keep_a_seismic_case_out_of_gravity_and_service()
        {
            var model = new StructuralModel();
            model.LoadCases.Add(LoadCase.DeadLoad());
            // A seismic case that holds id 2 must not be taken into the first or last combination,
            // even though 2 is the live case's id in the other test.
            model.LoadCases.Add(new LoadCase { Id = 2, Name = "Sismo", Type = LoadCaseType.Seismic, Symbol = "S" });

            var combos = LoadCombinationService.StandardE060(model);

            Assert.DoesNotContain(2, combos.First().Factors.Keys);
            Assert.DoesNotContain(2, combos.Last().Factors.Keys);
            // The four middle combinations take the seismic case as +1, +1, −1, −1.
            Assert.Equal(new[] { 1.0, 1.0, -1.0, -1.0 }, combos.Skip(1).Take(4).Select(c => c.Factors[2]));
        }

        [Fact]
        public void Span_keys_group_a_sequence_with_its_mirror()
        {
            // Both orientations of a span sequence give one key, in centimetres joined by dashes.
            // An empty sequence gives an empty key.
            Assert.Equal("60-60-80", NotacionDespiece.ClaveDeTramos(new[] { 0.8, 0.6, 0.6 }));
            Assert.Equal("60-60-80", NotacionDespiece.ClaveDeTramos(new[] { 0.6, 0.6, 0.8 }));
            Assert.Equal("", NotacionDespiece.ClaveDeTramos(new double[0]));
        }

        [Fact]
        public void Zone_spacing_is_the_median_step()
        {
            // The steps are 50, 200, 200, 200, 50. Sorted, their median is 200, so the short end
            // steps do not count.
            Assert.Equal(200, NotacionDespiece.SeparacionMm(new double[] { 0, 50, 250, 450, 650, 700 }));
            // The steps are 100, 200, 300, 400. With an even count, the median is the mean of 200
            // and 300, which is 250.
            Assert.Equal(250, NotacionDespiece.SeparacionMm(new double[] { 0, 100, 300, 600, 1000 }));
            // A single position has no step, so the spacing is 0.
            Assert.Equal(0, NotacionDespiece.SeparacionMm(new double[] { 40 }));
        }
    }
}
