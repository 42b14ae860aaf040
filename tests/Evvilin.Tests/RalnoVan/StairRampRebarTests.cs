/*
 * Tests drive stair reinforcement through AceroECuantias.GeneratePorPieza and ramp reinforcement
 * through RampRebarService.GenerarEnPares. Both take (piece, host) pairs and a config, and return
 * tallies of runs, curved runs, rejected pieces, sets, bars, laps and couplers. Both also write
 * Rebar elements into the document, and the tests inspect those. Doc() seeds the two bar types
 * that the configs name, "12M" and "10M". The last two tests cover the mesh suggestions from
 * MotorSugerencias and the default slab thickness from EspesorFt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Evvilin.Structural;
using RalnoVan;
using RalnoVan.Helpers;
using RalnoVan.Models;
using Xunit;

namespace Evvilin.Tests.RalnoVan
{
    /// <summary>Stair and ramp reinforcement (CmdStairRebar*, CmdRampRebar) and the sloped-slab suggestions.</summary>
    public class StairRampRebarTests
    {
        /// <summary>
        /// Revit lengths are in feet, so multiplying by Mm turns millimetres into feet. For
        /// example, 150 * Mm is a 150 mm dimension.
        /// </summary>
        private const double Mm = 1.0 / 304.8;

        private static Document Doc()
        {
            var doc = new Document();
            // Configs refer to bar types by this name, so a config that names a type not added
            // here has no bar to use.
            doc.Add(new RebarBarType { Name = "12M", BarNominalDiameter = 12 * Mm });
            doc.Add(new RebarBarType { Name = "10M", BarNominalDiameter = 10 * Mm });
            return doc;
        }

        /// <summary>
        /// All config values are in millimetres. Laps are off, so each bar position produces a
        /// single piece.
        /// </summary>
        private static StairStraightConfig Config() => new StairStraightConfig
        {
            SlabThickness = 150, Cover = 25, LongDiameter = "12M", LongSpacing = 150,
            DistDiameter = "10M", DistSpacing = 200, TopDiameter = "10M", TopSpacing = 200,
            LapEnabled = false,
        };

        /// <summary>
        /// Returns the bars in the order they were created, so the tests can read the set at
        /// bars[0] as the bottom set.
        /// </summary>
        private static List<Rebar> Bars(Document doc) =>
            new FilteredElementCollector(doc).OfClass(typeof(Rebar)).Cast<Rebar>().ToList();

        [Fact]
        public void A_straight_flight_gets_hooked_bottom_bars_along_the_slope_distribution_and_top_bars_at_both_ends()
        {
            var doc = Doc();
            var stairs = doc.Add(new Stairs { Name = "E-1", BaseElevation = 1 });
            // 3 m of going, 1.8 m of rise, 1.2 m wide.
            var run = doc.Add(new StairsRun { Stairs = stairs, BaseElevation = 0, TopElevation = 1800 * Mm, ActualRunWidth = 1200 * Mm });
            // The stair path is a straight 3000 mm line along x. The run's elevations add 1800 mm
            // of rise.
            run.StairsPath.Append(Line.CreateBound(XYZ.Zero, new XYZ(3000 * Mm, 0, 0)));
            stairs.Runs.Add(run.Id);

            // The stair is passed as both the piece and its host.
            var r = new AceroECuantias(doc).GeneratePorPieza(new List<(Element, Element)> { (stairs, stairs) }, Config());

            Assert.Equal(1, r.Tiros);
            Assert.Equal(0, r.TirosCurvos);
            Assert.Equal(0, r.Rechazadas);
            Assert.Equal(4, r.Conjuntos);                  // bottom, distribution, top at base, top at head
            var bars = Bars(doc);
            Assert.Equal(4, bars.Count);

            // Bottom bars: (1200 - 2·25 - 12) / 150 → 8 steps, 9 bars; a 90° leg at the base only, 12 db
            // wanted but kept to 90 % of the slab's depth between covers (150 - 2·25).
            var bottom = bars[0];
            Assert.Equal(9, bottom.GetShapeDrivenAccessor().Quantity);
            Assert.Equal(2, bottom.Curves.Count);
            // A 12 db leg would be 144 mm, but it is capped at 0.9 × (150 − 2·25) = 90 mm.
            Assert.Equal(90.0, bottom.Curves[0].Length / Mm, 3);
            var main = bottom.Curves[1];
            XYZ dir = (main.GetEndPoint(1) - main.GetEndPoint(0)).Normalize();
            // The main bar's slope is rise over going: 1800 / 3000 = 0.6.
            Assert.Equal(1800.0 / 3000.0, dir.Z / Math.Sqrt(dir.X * dir.X + dir.Y * dir.Y), 6);
            // The main bar's length is the slope's hypotenuse: √(3000² + 1800²) ≈ 3498.6 mm.
            Assert.Equal(Math.Sqrt(3000 * 3000 + 1800 * 1800), main.Length / Mm, 3);
            // Barras is the total bar count: the sum of the quantities of all four sets.
            Assert.Equal(r.Barras, bars.Sum(b => b.GetShapeDrivenAccessor().Quantity));
        }

        [Fact]
        public void A_ramp_is_read_from_its_box_rising_along_its_long_side_on_its_host()
        {
            var doc = Doc();
            // The ramp is a plain element of category OST_Ramps with only a box: 6000 × 1500 × 750
            // mm. Its long side therefore runs along x.
            var ramp = doc.Add(new Element
            {
                Name = "R-1",
                Category = new Category { Id = new ElementId(BuiltInCategory.OST_Ramps) },
                BoundingBox = new BoundingBoxXYZ { Min = XYZ.Zero, Max = new XYZ(6000 * Mm, 1500 * Mm, 750 * Mm) },
            });
            var floor = doc.Add(new Element { Name = "Losa", Category = new Category { Id = new ElementId(BuiltInCategory.OST_Floors) } });
            var config = new RampRebarConfig
            {
                SlabThickness = 150, LongDiameter = "12M", DistDiameter = "10M", TopDiameter = "10M", LapEnabled = false,
            };

            // The ramp is paired with the floor, which becomes the host of every bar.
            var r = new RampRebarService(doc).GenerarEnPares(new List<(Element, Element)> { (ramp, floor) }, config);

            Assert.Equal(1, r.Tiros);
            // Full-length top bars: one top set instead of two.
            Assert.Equal(3, r.Conjuntos);
            var bars = Bars(doc);
            Assert.All(bars, b => Assert.Equal(floor.Id, b.GetHostId()));
            // Picks the first curve longer than 1 ft as the sloped main bar, which skips the short
            // hook legs.
            var main = bars[0].Curves.First(c => c.Length > 1);
            // The main bar runs toward +x and upward, along the ramp's long side.
            Assert.True(main.GetEndPoint(1).X > main.GetEndPoint(0).X);
            Assert.True(main.GetEndPoint(1).Z > main.GetEndPoint(0).Z);
            // Ramp config hooks both ends of the bottom bars.
            Assert.Equal(3, bars[0].Curves.Count);
        }

        [Fact]
        public void Bars_longer_than_the_stock_length_are_lapped_or_coupled()
        {
            var doc = Doc();
            var stairs = doc.Add(new Stairs());
            // This run has 10000 mm of going and 3000 mm of rise, so its bottom bars are longer
            // than 6 m of stock.
            var run = doc.Add(new StairsRun { Stairs = stairs, TopElevation = 3000 * Mm, ActualRunWidth = 1000 * Mm });
            run.StairsPath.Append(Line.CreateBound(XYZ.Zero, new XYZ(10000 * Mm, 0, 0)));
            stairs.Runs.Add(run.Id);
            var config = Config();
            config.LapEnabled = true;
            config.LapType = LapMode.Coupler;
            config.StockLengthM = 6;
            // Distribution and top bars are turned off, so only the bottom bars are generated and
            // split.
            config.EnableDistribution = config.EnableTopBars = false;

            var r = new AceroECuantias(doc).GeneratePorPieza(new List<(Element, Element)> { (stairs, stairs) }, config);

            // 10.44 m of bar in 6 m stock with couplers: two pieces, one coupler per bar position.
            Assert.Equal(2, r.Conjuntos);
            Assert.Equal(0, r.Traslapes);
            // Barras counts both pieces, so each bar position has Barras / 2 couplers joining its
            // two pieces.
            Assert.Equal(r.Barras / 2, r.Acopladores);

            // Traditional laps: the pieces overlap by the class B tension lap of a 12 mm bar.
            config.LapType = LapMode.Traditional;
            // This run writes into the same document, so its bars come after the two sets from the
            // coupler run.
            var lapped = new AceroECuantias(doc).GeneratePorPieza(new List<(Element, Element)> { (stairs, stairs) }, config);
            Assert.Equal(lapped.Barras / 2, lapped.Traslapes);
            // Skip(2) drops the two sets made by the coupler run.
            var bars = Bars(doc).Skip(2).ToList();
            // The gap between the end of the first piece and the start of the second piece is the
            // overlap of the lap.
            double overlap = bars[0].Curves.Last().GetEndPoint(1).DistanceTo(bars[1].Curves.First().GetEndPoint(0));
            Assert.Equal(RebarUtils.TensionLapSpliceFt(12 * Mm), overlap, 6);
        }

        [Fact]
        public void Curved_runs_go_chord_by_chord_and_pieces_without_geometry_are_rejected()
        {
            var doc = Doc();
            var stairs = doc.Add(new Stairs());
            var run = doc.Add(new StairsRun { Stairs = stairs, TopElevation = 10, ActualRunWidth = 3 });
            // The path is a Hermite spline through (0,0,0), (5,0,0) and (8,4,0). The run rises 10
            // ft over it.
            run.StairsPath.Append(HermiteSpline.Create(new List<XYZ> { new XYZ(0, 0, 0), new XYZ(5, 0, 0), new XYZ(8, 4, 0) }, false, new HermiteSplineTangents()));
            stairs.Runs.Add(run.Id);
            // This element has no category, box or run, so it is expected to be rejected with a
            // single note.
            var empty = doc.Add(new Element { Name = "sin caja" });
            var config = Config();
            config.EnableTopBars = false;

            var r = new AceroECuantias(doc).GeneratePorPieza(new List<(Element, Element)> { (stairs, stairs), (empty, empty) }, config);

            Assert.Equal(1, r.Tiros);
            Assert.Equal(1, r.TirosCurvos);
            Assert.Equal(4, r.Conjuntos);                   // two chords, two layers each
            Assert.Equal(1, r.Rechazadas);
            Assert.Single(r.Notas);
            // The first chord rises 5/10 of the height over 5 of its 10 ft.
            var first = Bars(doc).First().Curves.Last();
            Assert.Equal(5.0, first.GetEndPoint(1).Z - first.GetEndPoint(0).Z, 6);
        }

        [Fact]
        public void Suggested_meshes_follow_the_minimum_ratio_and_spacing_limits()
        {
            // A 150 mm slab with two candidate bars, 8 mm and 9.5 mm.
            var e = new ElementoEstructural
            {
                AltoMm = 150,
                Barras = { new BarraRebar { Nombre = "8mm", DiametroMm = 8 }, new BarraRebar { Nombre = "3/8", DiametroMm = 9.5 } },
            };

            var s = MotorSugerencias.Calcular(e);

            // As,min = 0.0018·1000·150 = 2.70 cm²/m; 8 mm (0.503 cm²) every 175 mm gives 2.87 cm²/m.
            Assert.Equal(2.70, s.Longitudinal.AsMinimaCm2PorM, 6);
            Assert.Equal("8mm", s.Longitudinal.Barra!.Nombre);
            // At 200 mm spacing the 8 mm bar gives 0.503 / 0.2 ≈ 2.51 cm²/m, which is below 2.70,
            // so the spacing drops to 175 mm.
            Assert.Equal(175, s.Longitudinal.SeparacionMm);
            Assert.True(s.Longitudinal.AsColocadaCm2PorM >= s.Longitudinal.AsMinimaCm2PorM);
            Assert.Equal(400, s.Reparto.SeparacionMaximaMm);
            Assert.Equal(20, s.RecubrimientoMm);

            // A 60 mm slab needs only 1.08 cm²/m, but the spacing stays under 3h = 180 mm, in 25 mm steps.
            var thin = MotorSugerencias.Malla(e, 60, 180);
            // 175 is the largest 25 mm step that does not exceed 180.
            Assert.Equal(175, thin.SeparacionMm);
            // With zero thickness and zero spacing, no bar is chosen.
            Assert.Null(MotorSugerencias.Malla(e, 0, 0).Barra);
        }

        [Fact]
        public void Slab_thickness_defaults_to_the_span_over_25_but_no_less_than_120_mm()
        {
            // A fresh config has no slab thickness set, so EspesorFt derives the thickness from
            // the span.
            var c = new StairStraightConfig();
            // 2000 / 25 = 80 mm, which is below the 120 mm floor, so the result is 120.
            Assert.Equal(120.0, AceroECuantias.EspesorFt(c, 2000 * Mm) / Mm, 6);
            // 4150 / 25 = 166 mm, which is expected back as 170 mm.
            Assert.Equal(170.0, AceroECuantias.EspesorFt(c, 4150 * Mm) / Mm, 6);
            c.SlabThickness = 200;
            // A thickness set in the config overrides the span rule.
            Assert.Equal(200.0, AceroECuantias.EspesorFt(c, 4150 * Mm) / Mm, 6);
        }
    }
}
