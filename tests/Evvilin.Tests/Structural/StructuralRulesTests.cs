/*
 * Tests, in xUnit, the rules the structural commands rest on: a licence gate fed by delegates, the
 * validator's checks on columns, beams and levels, the correction service, rebar weight and
 * diameter reading, steel placement in footings, and column splitting. Most tests build a fake
 * model through Modelo, take the services from its Hub, and assert on the findings or results
 * returned. The licence test changes static state and resets it in a finally block. The Collection
 * attribute puts the class in the "StructuralHub" collection, so xUnit never runs it in parallel
 * with other classes in that collection.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Core;
using Evvilin.Structural.Helpers.Zapata;
using Evvilin.Structural.Models.StructuralIntelligence;
using Xunit;

namespace Evvilin.Tests.Structural
{
    /// <summary>The rules the structural jobs rest on, grouped by job.</summary>
    [Collection("StructuralHub")]
    public class StructuralRulesTests
    {
        /// <summary>
        /// Every element built here has a square section, since width and length both take ancho.
        /// Its box rises from (0, 0, z0) to (ancho, ancho, z0 + alto), so elements differ only in
        /// size, bottom elevation and level.
        /// </summary>
        private static ElementoEstructural Elemento(CategoriaEstructural cat, long id, double ancho, double alto, double z0 = 0, string nivel = "N1") =>
            new ElementoEstructural
            {
                ElementoId = id, CategoriaEnum = cat, Nivel = nivel, AnchoFt = ancho, LargoFt = ancho, AltoFt = alto,
                BoundingBox = new BoundingBoxXYZ { Min = new XYZ(0, 0, z0), Max = new XYZ(ancho, ancho, z0 + alto) }
            };

        // ---- licence gate of the four commands ----

        [Fact]
        public void Command_gate_follows_the_hosts_licence_check_and_opens_its_portal()
        {
            // Counts calls of the portal action, so the test can see that ShowServicePortal
            // reaches the delegate given to Configure.
            int portales = 0;
            try
            {
                Evvilin.Structural.LicenseGate.Configure(() => false, () => portales++);
                Assert.False(Evvilin.Structural.LicenseGate.IsServiceActive);
                Evvilin.Structural.LicenseGate.ShowServicePortal();
                Assert.Equal(1, portales);

                // A licence check that throws must read as inactive instead of letting the
                // exception escape.
                Evvilin.Structural.LicenseGate.Configure(() => throw new System.InvalidOperationException(), () => { });
                Assert.False(Evvilin.Structural.LicenseGate.IsServiceActive);
            }
            finally
            {
                // LicenseGate is static, so it is reset here; otherwise the throwing check would
                // carry over into later tests.
                Evvilin.Structural.LicenseGate.Configure(() => false, () => { });
            }
        }

        // ---- structural validation ----

        [Fact]
        public void Validation_with_no_footing_at_all_gives_one_critical_finding_for_every_column()
        {
            var columnas = new List<ElementoEstructural> { Elemento(CategoriaEstructural.Columna, 1, 1, 10), Elemento(CategoriaEstructural.Columna, 2, 1, 10) };
            // The footing list is empty, so the two columns are expected to yield one model-wide
            // critical finding with no element id, not one finding per column.
            var hallazgos = new StructuralValidator().ValidarColumnasSinFundacion(columnas, new List<ElementoEstructural>(), 0.5);
            var h = Assert.Single(hallazgos);
            Assert.Equal(SeveridadValidacion.Critico, h.Severidad);
            Assert.Null(h.ElementoId);
        }

        /// <summary>
        /// A ratio of exactly six is not flagged, so the limit is exclusive.
        /// </summary>
        [Theory]
        [InlineData(3.0, false)]   // 3 / 0.5 = 6: allowed
        [InlineData(4.0, true)]    // 4 / 0.5 = 8: too slender
        public void Validation_warns_of_a_column_more_slender_than_six_to_one(double alto, bool avisa)
        {
            // Only a DimensionAnomala finding for element 7 counts, so other findings returned for
            // the same element do not affect the result.
            var hallazgos = new StructuralValidator().ValidarDimensionesAnomalas(new List<ElementoEstructural> { Elemento(CategoriaEstructural.Columna, 7, 0.5, alto) });
            Assert.Equal(avisa, hallazgos.Any(h => h.ElementoId == 7 && h.TipoValidacion == TipoValidacion.DimensionAnomala));
        }

        [Fact]
        public void Validation_reports_each_beam_end_that_meets_no_column()
        {
            var columna = Elemento(CategoriaEstructural.Columna, 1, 1, 10);
            // The column box spans ±0.5 ft in x and y, so beam ends are judged against that
            // footprint.
            columna.BoundingBox = new BoundingBoxXYZ { Min = new XYZ(-0.5, -0.5, 0), Max = new XYZ(0.5, 0.5, 10) };
            // The start at (0.2, 0, 10) lies inside the column box, so only the far end at x = 20
            // should be reported.
            var apoyada = new ElementoEstructural { ElementoId = 2, CategoriaEnum = CategoriaEstructural.Viga, PuntoInicio = new XYZ(0.2, 0, 10), PuntoFin = new XYZ(20, 0, 10) };
            // Both ends, at (5, 5) and (15, 5), lie outside the column, so this beam should get
            // two findings.
            var suelta = new ElementoEstructural { ElementoId = 3, CategoriaEnum = CategoriaEstructural.Viga, PuntoInicio = new XYZ(5, 5, 10), PuntoFin = new XYZ(15, 5, 10) };

            var hallazgos = new StructuralValidator().ValidarConexionesVigaColumna(new List<ElementoEstructural> { apoyada, suelta }, new List<ElementoEstructural> { columna }, 0.5);

            Assert.All(hallazgos, h => Assert.Equal(SeveridadValidacion.Error, h.Severidad));
            Assert.Equal(1, hallazgos.Count(h => h.ElementoId == 2));
            Assert.Equal(2, hallazgos.Count(h => h.ElementoId == 3));
        }

        [Fact]
        public void Validation_flags_elements_far_from_the_median_bottom_of_their_level()
        {
            // All four elements are on level N1: two have their bottom at 0, and two are near 10.
            var elementos = new List<ElementoEstructural>
            {
                Elemento(CategoriaEstructural.Viga, 1, 1, 1, 0), Elemento(CategoriaEstructural.Viga, 2, 1, 1, 0),
                Elemento(CategoriaEstructural.Viga, 3, 1, 1, 10), Elemento(CategoriaEstructural.Viga, 4, 1, 1, 10.1)
            };
            var marcados = new StructuralValidator().ValidarNivelesIncorrectos(elementos).Select(h => h.ElementoId).ToList();
            // Only the two elements at 0 are expected, in input order; the bottoms at 10 and 10.1
            // are not flagged.
            Assert.Equal(new long?[] { 1, 2 }, marcados);
        }

        // ---- automatic correction ----

        [Fact]
        public void Correction_of_an_empty_model_changes_nothing()
        {
            var m = new Modelo();
            // An empty element list still succeeds, with an empty list of corrections.
            var resultado = m.Hub().CorrectionService.EjecutarCorreccionInteligente(new List<ElementoEstructural>());
            Assert.True(resultado.IsSuccess);
            Assert.Empty(resultado.Value.Correcciones);
        }

        [Fact]
        public void Correction_leaves_a_beam_that_stops_short_of_the_column_and_records_it_as_manual()
        {
            var m = new Modelo();
            m.Columna(10, 0, 0, 10);
            // The beam ends at x = 8, short of the column placed by m.Columna(10, ...).
            var viga = m.Viga(new XYZ(0, 0, 10), new XYZ(8, 0, 10));
            var hub = m.Hub();

            var resultado = hub.CorrectionService.EjecutarCorreccionInteligente(hub.ElementService.ObtenerElementosEstructurales().Value);

            // The end point must stay at x = 8, checked to 9 decimal places, and the beam must
            // appear only among the corrections that were not successful.
            Assert.Equal(8, ((LocationCurve)viga.Location).Curve.GetEndPoint(1).X, 9);
            Assert.Contains(resultado.Value.Correcciones, c => c.ElementoId == viga.Id.Value && !c.Exitosa);
            Assert.DoesNotContain(resultado.Value.Correcciones, c => c.ElementoId == viga.Id.Value && c.Exitosa);
        }

        // ---- reinforcement analysis ----

        [Fact]
        public void Rebar_weight_uses_the_table_for_listed_sizes_and_the_steel_section_otherwise()
        {
            // 12 mm is in the table at 0.888 kg/m, so 0.888 × 10 m × 3 bars = 26.64 kg.
            Assert.Equal(0.888 * 10 * 3, new InfoArmadura { DiametroMm = 12, LongitudM = 10, Cantidad = 3 }.PesoTotalKg, 9);
            // 12.7 mm is not in the table, so the weight is the section area π/4 × 0.0127² m² ×
            // 7850 kg/m³ × 1 m. Cantidad is left unset, and the expected value has no quantity
            // factor.
            Assert.Equal(System.Math.PI / 4 * 0.0127 * 0.0127 * 7850, new InfoArmadura { DiametroMm = 12.7, LongitudM = 1 }.PesoTotalKg, 9);
        }

        [Fact]
        public void Rebar_sizes_are_read_as_the_nearest_standard_diameter()
        {
            var m = new Modelo();
            var columna = m.Columna(0, 0, 0, 10);
            var tipo = m.Barra(12.7);
            var r = m.Doc.Add(new Rebar { HostId = columna.Id, Quantity = 1, TotalLength = 1, TypeId = tipo.Id });
            // The rebar is given the OST_Rebar category, which the extraction is expected to
            // recognise.
            r.Category = new Category { Id = new ElementId(BuiltInCategory.OST_Rebar) };

            var armaduras = m.Hub().ReinforcementService.ExtraerArmaduras().Value;

            // The 12.7 mm bar type is reported as 12 mm.
            Assert.Equal(12, Assert.Single(armaduras).DiametroMm);
        }

        // ---- footing steel ----

        [Theory]
        [InlineData(80.0, 20.0, false)]   // 80 cm cover does not fit a 150 cm footing
        [InlineData(7.5, 1.0, false)]     // 1 cm spacing is under 1.5 bar diameters
        [InlineData(7.5, 20.0, true)]
        public void Footing_steel_is_refused_when_cover_or_spacing_do_not_fit(double coverCm, double spacingCm, bool coloca)
        {
            var m = new Modelo();
            // Centimetres are divided by 30.48 to give feet, so the footing is 200 × 150 × 60 cm.
            var geometria = RevitUtils.AnalyzeFootingGeometry(m.Zapata(0, 0, 200 / 30.48, 150 / 30.48, 60 / 30.48));
            // With an 80 cm cover on both sides, 160 cm exceeds the 150 cm side. With a 12 mm bar,
            // 1.5 diameters is 1.8 cm, more than the 1 cm spacing.
            var parametros = new RevitUtils.RebarParameters { BarType = m.Barra(12), CoverCm = coverCm, SpacingXCm = spacingCm, SpacingYCm = spacingCm };

            var resultado = RevitUtils.PlaceRebarInFooting(m.Doc, geometria, parametros);

            Assert.Equal(coloca, resultado.Success);
            // Success and a positive bar count must agree for every case.
            Assert.Equal(coloca, resultado.TotalBarsPlaced > 0);
        }

        [Fact]
        public void Footing_steel_needs_a_bar_type()
        {
            var m = new Modelo();
            var geometria = RevitUtils.AnalyzeFootingGeometry(m.Zapata(0, 0, 6, 6, 2));
            // The default RebarParameters has no BarType, so placement must fail.
            Assert.False(RevitUtils.PlaceRebarInFooting(m.Doc, geometria, new RevitUtils.RebarParameters()).Success);
        }

        // ---- column recut ----

        [Fact]
        public void Column_with_no_beam_is_not_cut()
        {
            var m = new Modelo();
            m.Columna(0, 0, 0, 10);
            var splitter = new ColumnSplitter(m.UiApp.ActiveUIDocument);

            var infos = splitter.BuildColumnInfos(splitter.GetColumns());
            var resultado = splitter.SplitColumns(infos);

            // A column that meets no beam cannot be split, and the result counts it under
            // ColumnasSinVigas.
            Assert.False(Assert.Single(infos).CanSplit);
            Assert.Equal(0, resultado.ColumnasCortadas);
            Assert.Equal(1, resultado.ColumnasSinVigas);
        }

        [Fact]
        public void Column_is_not_cut_where_the_host_refuses_a_split()
        {
            var m = new Modelo();
            var columna = m.Columna(0, 0, 0, 10);
            // The host refuses the split, even though a beam crosses the column at z = 6.
            columna.CanSplit = false;
            m.Viga(new XYZ(-5, 0, 6), new XYZ(5, 0, 6));
            var splitter = new ColumnSplitter(m.UiApp.ActiveUIDocument);

            var info = Assert.Single(splitter.BuildColumnInfos(splitter.GetColumns()));

            Assert.False(info.CanSplit);
            // The split ratio is still computed as 0.5 while CanSplit is false.
            Assert.Equal(0.5, info.SplitRatio, 9);
            // SplitColumns cuts nothing when the info it receives says the column cannot be split.
            Assert.Equal(0, splitter.SplitColumns(new List<ColumnSplitInfo> { info }).ColumnasCortadas);
        }
    }
}
