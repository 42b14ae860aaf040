/*
 * Tests several rebar tools on bars hosted in a framing element: crank laps between bars placed
 * end to end, the bar bending schedule and its CSV, BVBS export, replicating bars onto twin hosts,
 * copying comments to a rebuilt bar, and the review scanner. Host builds a generic element of a
 * given category and box, and Bar draws one straight bar with an optional Mark. Model gives a
 * document with a 16M type and a framing host spanning x -1 to 30.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Core;
using RalnoVan.Helpers;
using RalnoVan.Models;
using RebarPlacement;
using Xunit;

namespace Evvilin.Tests.RalnoVan
{
    /// <summary>Crank lap, bar bending schedule, BVBS export, replication and review of hosted rebar.</summary>
    public class RebarToolsTests
    {
        private const double Mm = 1.0 / 304.8;

        /// <summary>
        /// Host whose location point is the box's minimum corner and whose type id is fixed.
        /// </summary>
        private static Element Host(Document doc, BuiltInCategory cat, XYZ min, XYZ max)
        {
            var e = doc.Add(new Element
            {
                Name = "H",
                Category = new Category { Id = new ElementId(cat), Name = cat.ToString() },
                BoundingBox = new BoundingBoxXYZ { Min = min, Max = max },
                Location = new LocationPoint(min),
                TypeId = new ElementId(77),
            });
            return e;
        }

        private static Rebar Bar(Document doc, RebarBarType type, Element host, XYZ a, XYZ b, string mark = null, RebarStyle style = RebarStyle.Standard)
        {
            var r = Rebar.CreateFromCurves(doc, style, type, null, null, host, XYZ.BasisZ,
                new List<Curve> { Line.CreateBound(a, b) }, RebarHookOrientation.Left, RebarHookOrientation.Left, true, true);
            if (mark != null)
            {
                var p = new Parameter("Mark", StorageType.String);
                p.Set(mark);
                r.Parameters.Add(p);
            }
            return r;
        }

        private static (Document, RebarBarType, Element) Model()
        {
            var doc = new Document();
            var t16 = doc.Add(new RebarBarType { Name = "16M", BarNominalDiameter = 16 * Mm });
            var host = Host(doc, BuiltInCategory.OST_StructuralFraming, new XYZ(-1, -1, -1), new XYZ(30, 1, 1));
            return (doc, t16, host);
        }

        [Fact]
        public void Crank_lap_moves_the_second_bar_over_the_first_and_cranks_it_back()
        {
            var (doc, t16, host) = Model();
            var a = Bar(doc, t16, host, XYZ.Zero, new XYZ(10, 0, 0));
            var b = Bar(doc, t16, host, new XYZ(10, 0, 0), new XYZ(20, 0, 0));

            var bars = new List<Rebar> { a, b };
            // a and b meet at x = 10; the service replaces b with a new bar and puts it into the
            // list in b's place.
            new CrankLapService(doc).ApplyCrankLap(bars);

            Assert.Null(doc.GetElement(b.Id));
            var legs = bars[1].GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeOnlyPlanarCurves, 0);
            Assert.Equal(3, legs.Count);
            // 40 diameters of lap beside the first bar, one diameter aside, crank at 1:6.
            Assert.Equal(640.0, legs[0].Length / Mm, 3);
            Assert.Equal(16.0, Math.Abs(legs[0].GetEndPoint(0).Y) / Mm, 3);
            // A 16 mm offset at a 1:6 slope runs 96 mm, so the leg is sqrt(16^2 + 96^2) = 16 x
            // sqrt(37), about 97.3 mm.
            Assert.Equal(16.0 * Math.Sqrt(37.0), legs[1].Length / Mm, 3);
            // The last leg still ends where b ended, at x = 20.
            Assert.True(legs[2].GetEndPoint(1).IsAlmostEqualTo(new XYZ(20, 0, 0)));
        }

        [Fact]
        public void Schedule_collapses_identical_marks_counts_unmarked_and_subtotals()
        {
            var (doc, t16, host) = Model();
            // Two A bars of 3000 mm and one unmarked bar of 1000 mm.
            Bar(doc, t16, host, XYZ.Zero, new XYZ(3000 * Mm, 0, 0), "A");
            Bar(doc, t16, host, new XYZ(0, 0.5, 0), new XYZ(3000 * Mm, 0.5, 0), "A");
            Bar(doc, t16, host, XYZ.Zero, new XYZ(1000 * Mm, 0, 0));
            var bars = new FilteredElementCollector(doc).OfClass(typeof(Rebar)).Cast<Rebar>().ToList();

            var cfg = new BbsConfig();
            var report = new BbsService(new RebarTakeoffReader(doc)).Build(bars, cfg);

            Assert.Equal(1, report.UnmarkedBars);
            Assert.Equal(3, report.TotalBars);
            var a = report.Rows.Single(r => r.Mark == "A");
            Assert.Equal(2, a.Count);
            Assert.Equal(6.0, a.TotalLengthM, 3);
            // 6 m x 1.578 kg/m = 9.468, rounded to 9.47.
            Assert.Equal(Math.Round(6.0 * RebarUtils.BarWeightPerMeter(16), 2), a.WeightKg, 3);
            Assert.Equal(2, report.Rows.Count(r => r.IsSubtotal));
            // 6 m of A bars plus the 1 m unmarked bar.
            Assert.Equal(7.0, report.TotalLengthM, 3);

            string csv = BbsService.ToCsv(report, cfg);
            Assert.StartsWith("Group;Mark;DiameterMm;Shape;Dims;Count;LengthM;TotalLengthM;WeightKg", csv);
            // Group A, mark A, 16 mm, empty shape, dimension 3000, 2 bars, 3.00 m each, 6.00 m in
            // all.
            Assert.Contains("A;A;16;;3000;2;3.00;6.00;", csv);

            cfg.IncludeUnmarked = false;
            // With IncludeUnmarked off, the unmarked bar drops out of the total.
            Assert.Equal(2, new BbsService(new RebarTakeoffReader(doc)).Build(bars, cfg).TotalBars);
        }

        [Fact]
        public void Bvbs_block_of_a_marked_bar_carries_header_geometry_and_checksum()
        {
            var (doc, t16, host) = Model();
            var bar = Bar(doc, t16, host, XYZ.Zero, new XYZ(2500 * Mm, 0, 0), "P1");
            Bar(doc, t16, host, XYZ.Zero, new XYZ(1000 * Mm, 0, 0));
            var bars = new FilteredElementCollector(doc).OfClass(typeof(Rebar)).Cast<Rebar>().ToList();
            string path = Path.Combine(Path.GetTempPath(), "rv_bvbs_test.abs");

            var r = new BvbsService(new RebarTakeoffReader(doc))
                .Export(bars, new BvbsConfig { ProjectCode = "PRJ", DrawingCode = "E-01" }, path);

            // Only the marked bar gets a block; the unmarked 1000 mm bar is left out.
            Assert.Equal(1, r.BlocksWritten);
            Assert.Equal(r.Preview, File.ReadAllText(path));
            string line = r.Preview.TrimEnd('\r', '\n');
            // e3.946 matches 2.5 m times the 16 mm weight of about 1.578 kg/m.
            Assert.StartsWith("BF2D@HjPRJ@rE-01@i@pP1@l2500@n1@e3.946@d16@gB500B@Gl2500@w0@C", line);
            int c = line.IndexOf("@C", StringComparison.Ordinal) + 2;
            // The check character follows @C: 96 minus the sum of all character codes up to and
            // including @C, mod 32.
            Assert.Equal(96 - line.Substring(0, c).Sum(ch => (int)ch) % 32, (int)line[c]);
            File.Delete(path);
        }

        [Fact]
        public void Replication_copies_bars_to_a_twin_moved_by_the_host_offset_and_replaces_its_own()
        {
            var (doc, t16, origen) = Model();
            Bar(doc, t16, origen, XYZ.Zero, new XYZ(5, 0, 0));
            // The target host's box is the source's moved +10 in y, so copies shift by (0, 10, 0).
            var destino = Host(doc, BuiltInCategory.OST_StructuralFraming, new XYZ(-1, 9, -1), new XYZ(30, 11, 1));
            var viejo = Bar(doc, t16, destino, new XYZ(0, 10, 0), new XYZ(1, 10, 0));
            var otro = Host(doc, BuiltInCategory.OST_StructuralColumns, new XYZ(50, 0, 0), new XYZ(51, 1, 3));

            // The target list holds the twin, a column and the source host itself; only the twin
            // is processed, and its old bar is replaced.
            var res = BranchingDescriptions.Replicar(doc, origen, new List<ElementId> { destino.Id, otro.Id, origen.Id }, true);

            Assert.Equal(1, res.Elementos);
            Assert.Equal(1, res.Barras);
            Assert.Equal(1, res.Reemplazadas);
            Assert.Equal(2, res.Omitidos);
            Assert.Null(doc.GetElement(viejo.Id));
            var copia = BranchingDescriptions.ForHost(destino).Single();
            var curva = copia.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeOnlyPlanarCurves, 0)[0];
            Assert.True(curva.GetEndPoint(0).IsAlmostEqualTo(new XYZ(0, 10, 0)));
            // The copy runs from (0, 10, 0) to (5, 10, 0): the source bar moved by the host
            // offset.
            Assert.True(curva.GetEndPoint(1).IsAlmostEqualTo(new XYZ(5, 10, 0)));
        }

        [Fact]
        public void A_rebuilt_bar_takes_the_comments_of_the_bar_it_replaces()
        {
            Rebar Barra(string? comentario)
            {
                var r = new Rebar();
                // The parameter carries the ALL_MODEL_INSTANCE_COMMENTS id, which get_Parameter
                // looks up below.
                var p = new Parameter("Comments", StorageType.String) { Id = new ElementId(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS) };
                if (comentario != null) p.Set(comentario);
                r.Parameters.Add(p);
                return r;
            }
            var origen = Barra("V-101 eje B");
            var nueva = Barra(null);

            CopiaDeBarra.Datos(origen, nueva);

            Assert.Equal("V-101 eje B", nueva.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).AsString());
        }

        [Fact]
        public void Review_flags_thin_cover_missing_stirrups_low_column_ratio_and_bare_hosts()
        {
            var doc = new Document();
            var t16 = doc.Add(new RebarBarType { Name = "16M", BarNominalDiameter = 16 * Mm });
            // 400 x 400 mm column, 3 m high, one bar 20 mm from a face.
            var col = Host(doc, BuiltInCategory.OST_StructuralColumns, XYZ.Zero, new XYZ(400 * Mm, 400 * Mm, 3000 * Mm));
            Bar(doc, t16, col, new XYZ(20 * Mm, 200 * Mm, 50 * Mm), new XYZ(20 * Mm, 200 * Mm, 2950 * Mm));
            Host(doc, BuiltInCategory.OST_Floors, new XYZ(0, 0, 10), new XYZ(5, 5, 11));

            var scan = new RebarReviewScanner.Resultado(doc,
                new RebarReviewScanner.Resultado.Opciones { Alcance = RebarReviewScanner.Alcance.Modelo });
            var h = scan.Ejecutar(new List<ElementId>());

            Assert.Equal(2, scan.Revisados);
            // The floor gives Sin armadura; the column gives the other three. One 16 mm bar of
            // about 201 mm2 in 160000 mm2 is a ratio of about 0.13%.
            Assert.Equal(new[] { "Sin armadura", "Recubrimiento", "Estribos", "Cuantia" }.OrderBy(x => x),
                h.Select(x => x.Regla).OrderBy(x => x));
            Assert.False(h.Single(x => x.Regla == "Sin armadura").EsError);
            // The floor's finding is only a warning, while every finding on the column is an
            // error.
            Assert.All(h.Where(x => x.Id == col.Id), x => Assert.True(x.EsError));
        }
    }
}
