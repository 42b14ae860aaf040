/*
 * Lectura.Datos yields the FormaDeRefuerzo that Inferencia turns into a proposal, or into null
 * when it has too little to work with. Criterios.Gobernante reduces several proposals to one, and
 * Criterios.Configurar copies it onto a column, beam or slab config, returning null when it
 * cannot. All sizes go in as millimetres converted to feet. The only bar types are the 10M, 16M
 * and 20M ones from DocWithBars, so every expected bar name refers to one of them.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using global::RalnoVan.Helpers;
using global::RalnoVan.Models;
using RebarPlacement;
using Xunit;

namespace Evvilin.Tests.RalnoVan
{
    /// <summary>
    /// The automatic rebar job (CmdArmadoAutomatico): read a piece, propose its steel, fill the
    /// settings, validate and place, as its planning and generation closures do; then its rules.
    /// </summary>
    public class ArmadoAutomaticoTests
    {
        /// <summary>
        /// Feet per millimetre; each size below is written in millimetres and multiplied by this
        /// into Revit's feet.
        /// </summary>
        private const double Mm = 1.0 / 304.8;

        /// <summary>
        /// Adds 10, 16 and 20 mm bar types named by their diameter, which are the only bars
        /// Lectura.Barras can offer here.
        /// </summary>
        private static Document DocWithBars()
        {
            var doc = new Document();
            foreach (var d in new[] { 10, 16, 20 })
                doc.Add(new RebarBarType { Name = d + "M", BarModelDiameter = d * Mm, BarNominalDiameter = d * Mm });
            return doc;
        }

        /// <summary>
        /// The column has only a category and a bounding box that starts at the origin, so its
        /// section and height can only be read from that box.
        /// </summary>
        private static Element Column(Document doc, double wMm, double dMm, double hMm) =>
            doc.Add(new FamilyInstance
            {
                Category = new Category { Id = new ElementId(BuiltInCategory.OST_StructuralColumns) },
                BoundingBox = new BoundingBoxXYZ { Min = XYZ.Zero, Max = new XYZ(wMm * Mm, dMm * Mm, hMm * Mm) },
            });

        /// <summary>
        /// Every beam has its top at 3000 mm, is 300 mm wide across Y with its axis at the middle,
        /// and hangs hMm below the top. All beams share type id 7 unless told otherwise, so their
        /// sections differ only in depth.
        /// </summary>
        private static Element Beam(Document doc, double x0Mm, double x1Mm, double hMm, int tipo = 7) =>
            doc.Add(new FamilyInstance
            {
                TypeId = new ElementId(tipo),
                Category = new Category { Id = new ElementId(BuiltInCategory.OST_StructuralFraming) },
                Location = new LocationCurve(Line.CreateBound(new XYZ(x0Mm * Mm, 150 * Mm, 3000 * Mm), new XYZ(x1Mm * Mm, 150 * Mm, 3000 * Mm))),
                BoundingBox = new BoundingBoxXYZ { Min = new XYZ(x0Mm * Mm, 0, (3000 - hMm) * Mm), Max = new XYZ(x1Mm * Mm, 300 * Mm, 3000 * Mm) },
            });

        /// <summary>
        /// Filtering by RebarStyle lets the tests count Standard bars separately from StirrupTie
        /// bars.
        /// </summary>
        private static List<Rebar> Bars(Document doc, RebarStyle style) =>
            new FilteredElementCollector(doc).OfClass(typeof(Rebar)).Cast<Rebar>().Where(r => r.Style == style).ToList();

        [Fact]
        public void Column_is_read_proposed_configured_and_placed_with_the_document_bars()
        {
            var doc = DocWithBars();
            var col = Column(doc, 400, 600, 3000);
            var barras = Lectura.Barras(doc);

            var datos = Lectura.Datos(doc, col, TipoDePieza.Columna, barras);
            // Gobernante gets a one-item sequence here, so the column's own proposal governs; the
            // ! assumes that proposal is not null.
            var gobierna = Criterios.Gobernante(new[] { datos }.Select(Inferencia.Columna));
            var cfg = Criterios.Configurar(gobierna!, new ColumnRebarConfig());

            // 1 % of 400 x 600 is 2400 mm²: twelve 16 mm bars; ties of 10 mm at 16 diameters
            // (256 mm) rounded down to 250 mm.
            Assert.Equal(new[] { "10M", "16M", "20M" }, barras.Select(b => b.Name).ToArray());
            Assert.Equal("400 x 600", Criterios.Describir(datos));
            Assert.Equal(("16M", 12, "10M", "1@0.05, R@0.25"), (cfg!.MainBarType, cfg.NumberOfBars, cfg.StirrupBarType, cfg.StirrupSpacing));
            Assert.Empty(ConfigValidator.Validate(cfg));

            new ColumnRebarGenerator(doc).Generate(new List<Element> { col }, cfg);

            Assert.Equal(12, Bars(doc, RebarStyle.Standard).Count);
            Assert.NotEmpty(Bars(doc, RebarStyle.StirrupTie));
        }

        [Fact]
        public void Beams_of_one_section_meeting_end_to_end_make_one_run_and_get_the_minimum_steel()
        {
            var doc = DocWithBars();
            var a = Beam(doc, 0, 5000, 500);
            var b = Beam(doc, 5000, 9000, 500);
            var deeper = Beam(doc, 9000, 13000, 600);

            // The beams are passed out of order. a and b share the 500 mm section and meet at 5000
            // mm, so they form one run of two even with the 600 mm beam between them in the list.
            // The 600 mm beam stands alone.
            var tramos = BeamRebarGenerator.PartirPorSeccion(new List<Element> { a, deeper, b });
            Assert.Equal(new[] { 2, 1 }, tramos.Select(t => t.Count).ToArray());

            var datos = Lectura.Datos(doc, a, TipoDePieza.Viga, Lectura.Barras(doc));
            var generador = new BeamRebarGenerator(doc, false);
            // 500 deep inside 40 mm covers leaves a 420 mm leg.
            Assert.Equal(420, generador.PataMaximaEn(a, new BeamRebarConfig { Cover = 40 }), 6);

            // 1.4/420 · 300 · 442 = 442 mm² a face: three 16 mm bars; stirrups at d/2 → 200 mm.
            var propuesta = Inferencia.Viga(datos)!;
            // Two 16 mm bars give about 402 mm², which is below the 442 mm² needed; three give
            // about 603 mm², hence three on each face.
            var cfg = Criterios.Configurar(propuesta, new BeamRebarConfig(), datos)!;
            Assert.Equal(("16M", 3, "16M", 3, "10M", "1@0.05, R@0.20"),
                (cfg.TopMainDiameter, cfg.TopMainCount, cfg.BotMainDiameter, cfg.BotMainCount, cfg.StirrupDiameter, cfg.StirrupSpacing));

            // The generator built with true places no Standard bars, so the count below comes only
            // from the second generator.
            new BeamRebarGenerator(doc, true).Generate(tramos[0], cfg);
            Assert.Empty(Bars(doc, RebarStyle.Standard));
            generador.Generate(tramos[0], cfg);
            // The run has two beams, each with three top and three bottom bars, which gives
            // twelve.
            Assert.Equal(2 * 6, Bars(doc, RebarStyle.Standard).Count);
        }

        [Fact]
        public void Tall_narrow_foundations_are_piles_and_structural_or_plate_named_walls_are_plates()
        {
            // 12 with 3 is a pile and 2 with 3 is not; a zero second value gives false.
            Assert.True(Criterios.EsPilote(12, 3));
            Assert.False(Criterios.EsPilote(2, 3));
            Assert.False(Criterios.EsPilote(12, 0));
            Assert.True(Criterios.EsPlaca(true, null));
            Assert.True(Criterios.EsPlaca(false, "PLACA P-1"));
            Assert.False(Criterios.EsPlaca(false, "Muro 20"));
        }

        [Fact]
        public void The_heaviest_proposal_governs_and_no_bars_or_no_section_give_no_proposal()
        {
            var b16 = new BarSize { Name = "16M", DiameterMm = 16 };
            var ligera = new ShapeSnapshot { Barra = b16, Cantidad = 4 };
            var pesada = new ShapeSnapshot { Barra = b16, Cantidad = 8 };
            // Both proposals use the same 16 mm bar, and the one with eight bars wins over the one
            // with four. Null entries are skipped, and a sequence holding only null gives null.
            Assert.Same(pesada, Criterios.Gobernante(new[] { ligera, null, pesada }));
            Assert.Null(Criterios.Gobernante(new ShapeSnapshot?[] { null }));

            // A column with a section but no bars gets no proposal, and neither does a beam with
            // bars but no section.
            Assert.Null(Inferencia.Columna(new FormaDeRefuerzo { AnchoMm = 400, PeraltoMm = 400, AreaMm2 = 160000 }));
            Assert.Null(Inferencia.Viga(new FormaDeRefuerzo { Barras = new[] { b16 } }));
            // A proposal without a tie bar cannot fill the settings.
            Assert.Null(Criterios.Configurar(new ShapeSnapshot { Barra = b16, Cantidad = 4, PasoMm = 200 }, new ColumnRebarConfig()));
        }

        [Fact]
        public void Slab_mesh_is_0_0018_of_the_thickness_at_a_spacing_rounded_to_25_mm()
        {
            var barras = new[] { new BarSize { Name = "10M", DiameterMm = 10 }, new BarSize { Name = "16M", DiameterMm = 16 } };
            // 0.0018 · 200 · 1000 = 360 mm²/m: 10 mm bars every 218 mm → 200 mm.
            var malla = Inferencia.Losa(new FormaDeRefuerzo { PeraltoMm = 200, Barras = barras })!;
            Assert.Equal("10M @ 200", Criterios.Texto(malla.Inferior));
            var cfg = Criterios.Configurar(malla, new FormaDeRefuerzo(), new SlabRebarConfig())!;
            // The bottom layer keeps the 10 mm bars at 200 mm. The 20 mm cover comes out of
            // Configurar when it is given an empty FormaDeRefuerzo and a default config.
            Assert.Equal(("10M", 200.0, 20.0), (cfg.BotDiameter, cfg.BotSpacing, cfg.Cover));
        }

        [Fact]
        public void Wall_with_both_directions_off_or_an_unknown_bar_places_nothing_and_says_why()
        {
            var doc = DocWithBars();
            var wall = doc.Add(new Wall { WallType = new WallType { Width = 200 * Mm }, Location = new LocationCurve(Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0))) });
            var gen = new WallRebarGenerator(doc);

            // Switching off both directions is a skip with a reason key, not a failure.
            var apagado = gen.Generate(wall, new WallRebarConfig { Diameter = "10M", EnableHorizontal = false, EnableVertical = false });
            Assert.Equal("Auto_SinCapas", apagado.SkipReasonKey);
            var sinTipo = gen.Generate(wall, new WallRebarConfig { Diameter = "99M" });
            Assert.False(sinTipo.Ok);
            // The issue id is the reason key and the unknown bar name joined by a vertical bar.
            Assert.Equal("Auto_SinTipoDeBarra|99M", sinTipo.Issues.Single().Id);
            Assert.Empty(Bars(doc, RebarStyle.Standard));
        }

        [Fact]
        public void Wall_gets_bars_over_its_whole_height_in_both_directions_and_curtains()
        {
            var doc = DocWithBars();
            var wall = doc.Add(new Wall
            {
                WallType = new WallType { Width = 200 * Mm },
                Location = new LocationCurve(Line.CreateBound(XYZ.Zero, new XYZ(3000 * Mm, 0, 0))),
                BoundingBox = new BoundingBoxXYZ { Min = new XYZ(0, -100 * Mm, 0), Max = new XYZ(3000 * Mm, 100 * Mm, 3000 * Mm) },
            });

            var r = new WallRebarGenerator(doc).Generate(wall, new WallRebarConfig { Diameter = "10M", Cover = 25, Spacing = 200, TwoLayers = true });

            // 3000 mm less two covers at 200 mm: 15 bars each way in each of the two curtains.
            Assert.True(r.Ok);
            Assert.Equal((30, 30, 2, 2), (r.LongBars, r.TransBars, r.LongCurtains, r.TransCurtains));
            // The highest bar end sits at 2975 mm, which is the 3000 mm top of the box less the 25
            // mm cover, so the bars span the full height.
            Assert.Equal(2975 * Mm, Bars(doc, RebarStyle.Standard).Max(b => b.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeOnlyPlanarCurves, 0)[0].GetEndPoint(1).Z), 6);
        }

        [Fact]
        public void Plate_walls_are_the_batch_walls_joined_end_to_end()
        {
            var doc = new Document();
            // Each wall is only a location line, so the plate can be found only from how the lines
            // meet.
            Wall Muro(XYZ a, XYZ b) => doc.Add(new Wall { Location = new LocationCurve(Line.CreateBound(a, b)) });
            var w1 = Muro(XYZ.Zero, new XYZ(10, 0, 0));
            var w2 = Muro(new XYZ(10, 0, 0), new XYZ(10, 5, 0));
            var w3 = Muro(new XYZ(10, 5, 0), new XYZ(20, 5, 0));
            var aparte = Muro(new XYZ(40, 0, 0), new XYZ(50, 0, 0));
            var gen = new PlacaRebarGenerator(doc) { Conjunto = new List<Element> { w1, w2, w3, aparte } };

            // The ids are sorted, so the order in which PiezasDeLaPlaca returns pieces is not
            // checked. w1 reaches w3 through w2, while aparte starts 20 ft from w3's end and
            // touches none of them.
            Assert.Equal(new[] { w1.Id, w2.Id, w3.Id }, gen.PiezasDeLaPlaca(w1).Select(e => e.Id).OrderBy(i => i.Value).ToArray());
            // A wall that meets no other wall forms a plate of one piece.
            Assert.Single(gen.PiezasDeLaPlaca(aparte));
        }
    }
}
