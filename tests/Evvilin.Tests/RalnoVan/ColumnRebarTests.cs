/*
 * Checks the column rebar generators on an in-memory Revit document. Helpers build columns either
 * as a bare bounding box or as a solid whose underside face carries a plan outline, add 16M and
 * 10M bar types, and collect the placed Rebar by style: Standard for straight bars and StirrupTie
 * for ties and hoops. Each test configures a generator or engine, places bars, and measures bar
 * end points in millimetres through Mm. Several tests count ties against the engine's ReadOffsets,
 * so placement and preview must share one list of tie heights. The suggestion tests call
 * MotorSugerencias directly, and two of them first read a picked wall through VistaPreviaElemento.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Evvilin.Structural;
using global::RalnoVan;
using global::RalnoVan.Emisores;
using global::RalnoVan.Helpers;
using RalnoVan.Models;
using RebarPlacement;
using RevitService;
using Xunit;

namespace Evvilin.Tests.RalnoVan
{
    /// <summary>Rectangular column bars (CmdColumnRebar), bored pile bars (CmdBorePileRebar), L and T column bars (CmdLColumnRebar, CmdTColumnRebar), placa bars (CmdPlacaRebar), columns of any polygonal section (CmdIrregularColumnRebar) and the suggestions of their windows.</summary>
    public class ColumnRebarTests
    {
        /// <summary>
        /// Feet per millimetre. Multiply millimetres by it for feet, and divide feet by it to read
        /// millimetres back.
        /// </summary>
        private const double Mm = 1.0 / 304.8;

        /// <summary>
        /// A box from the origin to width x depth x height in mm, with no Geometry, unlike
        /// PolygonColumn.
        /// </summary>
        private static Element Column(Document doc, double wMm, double dMm, double hMm) =>
            doc.Add(new FamilyInstance
            {
                Name = "C-1",
                Category = new Category { Id = new ElementId(BuiltInCategory.OST_StructuralColumns) },
                BoundingBox = new BoundingBoxXYZ { Min = XYZ.Zero, Max = new XYZ(wMm * Mm, dMm * Mm, hMm * Mm) },
            });

        /// <summary>
        /// Standard picks the longitudinal and web bars, and StirrupTie picks ties and hoops.
        /// </summary>
        private static List<Rebar> Bars(Document doc, RebarStyle style) =>
            new FilteredElementCollector(doc).OfClass(typeof(Rebar)).Cast<Rebar>().Where(r => r.Style == style).ToList();

        /// <summary>
        /// Configs name bar types by these strings. A name that is absent, such as "25M", matches
        /// nothing.
        /// </summary>
        private static Document DocWithBars()
        {
            var doc = new Document();
            doc.Add(new RebarBarType { Name = "16M", BarModelDiameter = 16 * Mm, BarNominalDiameter = 16 * Mm });
            doc.Add(new RebarBarType { Name = "10M", BarModelDiameter = 10 * Mm, BarNominalDiameter = 10 * Mm });
            return doc;
        }

        [Fact]
        public void Column_gets_corner_and_face_bars_spliced_40_diameters_and_ties_at_the_spacing()
        {
            var doc = DocWithBars();
            var col = Column(doc, 400, 600, 3000);
            var cfg = new ColumnRebarConfig
            {
                Cover = 40, MainBarType = "16M", NumberOfBars = 8,
                StirrupBarType = "10M", StirrupSpacing = "R@0.20", StirrupBothSides = false,
            };

            new ColumnRebarGenerator(doc).PlaceColumnRebar(col, cfg);

            var mains = Bars(doc, RebarStyle.Standard);
            Assert.Equal(8, mains.Count);
            // Plan position of each bar, taken from the start of its first curve and rounded to
            // whole millimetres.
            var plan = mains.Select(b => b.Curves[0].GetEndPoint(0)).Select(p => (Math.Round(p.X / Mm), Math.Round(p.Y / Mm))).ToList();
            // Core 320 x 520: four corners, then one bar in the middle of each face.
            Assert.Equal(new[] { (40.0, 40.0), (40.0, 300.0), (40.0, 560.0), (200.0, 40.0), (200.0, 560.0), (360.0, 40.0), (360.0, 300.0), (360.0, 560.0) },
                plan.OrderBy(p => p.Item1).ThenBy(p => p.Item2).ToArray());
            // The top end is at 3000 + 40 x 16 = 3640 mm: a splice of forty bar diameters above
            // the column top.
            Assert.All(mains, b => Assert.Equal(3000 + 40 * 16, b.Curves[0].GetEndPoint(1).Z / Mm, 6));

            var ties = Bars(doc, RebarStyle.StirrupTie);
            // 2920 mm between the covers at about 200 mm: 15 equal steps, 16 ties.
            Assert.Equal(16, ties.Count);
            // The lowest tie sits at the 40 mm cover and the highest at 3000 - 40 = 2960 mm.
            Assert.Equal(40, ties.Min(t => t.Curves[0].GetEndPoint(0).Z) / Mm, 6);
            Assert.Equal(2960, ties.Max(t => t.Curves[0].GetEndPoint(0).Z) / Mm, 6);
            // The tie length is the core perimeter, 2 x (320 + 520) = 1680 mm.
            Assert.Equal(2 * (320 + 520), ties[0].TotalLength / Mm, 6);
        }

        [Fact]
        public void Top_column_bars_stop_at_the_top_without_the_splice()
        {
            var doc = DocWithBars();
            var col = Column(doc, 500, 500, 3000);

            new ColumnRebarGenerator(doc).PlaceColumnRebar(col,
                new ColumnRebarConfig { Cover = 50, MainBarType = "16M", NumberOfBars = 6, IsTopColumn = true });

            var mains = Bars(doc, RebarStyle.Standard);
            Assert.Equal(6, mains.Count);
            // IsTopColumn stops the bars at the 3000 mm top with no splice.
            Assert.All(mains, b => Assert.Equal(3000, b.Curves[0].GetEndPoint(1).Z / Mm, 6));
            // The pair beyond the corners goes to the middle of two opposite faces.
            Assert.Equal(2, mains.Count(b => Math.Abs(b.Curves[0].GetEndPoint(0).Y / Mm - 250) < 1e-6));
            // This config names no stirrup bar type, and no ties are expected.
            Assert.Empty(Bars(doc, RebarStyle.StirrupTie));
        }

        [Fact]
        public void Column_gets_nothing_with_an_unknown_bar_type_or_a_cover_filling_the_section()
        {
            var doc = DocWithBars();
            var gen = new ColumnRebarGenerator(doc);

            // Neither "25M" nor "12M" exists in the document.
            gen.PlaceColumnRebar(Column(doc, 400, 400, 3000),
                new ColumnRebarConfig { Cover = 40, MainBarType = "25M", StirrupBarType = "12M" });
            // A 200 mm cover on a 400 mm section leaves a core of 400 - 2 x 200 = 0.
            gen.PlaceColumnRebar(Column(doc, 400, 400, 3000),
                new ColumnRebarConfig { Cover = 200, MainBarType = "16M", StirrupBarType = "10M" });

            Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(Rebar)));
        }

        [Fact]
        public void Bored_pile_gets_bars_on_the_cover_circle_and_one_hoop_per_spiral_pitch()
        {
            var doc = DocWithBars();
            var pile = Column(doc, 800, 800, 10000);

            new BorePileRebarGenerator(doc).PlaceBorePileRebar(pile, new BorePileRebarConfig
            {
                Cover = 75, MainBarType = "16M", NumberOfBars = 8, SpiralBarType = "10M", SpiralSpacing = 150,
            });

            var mains = Bars(doc, RebarStyle.Standard);
            Assert.Equal(8, mains.Count);
            Assert.All(mains, b =>
            {
                var p = b.Curves[0].GetEndPoint(0);
                // The bars lie on a circle of radius 400 - 75 = 325 mm around the pile centre
                // (400, 400).
                Assert.Equal(325, Math.Sqrt(Math.Pow(p.X / Mm - 400, 2) + Math.Pow(p.Y / Mm - 400, 2)), 6);
                // Each bar runs the full 10000 mm with no splice.
                Assert.Equal(10000, b.Curves[0].Length / Mm, 6);
            });
            var hoops = Bars(doc, RebarStyle.StirrupTie);
            // From 75 mm to 9925 mm every 150 mm: 66 turns, the last at 9825 mm.
            Assert.Equal(66, hoops.Count);
            // The last hoop is at 75 + 65 x 150 = 9825 mm; the next would be 9975, past 9925.
            Assert.Equal(9825, hoops.Max(h => h.Curves[0].GetEndPoint(0).Z) / Mm, 6);
        }

        [Fact]
        public void Bored_pile_without_a_spiral_pitch_gets_only_its_bars()
        {
            var doc = DocWithBars();
            new BorePileRebarGenerator(doc).PlaceBorePileRebar(Column(doc, 600, 600, 8000), new BorePileRebarConfig
            {
                Cover = 75, MainBarType = "16M", NumberOfBars = 6, SpiralBarType = "10M", SpiralSpacing = 0,
            });

            // With a spiral pitch of 0, the six bars are the only rebar placed.
            Assert.Equal(6, new FilteredElementCollector(doc).OfClass(typeof(Rebar)).Count());
        }

        /// <summary>A column of the given plan outline (mm) from z = 0 up, its outline on the underside face.</summary>
        private static Element PolygonColumn(Document doc, string name, double heightMm, params (int X, int Y)[] outlineMm)
        {
            // Outline points in feet at z = 0. Each point is joined to the next and the last wraps
            // back to the first, so the loop is closed. The loop is set on a planar face with a
            // downward normal, and the bounding box spans the outline extents and the height.
            var pts = outlineMm.Select(p => new XYZ(p.X * Mm, p.Y * Mm, 0)).ToList();
            var loop = CurveLoop.Create(pts.Select((p, i) => (Curve)Line.CreateBound(p, pts[(i + 1) % pts.Count])).ToList());
            var solid = new Solid { Volume = 1 };
            solid.Faces.Append(new PlanarFace { FaceNormal = -XYZ.BasisZ, CurveLoops = new List<CurveLoop> { loop } });
            return doc.Add(new FamilyInstance
            {
                Name = name,
                Category = new Category { Id = new ElementId(BuiltInCategory.OST_StructuralColumns) },
                BoundingBox = new BoundingBoxXYZ
                {
                    Min = new XYZ(outlineMm.Min(p => p.X) * Mm, outlineMm.Min(p => p.Y) * Mm, 0),
                    Max = new XYZ(outlineMm.Max(p => p.X) * Mm, outlineMm.Max(p => p.Y) * Mm, heightMm * Mm),
                },
                Geometry = new GeometryElement(new GeometryObject[] { solid }),
            });
        }

        /// <summary>An L-shaped column 600 x 600 with legs 300 thick, 3000 mm high.</summary>
        private static Element LColumn(Document doc) =>
            PolygonColumn(doc, "CL-1", 3000, (0, 0), (600, 0), (600, 300), (300, 300), (300, 600), (0, 600));

        /// <summary>A right-triangle column, legs 600 mm, 3000 mm high.</summary>
        private static Element Triangle(Document doc) => PolygonColumn(doc, "CI-1", 3000, (0, 0), (600, 0), (0, 600));

        [Fact]
        public void L_column_gets_bars_in_its_legs_one_tie_per_leg_at_each_height_and_the_splice_above()
        {
            var doc = DocWithBars();
            var col = LColumn(doc);
            // Beam trimming and the start hook are turned off, so the bar ends depend only on the
            // column and the splice.
            var cfg = new LColumnRebarConfig
            {
                Cover = 40, MainBarType = "16M", NumberOfBars = 7, StirrupBarType = "10M",
                StirrupSpacing = "R@0.20", StirrupBothSides = false, AutoTrimToBeams = false, UseStartHook = false,
            };
            // The engine's Preview is the same config that Draw receives, so preview and placement
            // read the same settings.
            var engine = new EmisorColumna(doc) { Preview = cfg };

            engine.Draw(col, cfg);

            var mains = Bars(doc, RebarStyle.Standard);
            // The distinct corners of the two leg rectangles: the outer corners and the inner ends of each leg.
            Assert.Equal(7, mains.Count);
            // Every bar stands inside one leg, one cover in from its faces.
            Assert.All(mains, b =>
            {
                var p = b.Curves[0].GetEndPoint(0);
                double x = p.X / Mm, y = p.Y / Mm;
                // The leg rectangles inset by 40 mm are x 40–560 by y 40–260 and x 40–260 by y
                // 40–560, with 1e-6 mm tolerance.
                Assert.True((x >= 40 - 1e-6 && x <= 560 + 1e-6 && y >= 40 - 1e-6 && y <= 260 + 1e-6)
                         || (x >= 40 - 1e-6 && x <= 260 + 1e-6 && y >= 40 - 1e-6 && y <= 560 + 1e-6), $"bar at {x}, {y}");
                Assert.Single(b.Curves);
                // Compared in feet: the column top plus the tension lap splice for a 16 mm bar.
                Assert.Equal(3000 * Mm + RebarUtils.TensionLapSpliceFt(16 * Mm), b.Curves[0].GetEndPoint(1).Z, 6);
            });
            // At least one bar reaches each leg tip, at 560 in x and at 560 in y.
            Assert.Contains(mains, b => Math.Abs(b.Curves[0].GetEndPoint(0).X / Mm - 560) < 1e-6);
            Assert.Contains(mains, b => Math.Abs(b.Curves[0].GetEndPoint(0).Y / Mm - 560) < 1e-6);

            var ties = Bars(doc, RebarStyle.StirrupTie);
            // Tie heights in feet, as the preview shows them; the same list sets how many ties are
            // expected.
            var heights = engine.ReadOffsets(col);
            Assert.NotEmpty(heights);
            // Two tie rectangles (one per leg) at every height the preview shows.
            Assert.Equal(2 * heights.Count, ties.Count);
            // The first tie wraps the horizontal leg's core of 520 by 220: 2 x (520 + 220) = 1480
            // mm.
            Assert.Equal(2 * (520 + 220), ties[0].TotalLength / Mm, 6);

            // The preview must show both tie loops and the same bar x positions as the placed
            // bars.
            var preview = engine.BuildPreviewData(col)!;
            Assert.Equal(2, preview.StirrupLoops.Count);
            Assert.Equal(mains.Select(b => Math.Round(b.Curves[0].GetEndPoint(0).X / Mm, 6)).OrderBy(v => v),
                preview.Bars.Select(p => Math.Round(p.X / Mm, 6)).OrderBy(v => v));
            Assert.False(preview.CoverTooLarge);
        }

        [Fact]
        public void Dragged_bars_removed_ties_and_hooks_of_a_top_T_column_follow_the_settings()
        {
            var doc = DocWithBars();
            var col = Column(doc, 400, 400, 3000);
            // A 400 x 400 box column with two bars dragged to ±100 mm in x from the section
            // centre, each with a hook direction of +Y.
            var cfg = new TColumnRebarConfig
            {
                Cover = 50, MainBarType = "16M", NumberOfBars = 2, StirrupBarType = "10M", StirrupSpacing = "R@0.20",
                StirrupBothSides = false, AutoTrimToBeams = false, IsTopColumn = true, UseStartHook = true, StartHookMm = 150,
                ManualBarX = new List<double> { -100 * Mm, 100 * Mm }, ManualBarY = new List<double> { 0, 0 },
                HookDirX = new List<double> { 0, 0 }, HookDirY = new List<double> { 1, 1 },
            };
            var engine = new EmisorColumna(doc) { Preview = cfg };
            // Heights are read before Draw, and the first of them is marked as a removed tie.
            var heights = engine.ReadOffsets(col);
            cfg.RemovedStirrupZ = new List<double> { heights[0] };

            engine.Draw(col, cfg);

            var mains = Bars(doc, RebarStyle.Standard);
            // The second curve is the straight bar, at 200 - 100 = 100 and 200 + 100 = 300 mm.
            Assert.Equal(new[] { 100.0, 300.0 }, mains.Select(b => Math.Round(b.Curves[1].GetEndPoint(0).X / Mm, 6)).OrderBy(v => v));
            Assert.All(mains, b =>
            {
                // Bottom leg of 150 mm along the stored direction, the bar, and a top hook of 12 diameters.
                Assert.Equal(3, b.Curves.Count);
                Assert.Equal(150, b.Curves[0].Length / Mm, 6);
                // The leg starts at y 350: the bar at y 200 plus 150 mm along the stored +Y
                // direction.
                Assert.Equal(200 + 150, b.Curves[0].GetEndPoint(0).Y / Mm, 6);
                // A top column, so the bar ends at the 3000 mm top.
                Assert.Equal(3000, b.Curves[1].GetEndPoint(1).Z / Mm, 6);
                // 12 x 16 = 192 mm.
                Assert.Equal(12 * 16, b.Curves[2].Length / Mm, 6);
            });
            // One tie fewer than the heights, and none at the removed height, within 1e-9 ft.
            Assert.Equal(heights.Count - 1, Bars(doc, RebarStyle.StirrupTie).Count);
            Assert.DoesNotContain(Bars(doc, RebarStyle.StirrupTie), t => Math.Abs(t.Curves[0].GetEndPoint(0).Z - heights[0]) < 1e-9);

            // The preview gets the stored hook directions, and toward the footing where none is stored.
            var dirs = engine.PosicionarBarras(new[] { new global::RalnoVan.Helpers.ColumnPlacer.Pt2(0, 0) }, new List<double>(), new List<double>(), new XYZ(0, 2, 0))!;
            Assert.Equal(1.0, dirs[0].Y, 9);
        }

        [Fact]
        public void Without_the_perimeter_tie_only_the_users_ties_through_known_bars_are_placed()
        {
            var doc = DocWithBars();
            var col = LColumn(doc);
            // Only custom ties are used. The second one names bar 99, though this column has just
            // 7 bars.
            var cfg = new LColumnRebarConfig
            {
                Cover = 40, MainBarType = "16M", NumberOfBars = 7, StirrupBarType = "10M", StirrupSpacing = "R@0.20",
                StirrupBothSides = false, AutoTrimToBeams = false, UseStartHook = false, AutoPerimeterStirrup = false,
                CustomStirrups = new List<CustomStirrup>
                {
                    new CustomStirrup { BarIndices = new List<int> { 0, 1, 2 } },
                    new CustomStirrup { BarIndices = new List<int> { 0, 99 } },
                },
            };
            var engine = new EmisorColumna(doc) { Preview = cfg };

            engine.Draw(col, cfg);

            var ties = Bars(doc, RebarStyle.StirrupTie);
            // One tie per height, so the tie naming bar 99 is dropped.
            Assert.Equal(engine.ReadOffsets(col).Count, ties.Count);
            // Each tie has three legs, through bars 0, 1 and 2.
            Assert.All(ties, t => Assert.Equal(3, t.Curves.Count));
        }

        [Fact]
        public void Stacked_T_column_bars_longer_than_the_stock_are_spliced_by_a_lap_or_a_coupler()
        {
            // Three 400 x 400 columns of 3 m, one above the other.
            List<Element> Stack(Document d) => Enumerable.Range(0, 3).Select(i => (Element)d.Add(new FamilyInstance
            {
                Name = "C-" + i,
                Category = new Category { Id = new ElementId(BuiltInCategory.OST_StructuralColumns) },
                BoundingBox = new BoundingBoxXYZ { Min = new XYZ(0, 0, 3000 * i * Mm), Max = new XYZ(400 * Mm, 400 * Mm, 3000 * (i + 1) * Mm) },
            })).ToList();
            var doc = DocWithBars();
            var stack = Stack(doc);
            // There are no ties (empty stirrup type and no perimeter tie). A 6 m stock length
            // against the 9 m stack forces one splice.
            var cfg = new TColumnRebarConfig
            {
                Cover = 50, MainBarType = "16M", NumberOfBars = 4, StirrupBarType = "", AutoPerimeterStirrup = false,
                UseStartHook = false, IsTopColumn = true, LapEnabled = true, StockLengthM = 6,
            };
            var engine = new EmisorColumna(doc) { Preview = cfg };
            double lap = RebarUtils.TensionLapSpliceFt(16 * Mm);

            // The plan is read before Draw. Its one splice is centred half a lap below 6 m, so the
            // lap runs from 6000 mm minus the lap up to 6000 mm.
            var plan = engine.LeerTraslapes(stack)!;
            engine.Draw(stack, cfg);

            Assert.True(plan.Necesita);
            var splice = Assert.Single(plan.Empalmes);
            Assert.Equal(6000 * Mm - lap / 2, splice.Centro, 6);
            var bars = Bars(doc, RebarStyle.Standard);
            // Two pieces per bar: 0 to 6 m, and from one lap below 6 m up to 9 m.
            Assert.Equal(8, bars.Count);
            Assert.Equal(4, bars.Count(b => Math.Abs(b.Curves[0].GetEndPoint(1).Z - 6000 * Mm) < 1e-9));
            Assert.Equal(4, bars.Count(b => Math.Abs(b.Curves[0].GetEndPoint(0).Z - (6000 * Mm - lap)) < 1e-9));

            // With a coupler the pieces butt at 6 m, so four pieces end and four pieces start
            // exactly there. A fresh document keeps the counts apart from the lapped case.
            cfg.LapType = LapMode.Coupler;
            var doc2 = DocWithBars();
            new EmisorColumna(doc2).Draw(Stack(doc2), cfg);
            Assert.Equal(4, Bars(doc2, RebarStyle.Standard).Count(b => Math.Abs(b.Curves[0].GetEndPoint(1).Z - 6000 * Mm) < 1e-9));
            Assert.Equal(4, Bars(doc2, RebarStyle.Standard).Count(b => Math.Abs(b.Curves[0].GetEndPoint(0).Z - 6000 * Mm) < 1e-9));
        }

        [Fact]
        public void Column_suggestion_takes_the_smallest_bar_meeting_one_percent_with_the_minimum_count()
        {
            var barras = new[] { 9.5, 12.7, 15.9, 19.1, 25.4 }
                .Select(d => new BarraRebar { Nombre = d + "mm", Etiqueta = d + "mm", DiametroMm = d }).ToList();
            // A T of 600 x 200 flange and 300 x 400 web: 240000 mm2, at least 8 bars.
            var e = new ElementoEstructural { AnchoMm = 200, AltoMm = 600, AreaBrutaMm2 = 240000, BarrasMinimas = 8, Barras = barras };

            var s = MotorSugerencias.Columna(e);

            Assert.Equal(40, s.RecubrimientoMm);
            // 1% of 240000 mm² = 2400 mm² = 24 cm².
            Assert.Equal(24, s.AsMinimaCm2, 6);
            // Eight 19.1 mm bars give about 8 x 286.5 = 2292 mm², below 2400. Eight 25.4 mm bars
            // give about 4054 mm², so 25.4 is the smallest that meets the minimum.
            Assert.Equal(25.4, s.Longitudinal!.DiametroMm);
            Assert.Equal(8, s.Cantidad);
            // A leg of 12 diameters: 12 x 25.4 = 304.8 mm.
            Assert.Equal(12 * 25.4, s.PataMm, 6);
            // The smallest bar listed, 9.5 mm, is taken for the ties.
            Assert.Equal(9.5, s.Estribos.Barra!.DiametroMm);
            Assert.Equal("1@0.05, 6@0.1, R@0.2", s.Estribos.Distribucion);
        }

        [Fact]
        public void Column_suggestion_without_bar_types_gives_only_cover_and_minimum_steel()
        {
            // With no bar list, the given 50 mm cover is echoed and the minimum is 1% of 90000 mm²
            // = 900 mm² = 9 cm².
            var s = MotorSugerencias.Columna(new ElementoEstructural { AreaBrutaMm2 = 90000, RecubrimientoMm = 50 });

            Assert.Equal(50, s.RecubrimientoMm);
            Assert.Equal(9, s.AsMinimaCm2, 6);
            Assert.Null(s.Longitudinal);
            Assert.Null(s.Estribos.Barra);
        }

        [Fact]
        public void Placa_gets_its_perimeter_bars_and_a_two_curtain_web_mesh()
        {
            var doc = DocWithBars();
            // A wall 250 mm thick whose axis runs along x at mid-thickness, 2000 mm long and 3000
            // mm high.
            var wallType = doc.Add(new WallType { Name = "P-25", Width = 250 * Mm });
            var wall = doc.Add(new Wall
            {
                Name = "PL-1", WallType = wallType,
                Location = new LocationCurve(Line.CreateBound(new XYZ(0, 125 * Mm, 0), new XYZ(2000 * Mm, 125 * Mm, 0))),
                BoundingBox = new BoundingBoxXYZ { Min = XYZ.Zero, Max = new XYZ(2000 * Mm, 250 * Mm, 3000 * Mm) },
            });
            var cfg = new PlacaRebarConfig
            {
                Cover = 40, MainBarType = "16M", NumberOfBars = 4, StirrupBarType = "10M", StirrupSpacing = "R@0.20",
                StirrupBothSides = false, AutoTrimToBeams = false, UseStartHook = false,
                WebEnabled = true, WebBarType = "10M", WebSpacingMm = 200, WebTwoCurtains = true,
            };
            // Conjunto holds the wall as the set the placa belongs to, which ElementosPlaca
            // returns below.
            var engine = new PlacaRebarEngine(doc) { Preview = cfg, Conjunto = new List<Element> { wall } };

            engine.Apply(wall, cfg);

            var bars = Bars(doc, RebarStyle.Standard);
            var t10 = new FilteredElementCollector(doc).OfClass(typeof(RebarBarType)).First(t => t.Name == "10M");
            // Web bars are told apart by the 10M type; the edge bars are 16M.
            var web = bars.Where(b => b.TypeId == t10.Id).ToList();
            // Per curtain: 1920 mm along at 200 mm (10 steps, 11 verticals) and 2920 mm up at 200 mm (15 steps, 16 horizontals).
            Assert.Equal(2 * (11 + 16), web.Count);
            Assert.Equal(4, bars.Count - web.Count);
            // The curtains sit at the 40 mm cover from each face, at y 40 and at 250 - 40 = 210.
            Assert.Equal(new[] { 40.0, 210.0 }, web.Select(b => Math.Round(b.Curves[0].GetEndPoint(0).Y / Mm, 6)).Distinct().OrderBy(v => v));
            Assert.Equal(engine.ReadOffsets(wall).Count, Bars(doc, RebarStyle.StirrupTie).Count);
            // One summary entry for the one wall, and no issues.
            Assert.Single(engine.Resumen);
            Assert.Empty(engine.Issues);
            Assert.Equal(new[] { wall.Id }, engine.ElementosPlaca(wall).Select(e => e.Id));
        }

        [Fact]
        public void Placa_web_on_a_wall_without_a_straight_axis_is_reported()
        {
            var doc = DocWithBars();
            // The wall has no Location, so it has no straight axis to run a web along.
            var wall = doc.Add(new Wall
            {
                Name = "PL-2", WallType = doc.Add(new WallType { Width = 200 * Mm }),
                BoundingBox = new BoundingBoxXYZ { Min = XYZ.Zero, Max = new XYZ(1000 * Mm, 200 * Mm, 3000 * Mm) },
            });
            var engine = new PlacaRebarEngine(doc);

            engine.Apply(wall, new PlacaRebarConfig { WebEnabled = true, WebBarType = "10M", MainBarType = "16M", StirrupBarType = "10M" });

            Assert.Single(engine.Issues);
            // The web is skipped and reported, yet the four edge bars are still placed.
            Assert.Equal(4, Bars(doc, RebarStyle.Standard).Count);
        }

        [Fact]
        public void Placa_suggestion_gives_a_quarter_percent_web_and_column_like_ends()
        {
            var barras = new[] { 9.5, 12.7, 15.9 }
                .Select(d => new BarraRebar { Nombre = d + "mm", Etiqueta = d + "mm", DiametroMm = d }).ToList();

            // AnchoMm is the wall thickness; AltoMm is 3000 here.
            var s = MotorSugerencias.Placa(new ElementoEstructural { AnchoMm = 250, AltoMm = 3000, Barras = barras });

            Assert.True(s.DosCortinas);
            // 0.0025 x 250 mm = 6.25 cm2/m over two curtains: 3/8" at 225 mm (0.713 x 2 / 6.25 m = 228 mm, down to 225).
            Assert.Equal(9.5, s.Alma.Barra!.DiametroMm);
            Assert.Equal(225, s.Alma.SeparacionMm);
            // Ends as a 250 x 250 column: 6.25 cm2 with 4 bars of 5/8".
            Assert.Equal(15.9, s.Borde!.DiametroMm);
            // Four 12.7 mm bars give about 507 mm², below the 625 mm² needed, while four 15.9 mm
            // bars give about 794 mm².
            Assert.Equal(4, s.BarrasBorde);
        }

        [Fact]
        public void Picked_placa_is_read_with_its_thickness_length_and_modelled_cover_so_its_suggestion_has_web_and_edge_steel()
        {
            var doc = DocWithBars();
            // A 50 mm cover type, linked to the wall through its exterior clear cover parameter.
            var cover = RebarCoverType.Create(doc, "Muro 50", 50 * Mm);
            var wall = doc.Add(new Wall
            {
                Name = "P-25", WallType = doc.Add(new WallType { Name = "P-25", Width = 250 * Mm }),
                Location = new LocationCurve(Line.CreateBound(new XYZ(0, 125 * Mm, 0), new XYZ(2000 * Mm, 125 * Mm, 0))),
                BoundingBox = new BoundingBoxXYZ { Min = XYZ.Zero, Max = new XYZ(2000 * Mm, 250 * Mm, 3000 * Mm) },
            });
            var p = new Parameter { Id = new ElementId(BuiltInParameter.CLEAR_COVER_EXTERIOR) };
            p.Set(cover.Id);
            wall.Parameters.Add(p);

            // For a placa, AnchoMm is read as the thickness and AltoMm as the axis length, 2000,
            // not the 3000 mm height.
            var e = VistaPreviaElemento.Obtener(doc, wall, TipoElementoPreview.Placa);
            var s = MotorSugerencias.Placa(e);

            Assert.Equal(250, e.AnchoMm, 6);
            Assert.Equal(2000, e.AltoMm, 6);
            Assert.Equal(50, s.RecubrimientoMm, 6);
            // 0.0025 x 250 mm = 6.25 cm2/m over two curtains of 10 mm (0.785 cm2): 250 mm; ends as a 250 x 250 column.
            Assert.True(s.DosCortinas);
            Assert.Equal("10M", s.Alma.Barra!.Nombre);
            // 2 x 0.785 / 6.25 = 0.251 m, rounded down to 250 mm.
            Assert.Equal(250, s.Alma.SeparacionMm);
            Assert.Equal("16M", s.Borde!.Nombre);
            Assert.Equal(4, s.BarrasBorde);
        }

        [Fact]
        public void Selection_of_several_wall_types_carries_its_sections_for_the_mixed_selection_warning()
        {
            var doc = DocWithBars();
            // Every call makes a new wall type, so a and c share a type name but not a type
            // object.
            Wall Muro(string tipo) => doc.Add(new Wall { Name = tipo, WallType = doc.Add(new WallType { Name = tipo, Width = 250 * Mm }) });
            var a = Muro("P-25");
            var b = Muro("P-30");
            var c = Muro("P-25");

            // The preset bar warns when the window's Elemento, a ContextoElemento, names two sections or more.
            ContextoElemento mezcla = VistaPreviaElemento.Obtener(doc, a, TipoElementoPreview.Placa, new Element[] { a, b, c });
            ContextoElemento igual = VistaPreviaElemento.Obtener(doc, a, TipoElementoPreview.Placa, new Element[] { a, c });

            // The sections are grouped by type name: a and c both give "P-25".
            Assert.Equal(new[] { "P-25", "P-30" }, mezcla.SeccionesSeleccion);
            Assert.Single(igual.SeccionesSeleccion);
        }

        [Fact]
        public void Triangular_column_gets_its_bars_on_the_inset_outline_and_a_three_leg_tie_at_each_height()
        {
            var doc = DocWithBars();
            var col = Triangle(doc);
            var cfg = new IrregularColumnRebarConfig
            {
                Cover = 50, MainBarType = "16M", BarCount = 6, StirrupBarType = "10M",
                StirrupSpacing = "R@0.20", StirrupsBothEnds = false, UseStartHook = false,
            };
            var gen = new RebarGenerationService(doc);

            // The section is built without placing any rebar.
            var sec = gen.BuildIrregularSection(col, cfg)!;
            // The legs move in 50 mm, the hypotenuse 50 mm along its normal: x + y = 600 - 50·√2.
            double far = Math.Round(600 - 50 * Math.Sqrt(2) - 50, 6);
            Assert.Equal(new[] { (50.0, 50.0), (far, 50.0), (50.0, far) },
                sec.StirrupPath.Select(p => (Math.Round(p.X / Mm, 6), Math.Round(p.Y / Mm, 6))).ToArray());
            // Three corners, then the rest by side length: two on the hypotenuse, one on the first leg.
            Assert.Equal(6, sec.Bars.Count);
            // One bar halfway along the first inset leg, at about (264.64, 50).
            Assert.Contains(sec.Bars, p => Math.Abs(p.X / Mm - (50 + far) / 2) < 1e-6 && Math.Abs(p.Y / Mm - 50) < 1e-6);
            // Two bars on the inset hypotenuse itself, excluding its two corner ends.
            Assert.Equal(2, sec.Bars.Count(p => Math.Abs((p.X + p.Y) / Mm - (600 - 50 * Math.Sqrt(2))) < 1e-6 && p.X / Mm > 50 + 1e-6 && p.Y / Mm > 50 + 1e-6));

            gen.GenerateColumn(col, cfg);

            Assert.Equal(6, Bars(doc, RebarStyle.Standard).Count);
            var ties = Bars(doc, RebarStyle.StirrupTie);
            // The tie count must match the heights RebarUtils computes for the same spacing, 3000
            // mm height and 50 mm cover.
            Assert.Equal(RebarUtils.ComputeStirrupPositions("R@0.20", false, 3000 * Mm, 50 * Mm).Count, ties.Count);
            // Each tie is a closed three-leg loop.
            Assert.All(ties, t => Assert.Equal(3, t.Curves.Count));
            Assert.Empty(gen.Issues);
        }

        [Fact]
        public void Custom_ties_with_unknown_bars_and_a_cover_closing_the_section_are_reported()
        {
            var doc = DocWithBars();
            // Three bars, and two custom ties; the second names bar 7, which does not exist.
            var cfg = new IrregularColumnRebarConfig
            {
                Cover = 50, MainBarType = "16M", BarCount = 3, StirrupBarType = "10M", StirrupSpacing = "R@0.20",
                StirrupsBothEnds = false, AutoPerimeterStirrup = false, UseStartHook = false,
                CustomStirrups = new List<CustomStirrup>
                {
                    new CustomStirrup { BarIndices = new List<int> { 0, 1 } },
                    new CustomStirrup { BarIndices = new List<int> { 0, 7 } },
                },
            };
            var gen = new RebarGenerationService(doc);

            gen.GenerateColumn(Triangle(doc), cfg);
            // A 300 mm cover on legs of 600 mm closes the section.
            gen.GenerateColumn(Triangle(doc), new IrregularColumnRebarConfig { Cover = 300, MainBarType = "16M" });

            // Two issues in total across the two calls.
            Assert.Equal(2, gen.Issues.Count);
            var ties = Bars(doc, RebarStyle.StirrupTie);
            Assert.NotEmpty(ties);
            // Only the tie between bars 0 and 1: one straight leg at each height.
            Assert.All(ties, t => Assert.Single(t.Curves));
            // Only the first triangle gets bars; the closed section gets none.
            Assert.Equal(3, Bars(doc, RebarStyle.Standard).Count);
        }
    }
}
