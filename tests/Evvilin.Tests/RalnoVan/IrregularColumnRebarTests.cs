using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using global::RalnoVan.Helpers;
using RalnoVan.Models;
using RevitService;
using Xunit;

namespace Evvilin.Tests.RalnoVan
{
    /// <summary>Columns of any polygonal section (CmdIrregularColumnRebar): the section, its bars and ties, and what can't be placed.</summary>
    public class IrregularColumnRebarTests
    {
        private const double Mm = 1.0 / 304.8;

        /// <summary>A right-triangle column, legs 600 mm, 3000 mm high, its outline on the underside face.</summary>
        private static Element Triangle(Document doc)
        {
            var pts = new[] { (0, 0), (600, 0), (0, 600) }.Select(p => new XYZ(p.Item1 * Mm, p.Item2 * Mm, 0)).ToList();
            var loop = CurveLoop.Create(pts.Select((p, i) => (Curve)Line.CreateBound(p, pts[(i + 1) % pts.Count])).ToList());
            var solid = new Solid { Volume = 1 };
            solid.Faces.Append(new PlanarFace { FaceNormal = -XYZ.BasisZ, CurveLoops = new List<CurveLoop> { loop } });
            return doc.Add(new FamilyInstance
            {
                Name = "CI-1",
                Category = new Category { Id = new ElementId(BuiltInCategory.OST_StructuralColumns) },
                BoundingBox = new BoundingBoxXYZ { Min = XYZ.Zero, Max = new XYZ(600 * Mm, 600 * Mm, 3000 * Mm) },
                Geometry = new GeometryElement(new GeometryObject[] { solid }),
            });
        }

        private static Document DocWithBars()
        {
            var doc = new Document();
            doc.Add(new RebarBarType { Name = "16M", BarNominalDiameter = 16 * Mm });
            doc.Add(new RebarBarType { Name = "10M", BarNominalDiameter = 10 * Mm });
            return doc;
        }

        private static List<Rebar> Bars(Document doc, RebarStyle style) =>
            new FilteredElementCollector(doc).OfClass(typeof(Rebar)).Cast<Rebar>().Where(r => r.Style == style).ToList();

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

            var sec = gen.BuildIrregularSection(col, cfg)!;
            // The legs move in 50 mm, the hypotenuse 50 mm along its normal: x + y = 600 - 50·√2.
            double far = Math.Round(600 - 50 * Math.Sqrt(2) - 50, 6);
            Assert.Equal(new[] { (50.0, 50.0), (far, 50.0), (50.0, far) },
                sec.StirrupPath.Select(p => (Math.Round(p.X / Mm, 6), Math.Round(p.Y / Mm, 6))).ToArray());
            // Three corners, then the rest by side length: two on the hypotenuse, one on the first leg.
            Assert.Equal(6, sec.Bars.Count);
            Assert.Contains(sec.Bars, p => Math.Abs(p.X / Mm - (50 + far) / 2) < 1e-6 && Math.Abs(p.Y / Mm - 50) < 1e-6);
            Assert.Equal(2, sec.Bars.Count(p => Math.Abs((p.X + p.Y) / Mm - (600 - 50 * Math.Sqrt(2))) < 1e-6 && p.X / Mm > 50 + 1e-6 && p.Y / Mm > 50 + 1e-6));

            gen.GenerateColumn(col, cfg);

            Assert.Equal(6, Bars(doc, RebarStyle.Standard).Count);
            var ties = Bars(doc, RebarStyle.StirrupTie);
            Assert.Equal(RebarUtils.ComputeStirrupPositions("R@0.20", false, 3000 * Mm, 50 * Mm).Count, ties.Count);
            Assert.All(ties, t => Assert.Equal(3, t.Curves.Count));
            Assert.Empty(gen.Issues);
        }

        [Fact]
        public void Custom_ties_with_unknown_bars_and_a_cover_closing_the_section_are_reported()
        {
            var doc = DocWithBars();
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
            gen.GenerateColumn(Triangle(doc), new IrregularColumnRebarConfig { Cover = 300, MainBarType = "16M" });

            Assert.Equal(2, gen.Issues.Count);
            var ties = Bars(doc, RebarStyle.StirrupTie);
            Assert.NotEmpty(ties);
            // Only the tie between bars 0 and 1: one straight leg at each height.
            Assert.All(ties, t => Assert.Single(t.Curves));
            Assert.Equal(3, Bars(doc, RebarStyle.Standard).Count);
        }
    }
}
