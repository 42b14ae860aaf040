/*
 * Runs RebarCalcEngine against a test Revit document holding named bar types and structural
 * framing instances. Each instance has a line location and b and h parameters. The tests check the
 * following: bars placed along a sloped beam, with stirrups square to it; beams grouped into runs
 * when they are collinear and meet; the minimum clear spacing; and refusal of a beam that is too
 * narrow for its cover or has no line. A refused call leaves no bars.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Models;
using RalnoVan.Services;
using Xunit;

namespace Evvilin.Tests.RalnoVan
{
    /// <summary>CmdInclinedBeamRebar's engine: bars of a sloped beam, beam runs, the minimum spacing.</summary>
    public class InclinedBeamRebarTests
    {
        /// <summary>
        /// Feet per millimetre, so sizes given in mm are converted to internal feet.
        /// </summary>
        private const double Mm = 1.0 / 304.8;

        /// <summary>
        /// Builds a structural framing instance with a line location and b and h parameters stored
        /// in feet.
        /// </summary>
        private static Element Beam(Document doc, XYZ a, XYZ b, double bMm = 300, double hMm = 500)
        {
            var e = new FamilyInstance
            {
                Name = "V-inc",
                Category = new Category { Id = new ElementId(BuiltInCategory.OST_StructuralFraming) },
                Location = new LocationCurve(Line.CreateBound(a, b)),
            };
            var pb = new Parameter("b", StorageType.Double); pb.Set(bMm * Mm); e.Parameters.Add(pb);
            var ph = new Parameter("h", StorageType.Double); ph.Set(hMm * Mm); e.Parameters.Add(ph);
            return doc.Add(e);
        }

        /// <summary>
        /// Registers the bar types by the names the configurations use, with both model and nominal
        /// diameter set.
        /// </summary>
        private static Document Doc()
        {
            var doc = new Document();
            doc.Add(new RebarBarType { Name = "16M", BarModelDiameter = 16 * Mm, BarNominalDiameter = 16 * Mm });
            doc.Add(new RebarBarType { Name = "32M", BarModelDiameter = 32 * Mm, BarNominalDiameter = 32 * Mm });
            doc.Add(new RebarBarType { Name = "10M", BarModelDiameter = 10 * Mm, BarNominalDiameter = 10 * Mm });
            return doc;
        }

        [Fact]
        public void Bars_of_a_sloped_beam_follow_the_slope_and_stirrups_stand_square_to_it()
        {
            var doc = Doc();
            // A 16 ft run and a 12 ft rise give a 20 ft beam along (0.8, 0, 0.6).
            XYZ p1 = new XYZ(0, 0, 10), p2 = new XYZ(16, 0, 22);     // 20 ft at 3:4
            var beam = Beam(doc, p1, p2);
            var c = new BeamRebarConfig
            {
                Cover = 30, TopMainDiameter = "16M", TopMainCount = 2, BotMainDiameter = "16M", BotMainCount = 3,
                StirrupDiameter = "10M", StirrupSpacing = "R@0.20", StirrupBothSides = false,
            };

            new RebarCalcEngine(doc, false).GenerateGroup(new List<Element> { beam }, c);

            var bars = new FilteredElementCollector(doc).OfClass(typeof(Rebar)).Cast<Rebar>().ToList();
            var longit = bars.Where(r => r.Style == RebarStyle.Standard).ToList();
            // Two top bars plus three bottom bars give five standard bars.
            Assert.Equal(5, longit.Count);
            XYZ t = (p2 - p1).Normalize();
            // Unit normal to the beam in its vertical plane: (−0.6, 0, 0.8) · (0.8, 0, 0.6) = 0.
            XYZ up = new XYZ(-0.6, 0, 0.8);
            foreach (var r in longit)
            {
                var line = r.Curves[0];
                Assert.True((line.GetEndPoint(1) - line.GetEndPoint(0)).Normalize().IsAlmostEqualTo(t));
                // Each bar loses a 30 mm cover at both ends: 20 ft minus 60 mm.
                Assert.Equal(20 - 60 * Mm, line.Length, 6);
            }
            // Projecting each bar's start onto the normal gives its height relative to the beam
            // line. Rounding and taking distinct values gives the layers.
            var alturas = longit.Select(r => Math.Round((r.Curves[0].GetEndPoint(0) - p1).DotProduct(up) / Mm, 3)).Distinct().OrderBy(v => v).ToList();
            // With h = 500, the layers at −30 and −470 put the beam line on the top face and the
            // bars exactly at cover, with no half-diameter offset.
            Assert.Equal(new[] { -470.0, -30.0 }, alturas);          // one cover over the soffit, one under the top
            var estribos = bars.Where(r => r.Style == RebarStyle.StirrupTie).ToList();
            Assert.NotEmpty(estribos);
            // Every stirrup segment is perpendicular to the beam axis, so stirrups stand square to
            // the slope.
            Assert.All(estribos.SelectMany(r => r.Curves), k => Assert.Equal(0, (k.GetEndPoint(1) - k.GetEndPoint(0)).DotProduct(t), 9));
        }

        [Fact]
        public void Collinear_beams_that_meet_form_one_run_and_others_stay_apart()
        {
            var doc = Doc();
            var a = Beam(doc, new XYZ(0, 0, 0), new XYZ(10, 0, 5));
            // b is drawn in reverse along a's line and shares the point (10, 0, 5), so drawing
            // direction does not split a run. kinked meets b but is level, and apart is parallel
            // but 5 ft away in Y.
            var b = Beam(doc, new XYZ(20, 0, 10), new XYZ(10, 0, 5));
            var kinked = Beam(doc, new XYZ(20, 0, 10), new XYZ(30, 0, 10));
            var apart = Beam(doc, new XYZ(0, 5, 0), new XYZ(10, 5, 5));

            // The list is out of order, with kinked between a and b, so grouping cannot depend on
            // list order.
            var groups = RebarCalcEngine.GroupBeams(new List<Element> { a, kinked, b, apart });

            // Three groups: a with b, kinked alone, and apart alone.
            Assert.Equal(3, groups.Count);
            Assert.Contains(groups, g => g.Count == 2 && g.Contains(a) && g.Contains(b));
        }

        [Fact]
        public void Minimum_spacing_is_the_larger_of_25_mm_and_the_largest_main_bar()
        {
            var doc = Doc();
            var beam = Beam(doc, XYZ.Zero, new XYZ(10, 0, 2));
            var engine = new RebarCalcEngine(doc, false);

            // The 16 mm bar is below 25 mm, so 25 mm governs.
            Assert.Equal(25.0, engine.CalcularEspaciadoMinimo(beam, new BeamRebarConfig { TopMainDiameter = "16M" }), 6);
            // The 32 mm additional bottom bar counts as a main bar and exceeds 25 mm.
            Assert.Equal(32.0, engine.CalcularEspaciadoMinimo(beam, new BeamRebarConfig { TopMainDiameter = "16M", BotAddDiameter = "32M" }), 6);
        }

        [Fact]
        public void A_cover_wider_than_the_section_or_a_beam_without_a_line_is_refused()
        {
            var doc = Doc();
            // A 50 mm width cannot hold 30 mm of cover on each side (60 mm).
            var narrow = Beam(doc, XYZ.Zero, new XYZ(10, 0, 2), bMm: 50);
            var engine = new RebarCalcEngine(doc, false);
            var c = new BeamRebarConfig { Cover = 30, TopMainDiameter = "16M" };

            Assert.Throws<InvalidOperationException>(() => engine.GenerateGroup(new List<Element> { narrow }, c));
            // A family instance with no location line gives the engine no axis to place bars on.
            var sinLinea = doc.Add(new FamilyInstance { Name = "x" });
            Assert.Throws<InvalidOperationException>(() => engine.GenerateGroup(new List<Element> { sinLinea }, c));
            // Neither refused call leaves bars in the document.
            Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(Rebar)));
        }
    }
}
