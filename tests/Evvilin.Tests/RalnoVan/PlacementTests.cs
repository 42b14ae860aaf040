/*
 * Exercises rebar placement tools against a Document built fresh in each test: pin bars laid
 * across the overlap of two lapped bars, section views cut along and across a beam, a drafted
 * typical column section, and column stacks split into reinforcement runs. A last test checks that
 * malformed activation keys are refused. Each test adds bar types, hosts and bars with
 * Document.Add or Rebar.CreateFromCurves and runs one service. It then reads back the elements
 * that service left, through FilteredElementCollector, or checks the values it returned. All
 * lengths are in feet, the model's unit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Helpers;
using RalnoVan.Models;
using RebarPlacement;
using Xunit;

namespace Evvilin.Tests.RalnoVan
{
    /// <summary>Pins between lapped bars (CmdPinRebar), element sections (CmdBeamView), the typical column sheet (CmdColumnTypical), column stacks and the key check.</summary>
    public class PlacementTests
    {
        /// <summary>
        /// Feet per millimetre, since the model stores lengths in feet; 16 * Mm is a 16 mm bar
        /// diameter, about 0.0525 ft.
        /// </summary>
        private const double Mm = 1.0 / 304.8;

        /// <summary>
        /// Structural framing host whose box spans x from -1 to 30 ft, so every bar drawn in the
        /// pin tests (x 0 to 20) lies inside it.
        /// </summary>
        private static Element Host(Document doc)
        {
            return doc.Add(new FamilyInstance
            {
                Name = "V-101",
                Category = new Category { Id = new ElementId(BuiltInCategory.OST_StructuralFraming) },
                BoundingBox = new BoundingBoxXYZ { Min = new XYZ(-1, -1, -1), Max = new XYZ(30, 2, 1) },
            });
        }

        /// <summary>
        /// One straight bar from a to b with no hook types and normal +Z; its single curve is the
        /// bar's centreline.
        /// </summary>
        private static Rebar Bar(Document doc, RebarBarType type, Element host, XYZ a, XYZ b) =>
            Rebar.CreateFromCurves(doc, RebarStyle.Standard, type, null, null, host, XYZ.BasisZ,
                new List<Curve> { Line.CreateBound(a, b) }, RebarHookOrientation.Left, RebarHookOrientation.Left, true, true);

        [Fact]
        public void Pins_are_laid_along_the_overlap_of_two_bars_at_the_spacing_pattern()
        {
            var doc = new Document();
            var t16 = doc.Add(new RebarBarType { Name = "16M", BarNominalDiameter = 16 * Mm });
            var host = Host(doc);
            // Bar a runs x 0 to 10 at y 0 and bar b x 2 to 12 at y 1, so they overlap from x 2 to
            // 10 and lie 1 ft apart, the cross leg length checked below.
            var a = Bar(doc, t16, host, XYZ.Zero, new XYZ(10, 0, 0));
            var b = Bar(doc, t16, host, new XYZ(2, 1, 0), new XYZ(12, 1, 0));

            // BarDiameter is matched against bar type names; the next test shows that a name with
            // no matching type places nothing.
            new PinRebarPlacer(doc).PlacePinRebars(a, b, new PinRebarConfig { BarDiameter = "16M", StirrupSpacing = "R@0.20", StirrupBothSides = false });

            // Pins are every Rebar left in the document other than the two input bars.
            var pins = new FilteredElementCollector(doc).OfClass(typeof(Rebar)).Cast<Rebar>()
                .Where(r => r.Id != a.Id && r.Id != b.Id).ToList();
            // 8 ft of overlap at about 0.20 m: 12 equal steps, 13 pins from x = 2 to x = 10.
            Assert.Equal(13, pins.Count);
            Assert.All(pins, p => Assert.Equal(RebarStyle.StirrupTie, p.Style));
            var legs = pins[0].GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeOnlyPlanarCurves, 0);
            Assert.Equal(3, legs.Count);
            Assert.Equal(64.0, legs[0].Length / Mm, 3);      // 4 diameters along the bar
            Assert.Equal(1.0, legs[1].Length, 6);            // across to the other bar
            // The first pin's cross leg starts at x = 2, where the overlap begins.
            Assert.Equal(2.0, legs[1].GetEndPoint(0).X, 6);
            // The furthest cross leg starts at x = 10, where the overlap ends, so both ends carry
            // a pin.
            Assert.Equal(10.0, pins.Max(p => p.Curves[1].GetEndPoint(0).X), 6);
        }

        [Fact]
        public void No_pins_without_the_bar_type_or_without_an_overlap()
        {
            var doc = new Document();
            var t16 = doc.Add(new RebarBarType { Name = "16M", BarNominalDiameter = 16 * Mm });
            var host = Host(doc);
            var a = Bar(doc, t16, host, XYZ.Zero, new XYZ(10, 0, 0));
            // apart starts at x = 11, 1 ft past the end of a, so the two bars share no length
            // along x.
            var apart = Bar(doc, t16, host, new XYZ(11, 1, 0), new XYZ(20, 1, 0));
            // beside overlaps a from x 2 to 10, but the call below names 25M, a type the document
            // lacks.
            var beside = Bar(doc, t16, host, new XYZ(2, 1, 0), new XYZ(12, 1, 0));

            new PinRebarPlacer(doc).PlacePinRebars(a, apart, new PinRebarConfig { BarDiameter = "16M" });
            new PinRebarPlacer(doc).PlacePinRebars(a, beside, new PinRebarConfig { BarDiameter = "25M" });

            // Only the three bars made here remain, so neither call added a pin.
            Assert.Equal(3, new FilteredElementCollector(doc).OfClass(typeof(Rebar)).Count());
        }

        [Fact]
        public void Beam_sections_run_along_the_beam_and_across_it_with_unique_names()
        {
            var doc = new Document();
            doc.Add(new ViewFamilyType { Name = "Section", ViewFamily = ViewFamily.Section });
            var beam = doc.Add(new FamilyInstance
            {
                Name = "V-1",
                Location = new LocationCurve(Line.CreateBound(XYZ.Zero, new XYZ(0, 20, 0))),
                BoundingBox = new BoundingBoxXYZ { Min = new XYZ(-0.5, 0, -2), Max = new XYZ(0.5, 20, 0) },
            });
            var factory = new SectionViewFactory(doc);

            // Both calls ask for the same name; 500 is the crop offset in millimetres (500 * Mm
            // below), true cuts along the beam and false across it.
            var along = factory.CreateSectionAligned(beam, "Beam Section - V-1", 500, true);
            var across = factory.CreateSectionAligned(beam, "Beam Section - V-1", 500, false);

            // 500 mm is about 1.6404 ft, so the expected along.CropBox.Max.X is 0.5 + 1.6404 =
            // 2.1404.
            double offset = 500 * Mm;
            // Along: looks down the beam axis (+Y); the width across it is the beam's, 0.5 ft either side plus the offset.
            Assert.True(along.CropBox.Transform.BasisX.IsAlmostEqualTo(new XYZ(1, 0, 0)));
            Assert.Equal(0.5 + offset, along.CropBox.Max.X, 6);
            // The beam box runs z from -2 to 0, 2 ft deep, and 1 ft is half that depth.
            Assert.Equal(1 + offset, along.CropBox.Max.Y, 6);
            // Across: the axis turns 90° in plan and width and depth swap.
            Assert.True(across.CropBox.Transform.BasisX.IsAlmostEqualTo(new XYZ(0, 1, 0)));
            // Max.Z is half the 1 ft width plus the offset; doubling it gives the full width with
            // the offset on both sides.
            Assert.Equal(1 + 2 * offset, across.CropBox.Max.Z * 2, 6);
            Assert.Equal("Beam Section - V-1", along.Name);
            // The second section asked for a name already taken, so it carries a different one.
            Assert.NotEqual(along.Name, across.Name);
        }

        [Fact]
        public void Typical_column_sheet_draws_the_section_its_cover_and_the_bar_grid()
        {
            var doc = new Document();
            // With no drafting view family type in the document, no view can be made and null
            // comes back.
            Assert.Null(new DraftingViewFactory(doc).CreateDraftingView("Column Typical - 400x400"));
            doc.Add(new ViewFamilyType { Name = "Drafting", ViewFamily = ViewFamily.Drafting });
            doc.Add(new TextNoteType { Name = "2.5mm" });
            var factory = new DraftingViewFactory(doc);

            var view = factory.CreateDraftingView("Column Typical - 400x400");
            // A 400 x 400 mm section with 8 bars; the comment below reads 40 as the cover in
            // millimetres.
            factory.DrawHoleGrid(view, 400, 400, 8, 16, 40);

            Assert.Equal("Column Typical - 400x400", view.Name);
            Assert.Equal(20, view.Scale);
            var curves = new FilteredElementCollector(doc).OfClass(typeof(DetailCurve)).Cast<DetailCurve>()
                .Where(c => c.OwnerViewId == view.Id).Select(c => c.GeometryCurve).ToList();
            Assert.Equal(8, curves.OfType<Line>().Count());           // concrete outline and cover line
            var centres = curves.OfType<Arc>().Select(a => a.Center).ToList();
            Assert.Equal(16, centres.Count);                           // 8 bars, two half arcs each
            // Corner bars sit on the cover line: 40 mm plus the 6 mm mark radius.
            Assert.Contains(centres, c => c.IsAlmostEqualTo(new XYZ(46 * Mm, 46 * Mm, 0)));
            // Opposite corner: 400 - 46 = 354 mm.
            Assert.Contains(centres, c => c.IsAlmostEqualTo(new XYZ(354 * Mm, 354 * Mm, 0)));
            Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(TextNote)));
        }

        [Fact]
        public void Column_stack_splits_where_the_section_narrows_and_laps_the_upper_run()
        {
            var doc = new Document();
            // Structural column centred on x, 10 ft tall from z0, square with the given half
            // width.
            Element Col(double x, double z0, double half) => doc.Add(new FamilyInstance
            {
                Category = new Category { Id = new ElementId(BuiltInCategory.OST_StructuralColumns) },
                BoundingBox = new BoundingBoxXYZ { Min = new XYZ(x - half, -half, z0), Max = new XYZ(x + half, half, z0 + 10) },
            });
            // Made out of order: top spans z 20 to 30 and is 1.5 ft wide, low and mid are 2 ft
            // wide at z 0 to 10 and 10 to 20, and other stands 20 ft away.
            var top = Col(0, 20, 0.75);
            var low = Col(0, 0, 1);
            var mid = Col(0, 10, 1);
            var other = Col(20, 0, 1);

            var stacks = ColumnRebarSmart.GroupColumnsIntoStacks(doc, new[] { top.Id, low.Id, mid.Id, other.Id });
            // The three columns at x = 0 form one stack, and other forms a stack of its own.
            Assert.Equal(2, stacks.Count);
            // The stack comes back sorted bottom up, whatever the input order.
            Assert.Equal(new[] { low.Id, mid.Id, top.Id }, stacks[0].Select(e => e.Id));

            // MainBarType names no bar type, so the lap falls back to a 5/8 in bar, as noted
            // below.
            var cfg = new LColumnRebarConfig { MainBarType = "none", BarBottomOffsetFt = 0.5 };
            var runs = PilasDeColumnas.Tramos(doc, stacks[0], cfg);

            Assert.Equal(2, runs.Count);
            // The first run holds low and mid, which share the 2 ft section; top, narrower at 1.5
            // ft, starts the second run.
            Assert.Equal(2, runs[0].Pila.Count);
            // The lower run stops below the narrower column: its bars end as a top column.
            Assert.True(runs[0].Configuracion.IsTopColumn);
            Assert.False(runs[1].Configuracion.IsTopColumn);
            // The upper run starts one tension lap down (5/8" bar when the type is not found).
            double lap = RebarUtils.TensionLapSpliceFt(0.625 / 12.0, false, 21.0, 420.0);
            Assert.True(lap > 0);
            Assert.Equal(0.5 - lap, runs[1].Configuracion.BarBottomOffsetFt, 9);
            Assert.Equal(0.5, runs[0].Configuracion.BarBottomOffsetFt, 9);
        }

        [Fact]
        public void Activation_refuses_empty_and_malformed_keys()
        {
            var manager = ActivationManager.GetInstance();

            // A whitespace-only key, a key of just two groups and a key containing '!' are each
            // refused.
            Assert.False(manager.Activate("  ").IsValid());
            Assert.False(manager.Activate("ABCDE-12345").IsValid());
            Assert.False(manager.Activate("ABCDE-12345-ABCDE-12345-ABCD!").IsValid());
            Assert.Equal(LoadStage.Invalid, manager.GetState());
            Assert.False(manager.IsActivated());
        }
    }
}
