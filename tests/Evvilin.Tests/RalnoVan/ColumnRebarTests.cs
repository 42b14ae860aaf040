using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Models;
using RebarPlacement;
using Xunit;

namespace Evvilin.Tests.RalnoVan
{
    /// <summary>Rectangular column bars (CmdColumnRebar) and bored pile bars (CmdBorePileRebar).</summary>
    public class ColumnRebarTests
    {
        private const double Mm = 1.0 / 304.8;

        private static Element Column(Document doc, double wMm, double dMm, double hMm) =>
            doc.Add(new FamilyInstance
            {
                Name = "C-1",
                Category = new Category { Id = new ElementId(BuiltInCategory.OST_StructuralColumns) },
                BoundingBox = new BoundingBoxXYZ { Min = XYZ.Zero, Max = new XYZ(wMm * Mm, dMm * Mm, hMm * Mm) },
            });

        private static List<Rebar> Bars(Document doc, RebarStyle style) =>
            new FilteredElementCollector(doc).OfClass(typeof(Rebar)).Cast<Rebar>().Where(r => r.Style == style).ToList();

        private static Document DocWithBars()
        {
            var doc = new Document();
            doc.Add(new RebarBarType { Name = "16M", BarModelDiameter = 16 * Mm });
            doc.Add(new RebarBarType { Name = "10M", BarModelDiameter = 10 * Mm });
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
            var plan = mains.Select(b => b.Curves[0].GetEndPoint(0)).Select(p => (Math.Round(p.X / Mm), Math.Round(p.Y / Mm))).ToList();
            // Core 320 x 520: four corners, then one bar in the middle of each face.
            Assert.Equal(new[] { (40.0, 40.0), (40.0, 300.0), (40.0, 560.0), (200.0, 40.0), (200.0, 560.0), (360.0, 40.0), (360.0, 300.0), (360.0, 560.0) },
                plan.OrderBy(p => p.Item1).ThenBy(p => p.Item2).ToArray());
            Assert.All(mains, b => Assert.Equal(3000 + 40 * 16, b.Curves[0].GetEndPoint(1).Z / Mm, 6));

            var ties = Bars(doc, RebarStyle.StirrupTie);
            // 2920 mm between the covers at about 200 mm: 15 equal steps, 16 ties.
            Assert.Equal(16, ties.Count);
            Assert.Equal(40, ties.Min(t => t.Curves[0].GetEndPoint(0).Z) / Mm, 6);
            Assert.Equal(2960, ties.Max(t => t.Curves[0].GetEndPoint(0).Z) / Mm, 6);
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
            Assert.All(mains, b => Assert.Equal(3000, b.Curves[0].GetEndPoint(1).Z / Mm, 6));
            // The pair beyond the corners goes to the middle of two opposite faces.
            Assert.Equal(2, mains.Count(b => Math.Abs(b.Curves[0].GetEndPoint(0).Y / Mm - 250) < 1e-6));
            Assert.Empty(Bars(doc, RebarStyle.StirrupTie));
        }

        [Fact]
        public void Column_gets_nothing_with_an_unknown_bar_type_or_a_cover_filling_the_section()
        {
            var doc = DocWithBars();
            var gen = new ColumnRebarGenerator(doc);

            gen.PlaceColumnRebar(Column(doc, 400, 400, 3000),
                new ColumnRebarConfig { Cover = 40, MainBarType = "25M", StirrupBarType = "12M" });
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
                Assert.Equal(325, Math.Sqrt(Math.Pow(p.X / Mm - 400, 2) + Math.Pow(p.Y / Mm - 400, 2)), 6);
                Assert.Equal(10000, b.Curves[0].Length / Mm, 6);
            });
            var hoops = Bars(doc, RebarStyle.StirrupTie);
            // From 75 mm to 9925 mm every 150 mm: 66 turns, the last at 9825 mm.
            Assert.Equal(66, hoops.Count);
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

            Assert.Equal(6, new FilteredElementCollector(doc).OfClass(typeof(Rebar)).Count());
        }
    }
}
