/*
 * Covers the bar bending schedule rows built by BbsAnalyzer.BuildRows from the bars of the active
 * view, the weights and lap lengths it draws on from RebarUtils and Aci318, and the parsing of
 * spacing patterns. Bars are built with a type, shape, shape length in feet and a position count.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Helpers;
using RebarPlacement;
using Xunit;

namespace Evvilin.Tests.RalnoVan
{
    /// <summary>The bar bending schedule (CmdBBS) of the bars in the active view, and the weights and laps it rests on.</summary>
    public class RebarScheduleTests
    {
        private static Rebar Bar(Document doc, RebarBarType type, RebarShape shape, double lengthFt, int positions)
        {
            var bar = doc.Add(new Rebar { Quantity = positions, TypeId = type.Id, ShapeId = shape.Id });
            var p = new Parameter { Id = new ElementId(BuiltInParameter.REBAR_SHAPE_LENGTH) };
            p.Set(lengthFt);
            bar.Parameters.Add(p);
            return bar;
        }

        [Fact]
        public void Bars_of_one_type_shape_and_length_share_a_row_with_their_weight()
        {
            var doc = new Document();
            // BuildRows needs an active view; the test after this one shows that without one the
            // schedule is empty.
            doc.ActiveView = doc.Add(new ViewPlan { Name = "Planta" });
            var d12 = doc.Add(new RebarBarType { Name = "12 mm", BarNominalDiameter = 12 / 304.8 });
            var d16 = doc.Add(new RebarBarType { Name = "16 mm", BarNominalDiameter = 16 / 304.8 });
            var recta = doc.Add(new RebarShape { Name = "00" });
            // The two 12 mm bars share type, shape and length, so they merge into one row of 2 + 3
            // = 5 bars.
            Bar(doc, d12, recta, 10.0, 2);
            Bar(doc, d16, recta, 10.0, 1);
            Bar(doc, d12, recta, 10.0, 3);

            var rows = BbsAnalyzer.BuildRows(doc);

            Assert.Equal(2, rows.Count);
            var first = rows[0];
            // The 12 mm row comes first and is numbered 1, though a 16 mm bar was added between
            // the two 12 mm bars.
            Assert.Equal(1, first.Number);
            Assert.Equal("12 mm", first.TypeName);
            Assert.Equal(12, first.Diameter);
            Assert.Equal(5, first.Count);
            // 10 ft is 3.048 m, and five bars make 5 x 3.048 = 15.24 m.
            Assert.Equal(3.048, first.Length, 3);
            Assert.Equal(15.24, first.TotalLength, 3);
            Assert.Equal(0.888, first.Weight, 3);                // kg/m of a 12 mm bar
            // Cost is the weight per metre times the total length, rounded to two places: 0.888 x
            // 15.24 = 13.53.
            Assert.Equal(Math.Round(0.888 * 15.24, 2), first.Cost, 2);
            Assert.Equal("16 mm", rows[1].TypeName);
        }

        [Fact]
        public void Without_an_active_view_and_selection_the_schedule_is_empty()
        {
            var doc = new Document();
            Assert.Empty(BbsAnalyzer.BuildRows(doc));
        }

        [Fact]
        public void Rebar_weight_per_metre_follows_the_bar_area()
        {
            Assert.Equal(0.888, RebarUtils.BarWeightPerMeter(12), 3);
            Assert.Equal(1.578, RebarUtils.BarWeightPerMeter(16), 3);
            // Weight goes with the square of the diameter, so doubling 10 mm to 20 mm gives four
            // times the weight.
            Assert.Equal(4.0 * RebarUtils.BarWeightPerMeter(10), RebarUtils.BarWeightPerMeter(20), 9);
        }

        [Fact]
        public void Tension_lap_is_class_B_and_longer_for_top_bars()
        {
            double bottom = RebarUtils.TensionLapSpliceM(16);
            double top = RebarUtils.TensionLapSpliceM(16, topBar: true);
            // A class B lap is 1.3 times the development length, returned here in metres.
            Assert.Equal(1.3 * Aci318.TensionLd(16, 420, 21) / 1000.0, bottom, 6);
            Assert.Equal(1.3 * Aci318.TensionLd(16, 420, 21, CastingPosition.Top) / 1000.0, top, 6);
            Assert.True(top > bottom);
            // The feet version equals the metre result x 1000 / 304.8 when given the diameter in
            // feet.
            Assert.Equal(RebarUtils.TensionLapSpliceM(16) * 1000.0 / 304.8, RebarUtils.TensionLapSpliceFt(16 / 304.8), 6);
        }

        [Fact]
        public void A_small_bar_rests_on_the_minimum_development_length()
        {
            // A 4 mm bar's computed length falls under the 300 mm floor, so Ld is 300; class B
            // gives 1.3 x 300 = 390, and class A keeps 300.
            Assert.Equal(300.0, Aci318.TensionLd(4, 420, 28), 6);
            Assert.Equal(390.0, Aci318.TensionLapSplice(4, 420, 28), 6);
            Assert.Equal(300.0, Aci318.TensionLapSplice(4, 420, 28, TensionSpliceClass.A), 6);
        }

        [Fact]
        public void Spacing_patterns_keep_only_well_formed_segments()
        {
            // 4@150 and 3@250 are kept; x@200 has an unreadable count, 0@100 a zero count and 5@-1
            // a negative spacing, so those three are dropped.
            var rules = DialogExtensions.ParseSpacingRules("4@150, x@200, 0@100, 5@-1, 3@250");
            Assert.Equal(new[] { (4, 150.0), (3, 250.0) }, rules.Select(r => (r.Count, r.Spacing)).ToArray());
            Assert.False(DialogExtensions.HasSpacingRules("  "));
        }
    }
}
