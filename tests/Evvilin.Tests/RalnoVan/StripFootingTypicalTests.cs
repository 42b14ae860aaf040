/*
 * Tests StripFootingReader, which reads WallFoundation elements into records and groups them into
 * labelled types by width and depth. It also turns those types into table rows. The tests then
 * cover TypicalSheetBuilder. It takes a TypicalSheetInput (headings, notes, rows, quantities and
 * section callbacks) and builds a ViewSheet with its section view, viewports and text notes.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RalnoVan.Commands.TypicalGenerator;
using RalnoVan.Helpers;
using Xunit;

namespace Evvilin.Tests.RalnoVan
{
    /// <summary>The strip-footing typical sheet: footings read and grouped by b x h, and the sheet laid out.</summary>
    public class StripFootingTypicalTests
    {
        private const double Mm = 1 / 304.8;

        /// <summary>
        /// Builds a foundation whose box is centred at yCentroMm across the wall, anchoMm wide,
        /// altoMm deep below z = 0 and largoMm long along x. All sizes are converted to feet.
        /// </summary>
        private static WallFoundation Cimiento(Document doc, Wall muro, double yCentroMm, double anchoMm, double altoMm, double largoMm)
            => doc.Add(new WallFoundation
            {
                WallId = muro.Id,
                BoundingBox = new BoundingBoxXYZ
                {
                    Min = new XYZ(0, (yCentroMm - anchoMm / 2) * Mm, -altoMm * Mm),
                    Max = new XYZ(largoMm * Mm, (yCentroMm + anchoMm / 2) * Mm, 0),
                },
            });

        [Fact]
        public void Footings_group_by_width_and_depth_with_the_wall_offset_and_default_concrete_and_cover()
        {
            var doc = new Document();
            // The wall runs along x at y = 0, so a footing centred at y = 100 mm sits off the
            // wall's axis.
            var muro = doc.Add(new Wall { Location = new LocationCurve(Line.CreateBound(XYZ.Zero, new XYZ(20, 0, 0))) });
            var lector = new StripFootingReader(doc);
            var leidas = new[]
            {
                Cimiento(doc, muro, 0, 600, 800, 5000),
                Cimiento(doc, muro, 100, 600, 800, 3000),
                Cimiento(doc, muro, 0, 500, 800, 4000),
            }.Select(c => lector.Leer(c)!).ToList();

            // The two 600 × 800 footings merge into one type with two instances, and the 500 mm
            // footing forms its own type.
            var tipos = StripFootingReader.AgruparTipos(leidas);

            // Labels do not follow the read order: the 500 mm footing, read third, becomes CC-1.
            Assert.Equal(new[] { ("CC-1", 500.0, 1), ("CC-2", 600.0, 2) }, tipos.Select(t => (t.Etiqueta, t.Representante.AnchoMm, t.Instancias)));
            // LateralFt is the footing centre's 100 mm offset from the wall axis.
            Assert.Equal(100 * Mm, leidas[1].LateralFt, 6);
            // With no material or cover parameters on the footing, 210 kg/cm² and 75 mm are the
            // expected defaults.
            Assert.Equal((210.0, 75.0), (leidas[0].FcKgCm2, leidas[0].RecubrimientoMm));
            var filas = StripFootingReader.Llenados(tipos, new ParamResolver(doc));
            // A row holds the label, b x h in cm, f'c, the instance count and an empty last cell.
            Assert.Equal(new[] { "CC-2", "60 x 80", "210", "2", "" }, filas[1]);
        }

        [Fact]
        public void The_sheet_takes_the_number_unused_lays_out_the_table_and_one_section_per_type_at_the_automatic_scale()
        {
            var doc = new Document();
            // These types are seeded here for the builder to use.
            doc.Add(new ViewFamilyType { ViewFamily = ViewFamily.Section });
            doc.Add(new ViewFamilyType { ViewFamily = ViewFamily.Drafting });
            doc.Add(new TextNoteType { Name = "2.5 mm" });
            // A sheet numbered "E-CC" already exists, so the new sheet must take the next number,
            // "E-CC-2".
            doc.Add(new ViewSheet { SheetNumber = "E-CC" });
            var zap = doc.Add(new FamilyInstance { BoundingBox = new BoundingBoxXYZ { Min = new XYZ(0, -1, -2.6), Max = new XYZ(10, 1, 0) } });
            var op = new OpcionesDespiece(ElementId.InvalidElementId, ElementId.InvalidElementId, ElementId.InvalidElementId,
                ElementId.InvalidElementId, ElementId.InvalidElementId, ElementId.InvalidElementId, 0, false);
            // The callback creates the cross section at whatever scale the builder passes in. The
            // 600 and 800 are the width and depth in mm.
            var corte = new SectionGeometry(zap.Id,
                (h, escala) => h.CrearSeccionTransversal(doc.GetElement(zap.Id), "CC-1 corte", 600 * Mm, 800 * Mm, 0, -1.3, 10.0, escala),
                null, null, new[] { "b = 60 cm", "h = 80 cm" }, 600);
            var entrada = new TypicalSheetInput("Cuadro", "E-CC", "Cimientos", "Planta", TypicalKind.CimientoCorrido,
                new[] { "Tipo", "b x h (cm)" }, new[] { "b x h" }, new[] { "f'c = 210 kg/cm²" }, 600, 800,
                new List<IReadOnlyList<string>> { new[] { "CC-1", "60 x 80" } }, new[] { new TypicalQInput("CC-1", 3) }, new[] { corte });

            var builder = new TypicalSheetBuilder(doc, op);
            ViewSheet hoja = builder.Construir(entrada);

            // The builder's automatic scale for this input is 20, and the section view is created
            // at that scale.
            Assert.Equal(20, builder.Escala(entrada));
            Assert.Equal("E-CC-2", hoja.SheetNumber);
            var seccion = new FilteredElementCollector(doc).OfClass(typeof(ViewSection)).Cast<ViewSection>().Single();
            Assert.Equal((20, "CC-1 corte"), (seccion.Scale, seccion.Name));
            // Two viewports end up on the new sheet.
            Assert.Equal(2, new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>().Count(v => v.SheetId == hoja.Id));
            Assert.Contains(new FilteredElementCollector(doc).OfClass(typeof(TextNote)).Cast<TextNote>(), t => t.Text == "f'c = 210 kg/cm²");
        }
    }
}
