/*
 * Tests two rebar generators. EmisorNudos.GenerarMuchos copies a column's stirrup into the joint
 * zone where a beam frames into the column top, counting columns it skips. VanosService.Generar
 * lays edge bars and corner diagonals around wall openings, clipped to the wall and optionally on
 * both faces. The helpers build elements from bounding boxes and rebar from curves, and the tests
 * read results back through the rebar in the document.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Acciones.RefuerzoVanos;
using RalnoVan.Helpers;
using RalnoVan.Services.Nudos;
using Xunit;

namespace Evvilin.Tests.RalnoVan
{
    /// <summary>Joint stirrups (CmdNudos → EmisorNudos) and opening bars (CmdVanos → VanosService).</summary>
    public class NudosVanosTests
    {
        /// <summary>
        /// Feet per millimetre.
        /// </summary>
        private const double Mm = 1.0 / 304.8;

        /// <summary>
        /// Only category and bounding box are set, so these pieces are known solely by their boxes.
        /// </summary>
        private static FamilyInstance Pieza(Document doc, BuiltInCategory cat, XYZ min, XYZ max) =>
            doc.Add(new FamilyInstance
            {
                Category = new Category { Id = new ElementId(cat) },
                BoundingBox = new BoundingBoxXYZ { Min = min, Max = max },
            });

        /// <summary>A 400x400 column 3 m high with a 600 mm deep beam framing into its top.</summary>
        private static (Document Doc, RebarBarType Tipo, FamilyInstance Columna) Nudo(bool conViga = true)
        {
            // The beam box lies within the column's width (y 100–300 of 0–400) and runs from z
            // 2400 to 3000, ending at the column top.
            var doc = new Document();
            // A 3/8" bar type with a 9.5 mm nominal diameter.
            var tipo = doc.Add(new RebarBarType { Name = "3/8\"", BarNominalDiameter = 9.5 * Mm });
            var columna = Pieza(doc, BuiltInCategory.OST_StructuralColumns, XYZ.Zero, new XYZ(400 * Mm, 400 * Mm, 3000 * Mm));
            if (conViga)
                Pieza(doc, BuiltInCategory.OST_StructuralFraming, new XYZ(-3000 * Mm, 100 * Mm, 2400 * Mm), new XYZ(3000 * Mm, 300 * Mm, 3000 * Mm));
            return (doc, tipo, columna);
        }

        private static Rebar Estribo(Document doc, RebarBarType tipo, Element columna, double zMm, int cuantos, double separacionMm)
        {
            // A square from 40 to 360 mm: 40 mm cover on each side and 320 mm legs.
            double a = 40 * Mm, b = 360 * Mm, z = zMm * Mm;
            var p = new[] { new XYZ(a, a, z), new XYZ(b, a, z), new XYZ(b, b, z), new XYZ(a, b, z) };
            var lazo = new List<Curve>();
            // The modulo closes the loop by joining the fourth corner back to the first.
            for (int i = 0; i < 4; i++) lazo.Add(Line.CreateBound(p[i], p[(i + 1) % 4]));
            var r = Rebar.CreateFromCurves(doc, RebarStyle.StirrupTie, tipo, null, null, columna, XYZ.BasisZ, lazo,
                RebarHookOrientation.Left, RebarHookOrientation.Left, true, true);
            // Only sets with more than one stirrup get a count and spacing; a single stirrup keeps
            // its default layout.
            if (cuantos > 1) r.GetShapeDrivenAccessor().SetLayoutAsNumberWithSpacing(cuantos, separacionMm * Mm, true, true, true);
            return r;
        }

        private static List<Rebar> Barras(Document doc) =>
            new FilteredElementCollector(doc).OfClass(typeof(Rebar)).Cast<Rebar>().ToList();

        [Fact]
        public void Joint_stirrups_copy_the_column_stirrup_through_the_beam_depth()
        {
            var (doc, tipo, columna) = Nudo();
            // The template sits at 100 mm with 10 stirrups every 100 mm, reaching 1000 mm, well
            // below the joint.
            var plantilla = Estribo(doc, tipo, columna, 100, 10, 100);

            var r = new EmisorNudos(doc).GenerarMuchos(new[] { columna.Id }, new NudoOpciones { Automatico = true });

            Assert.Equal(1, r.Nudos);
            // Automatic spacing: the template's 100 mm (= 400/4). The joint runs from the beam
            // soffit (2400) to the top less 40 mm cover (2960): 560 mm in 6 gaps, 5 stirrups.
            Assert.Equal(5, r.Estribos);
            // Exactly one new rebar set appears besides the template.
            var nuevo = Assert.Single(Barras(doc), b => b.Id != plantilla.Id);
            Assert.Equal(RebarStyle.StirrupTie, nuevo.Style);
            Assert.Equal(tipo.Id, nuevo.GetTypeId());
            Assert.Equal(columna.Id, nuevo.GetHostId());
            // The first stirrup sits one gap above the soffit: 2400 + 93.33 ≈ 2493.33 mm.
            Assert.Equal(2400 + 560.0 / 6, nuevo.Curves.Min(c => c.GetEndPoint(0).Z) / Mm, 6);
            Assert.Equal(560.0 / 6, nuevo.GetShapeDrivenAccessor().Spacing / Mm, 6);
            // The first leg keeps the template's 320 mm.
            Assert.Equal(320, nuevo.Curves[0].Length / Mm, 6);
        }

        [Fact]
        public void Columns_without_a_beam_or_without_a_stirrup_are_counted_and_skipped()
        {
            // One column has a stirrup but no beam; the other, in a second document, has a beam
            // but no stirrup.
            var (doc, tipo, sola) = Nudo(conViga: false);
            Estribo(doc, tipo, sola, 100, 10, 100);
            var (doc2, _, sinEstribo) = Nudo();

            var r1 = new EmisorNudos(doc).GenerarMuchos(new[] { sola.Id }, new NudoOpciones());
            var r2 = new EmisorNudos(doc2).GenerarMuchos(new[] { sinEstribo.Id }, new NudoOpciones());

            // Tuple order: joints, stirrups, columns without a beam, columns without a template.
            Assert.Equal((0, 0, 1, 0), (r1.Nudos, r1.Estribos, r1.SinViga, r1.SinPlantilla));
            Assert.Equal((0, 0, 0, 1), (r2.Nudos, r2.Estribos, r2.SinViga, r2.SinPlantilla));
            // Only the template remains; nothing is added in either document.
            Assert.Single(Barras(doc));
            Assert.Empty(Barras(doc2));
        }

        [Fact]
        public void Replacing_deletes_the_old_joint_stirrups_and_manual_spacing_sets_the_count()
        {
            var (doc, tipo, columna) = Nudo();
            var plantilla = Estribo(doc, tipo, columna, 100, 10, 100);
            // A single stirrup at 2600 mm, inside the 2400–2960 joint zone, stands for an earlier
            // joint set.
            var viejo = Estribo(doc, tipo, columna, 2600, 1, 0);

            var r = new EmisorNudos(doc).GenerarMuchos(new[] { columna.Id },
                new NudoOpciones { Automatico = false, Reemplazar = true, SeparacionMm = 200 });

            Assert.Equal(1, r.Reemplazados);
            // Replacing deletes that stirrup.
            Assert.Null(doc.GetElement(viejo.Id));
            // 560 mm at no more than 200 mm: 3 gaps, 2 stirrups.
            Assert.Equal(2, r.Estribos);
            // The template plus the new two-stirrup set.
            Assert.Equal(2, Barras(doc).Count);
        }

        /// <summary>
        /// A 6 m wall along X, 200 mm thick and centred on y = 0, 3 m high, with 3/8" and 1/2" bar
        /// types available.
        /// </summary>
        private static (Document Doc, Wall Muro) Muro()
        {
            var doc = new Document();
            doc.Add(new RebarBarType { Name = "3/8\"", BarNominalDiameter = 9.5 * Mm });
            doc.Add(new RebarBarType { Name = "1/2\"", BarNominalDiameter = 12.7 * Mm });
            var muro = doc.Add(new Wall
            {
                Location = new LocationCurve(Line.CreateBound(XYZ.Zero, new XYZ(6000 * Mm, 0, 0))),
                BoundingBox = new BoundingBoxXYZ { Min = new XYZ(0, -100 * Mm, 0), Max = new XYZ(6000 * Mm, 100 * Mm, 3000 * Mm) },
            });
            return (doc, muro);
        }

        /// <summary>
        /// An opening rectangle given by two corners in the wall plane, x along the wall and z up,
        /// with y = 0.
        /// </summary>
        private static Opening Hueco(Document doc, Element host, double a0, double z0, double a1, double z1) =>
            doc.Add(new Opening { Host = host, BoundaryRect = new List<XYZ> { new XYZ(a0 * Mm, 0, z0 * Mm), new XYZ(a1 * Mm, 0, z1 * Mm) } });

        /// <summary>
        /// Every option the bar layout reads: 1/2" bars, one per side, 600 mm past each edge, 900
        /// mm diagonals, 60 mm spacing and 25 mm cover.
        /// </summary>
        private static OpcionesVano Opciones(bool ambasCaras = false) => new OpcionesVano
        {
            TipoBorde = "1/2\"", TipoDiagonal = "1/2\"", Bordes = true, Diagonales = true, AmbasCaras = ambasCaras,
            BarrasPorLado = 1, ProlongacionMm = 600, DiagonalMm = 900, SeparacionMm = 60, RecubrimientoMm = 25,
        };

        [Fact]
        public void A_wall_opening_gets_four_edge_bars_and_four_corner_diagonals()
        {
            var (doc, muro) = Muro();
            // Opening from 2000 to 3000 mm along the wall and 1000 to 2000 mm in height.
            var hueco = Hueco(doc, muro, 2000, 1000, 3000, 2000);

            var r = new VanosService(doc).Generar(new[] { hueco.Id }, Opciones());

            // Four edge bars and four diagonals make 8, all hosted by the wall.
            Assert.Equal((1, 8, 0), (r.Vanos, r.Barras, r.SinAnfitrion));
            var barras = Barras(doc);
            Assert.All(barras, b => Assert.Equal(muro.Id, b.GetHostId()));
            // With one face only, bars lie in the wall's mid-plane at y = 0.
            Assert.All(barras, b => Assert.Equal(0, b.Curves[0].GetEndPoint(0).Y, 9));     // mid-plane
            // Under the opening: 25 mm cover plus half a 1/2" bar, 600 mm past each side.
            var abajo = Assert.Single(barras, b => b.Curves[0].GetEndPoint(0).Z < 1000 * Mm && b.Curves[0].GetEndPoint(1).Z < 1000 * Mm);
            // 25 mm cover plus half of 12.7 mm gives 31.35 mm below the sill.
            Assert.Equal(1000 - 31.35, abajo.Curves[0].GetEndPoint(0).Z / Mm, 6);
            // The 1000 mm opening plus 600 mm on each side gives 2200 mm.
            Assert.Equal(2200, abajo.Curves[0].Length / Mm, 6);
            Assert.Equal(4, barras.Count(b => System.Math.Abs(b.Curves[0].Length / Mm - 900) < 1e-6));
        }

        [Fact]
        public void Bars_are_clipped_to_the_wall_and_both_faces_double_them()
        {
            var (doc, muro) = Muro();
            // A door at floor level: no room under it for a bottom bar.
            var puerta = Hueco(doc, muro, 500, 0, 1500, 2100);

            var r = new VanosService(doc).Generar(new[] { puerta.Id }, Opciones(ambasCaras: true));

            Assert.Equal(14, r.Barras);   // (3 edges + 4 diagonals) on each face
            var barras = Barras(doc);
            // Every bar end stays at least 25 mm cover above the wall base.
            Assert.All(barras, b => Assert.True(b.Curves[0].GetEndPoint(0).Z >= 25 * Mm - 1e-9 && b.Curves[0].GetEndPoint(1).Z >= 25 * Mm - 1e-9));
            // Every end stays at least 25 mm from the wall's start, though the left extension
            // would otherwise reach 500 − 600 = −100 mm.
            Assert.All(barras, b => Assert.True(b.Curves[0].GetEndPoint(0).X >= 25 * Mm - 1e-9 && b.Curves[0].GetEndPoint(1).X >= 25 * Mm - 1e-9));
            // The two faces lie at ±(100 − 31.35) = ±68.65 mm: half the wall thickness less cover
            // and half a bar.
            Assert.Equal(new[] { -(100 - 31.35), 100 - 31.35 },
                barras.Select(b => System.Math.Round(b.Curves[0].GetEndPoint(0).Y / Mm, 6)).Distinct().OrderBy(y => y));
        }

        [Fact]
        public void An_opening_in_no_wall_or_slab_is_counted_without_bars()
        {
            var (doc, _) = Muro();
            // A generic model has no wall or slab host.
            var suelto = Pieza(doc, BuiltInCategory.OST_GenericModel, new XYZ(0, 10, 0), new XYZ(1, 11, 1));

            var r = new VanosService(doc).Generar(new[] { suelto.Id }, Opciones());

            Assert.Equal((0, 0, 1), (r.Vanos, r.Barras, r.SinAnfitrion));
            Assert.Empty(Barras(doc));
        }
    }
}
