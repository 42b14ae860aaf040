/*
 * Tests the shed layout. PorticoGenerator.AlineacionCanonica turns supports into an alignment
 * holding span, length, frame stations and flags, or into null when the supports cannot carry a
 * shed. Estaciones and Porticos then combine that alignment with a NaveIndustrialConfig to give
 * frame feet and roof polylines. Further tests cover purlin points, a generation run that makes
 * nothing, weight by finish in NaveWriter, and the takeoff text from NaveModelBuilder. Test values
 * are in metres and are converted to feet with M.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RalnoVan.Helpers.Naves;
using RalnoVan.Models;
using Xunit;

namespace Evvilin.Tests.RalnoVan
{
    /// <summary>The shed commands (CmdNaveIndustrial … CmdNaveParabolica): laying a shed on its supports and its frames.</summary>
    public class NavesTests
    {
        /// <summary>
        /// Feet per metre, so multiplying a metre value by M gives internal feet.
        /// </summary>
        private const double M = 1 / 0.3048;
        /// <summary>
        /// A 5 cm tolerance, in feet, is passed to the alignment.
        /// </summary>
        private const double Tol = 0.05 * M;
        /// <summary>
        /// A static counter shared by every test, starting at 100, so each adapter gets a distinct
        /// id; it is never reset.
        /// </summary>
        private static int _id = 100;

        /// <summary>
        /// A column adapter standing at ground level with its top height; the true flag and nonzero
        /// top set it apart from Zapata, which passes zero and false.
        /// </summary>
        private static BuildComponentAdapter Columna(double x, double y, double tope) =>
            new BuildComponentAdapter(new ElementId(_id++), new XYZ(x * M, y * M, 0), tope * M, true);
        private static BuildComponentAdapter Zapata(double x, double y) =>
            new BuildComponentAdapter(new ElementId(_id++), new XYZ(x * M, y * M, 0), 0, false);

        [Fact]
        public void A_two_slope_shed_on_six_columns_has_three_frames_with_the_ridge_at_mid_span()
        {
            // Two rows of columns 20 m apart, frames every 6 m, columns 7 m high.
            var soportes = new[] { 0.0, 6, 12 }.SelectMany(x => new[] { Columna(x, 0, 7), Columna(x, 20, 7) }).ToList();
            var config = new NaveIndustrialConfig { Tipologia = NaveTipologia.DosAguas, PendientePct = 15, PendienteAutomatica = false };

            // The null-forgiving mark relies on these supports forming two rows; unusable layouts
            // return null.
            var al = PorticoGenerator.AlineacionCanonica(soportes, config, Tol)!;
            Assert.Equal(20.0, al.LuzFt / M, 6);
            Assert.Equal(new[] { 0.0, 6, 12 }, al.Estaciones.Select(e => Math.Round(e / M, 6)));
            // The column row at 6 m lies between the end frames, so it counts as a real
            // intermediate frame.
            Assert.True(al.HasRealIntermediateFrames);
            Assert.True(al.EaveFromRealColumns);
            // Both rows are 7 m high, so the columns imply no slope.
            Assert.Null(al.SlopeFromColumnsPct);

            // Real frame positions are used only because the alignment found intermediate columns.
            config.UsarPosicionesReales = al.HasRealIntermediateFrames;
            var porticos = PorticoGenerator.Porticos(al, config);
            Assert.Equal(3, porticos.Count);
            // The middle frame, at x = 6 m.
            var (pie1, pie2, cubierta) = porticos[1];
            Assert.Equal(20.0, pie1.DistanceTo(pie2) / M, 6);
            Assert.Equal(new[] { 7.0, 8.5, 7.0 }, cubierta.Select(p => Math.Round(p.Z / M, 6)));   // 10 m × 15 % = 1.5 m rise
            // Ridge to ridge between frames 0 and 1 equals the 6 m bay spacing.
            Assert.Equal(6.0, (cubierta[1] - porticos[0].Cubierta[1]).GetLength() / M, 6);
        }

        [Fact]
        public void Footings_leave_the_frame_spacing_and_height_to_the_config()
        {
            // Footings at the corners of a 25 × 15 m rectangle carry no height.
            var soportes = new[] { Zapata(0, 0), Zapata(0, 15), Zapata(25, 0), Zapata(25, 15) };
            var config = new NaveIndustrialConfig { Tipologia = NaveTipologia.DosAguas, SeparacionPorticosM = 6, AlturaAleroM = 6, SobrecimientoM = 0.3 };

            var al = PorticoGenerator.AlineacionCanonica(soportes, config, Tol)!;
            Assert.False(al.HasRealIntermediateFrames);
            Assert.False(al.EaveFromRealColumns);
            // The length runs along X; the 15 m side is the span.
            Assert.Equal(25.0, al.LargoFt / M, 6);

            // 25 m at no more than 6 m: five bays of 5 m.
            Assert.Equal(new[] { 0.0, 5, 10, 15, 20, 25 }, PorticoGenerator.Estaciones(al, config).Select(e => Math.Round(e / M, 6)));
            // With no column tops, the eave is the 6 m eave height plus the 0.3 m plinth, 6.3 m.
            Assert.Equal(6.3, PorticoGenerator.Porticos(al, config)[0].Cubierta[0].Z / M, 6);
        }

        [Fact]
        public void A_one_slope_shed_takes_its_slope_from_columns_of_two_heights()
        {
            // One row is 6 m high and the other 7 m, 10 m apart: a 1 m rise over 10 m is 10 %.
            var soportes = new[] { Columna(0, 0, 6), Columna(0, 10, 7), Columna(12, 0, 6), Columna(12, 10, 7) };
            var config = new NaveIndustrialConfig { Tipologia = NaveTipologia.UnAgua };

            var al = PorticoGenerator.AlineacionCanonica(soportes, config, Tol)!;

            Assert.Equal(10.0, al.SlopeFromColumnsPct!.Value, 6);
            var cubierta = PorticoGenerator.Porticos(al, config)[0].Cubierta;
            // A one-slope roof has only its two eave points, taken from the column tops.
            Assert.Equal(new[] { 6.0, 7.0 }, cubierta.Select(p => Math.Round(p.Z / M, 6)));
        }

        [Fact]
        public void A_parabolic_shed_rises_to_its_arch_height_at_mid_span()
        {
            var soportes = new[] { Columna(0, 0, 5), Columna(0, 30, 5), Columna(36, 0, 5), Columna(36, 30, 5) };
            // Automatic rise is off, so the arch uses the fixed 4 m rise over 6 segments.
            var config = new NaveIndustrialConfig { Tipologia = NaveTipologia.Parabolica, FlechaAutomatica = false, FlechaArcoM = 4, SegmentosArco = 6 };

            var cubierta = PorticoGenerator.Porticos(PorticoGenerator.AlineacionCanonica(soportes, config, Tol)!, config)[0].Cubierta;

            // Six segments give 7 points. Point 3 is mid-span at 5 + 4 = 9 m, and the last point
            // drops back to the 5 m column top.
            Assert.Equal(7, cubierta.Count);
            Assert.Equal(9.0, cubierta[3].Z / M, 6);
            Assert.Equal(5.0, cubierta[6].Z / M, 6);
        }

        [Fact]
        public void Supports_on_one_line_or_a_single_support_lay_no_shed()
        {
            var config = new NaveIndustrialConfig();
            // Three collinear columns give no span, and a single support gives none either, so
            // both return null.
            Assert.Null(PorticoGenerator.AlineacionCanonica(new[] { Columna(0, 0, 6), Columna(6, 0, 6), Columna(12, 0, 6) }, config, Tol));
            Assert.Null(PorticoGenerator.AlineacionCanonica(new[] { Columna(0, 0, 6) }, config, Tol));
        }

        [Fact]
        public void Purlins_lie_on_the_roof_line_at_no_more_than_their_spacing()
        {
            // A roof line along Y at 0, 4 and 8 m with the ridge at 4 m; Z stays 0.
            var cubierta = new List<XYZ> { new XYZ(0, 0, 0), new XYZ(0, 4 * M, 0), new XYZ(0, 8 * M, 0) };

            // Points are spaced at no more than 1.5 m along each segment.
            var puntos = NaveGenerationRunner.PuntosDeCorrea(cubierta, 1.5 * M);

            // Each 4 m slope in three spaces of 1.33 m; the ridge point once.
            Assert.Equal(7, puntos.Count);
            // The first interior point sits at 4/3 m, one third of the first slope.
            Assert.Equal(4.0 / 3, puntos[1].Y / M, 6);
        }
        [Fact]
        public void Supports_on_one_line_generate_nothing_and_say_why()
        {
            var doc = new Document();
            // Two supports in one line; the last argument is null.
            var res = NaveGenerationRunner.Generar(doc, new[] { Columna(0, 0, 6), Columna(6, 0, 6) }, new NaveIndustrialConfig(), null);

            Assert.Equal(0, res.Total);
            Assert.Single(res.Warnings);
            // No DirectShape is written when the layout fails.
            Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).ToElements());
        }

        [Fact]
        public void A_gutter_assembled_in_its_own_finish_weighs_as_pvc_not_steel()
        {
            var doc = new Document();
            var writer = new NaveWriter(doc, NaveTipologia.DosAguas, new NaveMateriales(doc, "A36"), "N1");
            // 0.01 m³ converted to cubic feet by dividing by 0.3048³.
            var canaleta = new Solid { Volume = 0.01 / (0.3048 * 0.3048 * 0.3048) };   // 0.01 m³

            // A single solid in the Pieza finish, recorded as a gutter with the text "PVC 100".
            writer.CrearConjunto(new (Solid?, NaveAcabado)[] { (canaleta, NaveAcabado.Pieza) }, NavePieza.Canaleta, 1, "PVC 100", "");

            Assert.Equal(14.0, writer.PesoKg(NavePieza.Canaleta), 6);   // 0.01 m³ × 1400 kg/m³
        }

        [Fact]
        public void The_takeoff_sums_the_shed_pieces_by_type_and_leaves_other_shapes_out()
        {
            var doc = new Document();
            // Builds a tagged DirectShape: an application id, a data id prefixed for the two-slope
            // shed, a type, a length in feet and a weight in kg.
            DirectShape Pieza(string app, string tipo, double largoM, double kg)
            {
                var ds = doc.Add(new DirectShape { ApplicationId = app, ApplicationDataId = "NAVE_DOS_AGUAS|" + tipo });
                var t = new Parameter("DRAW_TIPO", StorageType.String); t.Set(tipo); ds.Parameters.Add(t);
                var l = new Parameter("DRAW_LONGITUD", StorageType.Double); l.Set(largoM * M); ds.Parameters.Add(l);
                var p = new Parameter("DRAW_PESO", StorageType.Double); p.Set(kg); ds.Parameters.Add(p);
                return ds;
            }
            Pieza("EVVILIN_NAVE", "COLUMNA", 7, 270);
            Pieza("EVVILIN_NAVE", "COLUMNA", 7, 270);
            Pieza("EVVILIN_NAVE", "CORREA", 12, 55);
            // Same piece type but another application id, so the takeoff must ignore it.
            Pieza("OTRA_APP", "COLUMNA", 3, 100);

            var lineas = NaveModelBuilder.Metrado(doc).Split('\n');

            // Splitting gives two lines, COLUMNA and CORREA, so the text has no trailing newline.
            Assert.Equal(2, lineas.Length);
            Assert.StartsWith("COLUMNA", lineas[0]);
            // Two 7 m columns sum to 14.00 m and 270 + 270 to 540.0 kg.
            Assert.Contains("14.00 m", lineas[0]);
            Assert.Contains("540.0 kg", lineas[0]);
            // A document with no shed pieces gives an empty string.
            Assert.Equal("", NaveModelBuilder.Metrado(new Document()));
        }
    }
}
