/*
 * Runs each structural job against a Modelo in-memory model, in feet. The jobs are validation,
 * connection correction, naming QA, CSV and HTML export, stirrup placement, the reinforcement
 * summary, the footing mesh and column splitting. Most tests build the elements first and then
 * call Modelo.Hub, which resets the hub instance and initializes it with the model's
 * UIApplication. The services then read the finished model. The xUnit collection keeps these tests
 * from running in parallel with each other.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Core;
using Evvilin.Structural.Helpers.Zapata;
using Evvilin.Structural.Models.StructuralIntelligence;
using Xunit;

namespace Evvilin.Tests.Structural
{
    /// <summary>One test per job, each run as the program runs it (through the hub where the window does).</summary>
    [Collection("StructuralHub")]
    public class StructuralJobsTests
    {
        /// <summary>
        /// Only the column at (0, 0) stands on the 4 × 4 ft footing whose top is at 0. The column
        /// at (20, 0) has nothing under it and must be the single error.
        /// </summary>
        [Fact]
        public void Validation_finds_the_column_that_stands_on_no_footing()
        {
            var m = new Modelo();
            var n1 = m.Nivel("N1", 0);
            var conZapata = m.Columna(0, 0, 0, 10, n1);
            var sinZapata = m.Columna(20, 0, 0, 10, n1);
            m.Zapata(0, 0, 4, 4, 2, 0, n1);
            var hub = m.Hub();

            var elementos = hub.ElementService.ObtenerElementosEstructurales().Value;
            var resultado = hub.ValidationService.Validar(elementos, new ConfiguracionValidacionDto());

            Assert.True(resultado.IsSuccess);
            var faltas = resultado.Value.Hallazgos.Where(h => h.TipoValidacion == TipoValidacion.ColumnasSinFundacion).ToList();
            var falta = Assert.Single(faltas);
            Assert.Equal(SeveridadValidacion.Error, falta.Severidad);
            Assert.Equal(sinZapata.Id.Value, falta.ElementoId);
            Assert.NotEqual(conZapata.Id.Value, falta.ElementoId);
        }

        /// <summary>
        /// The 2 ft column at x = 10 covers x 9 to 11. The beam stops at 9.2, inside that footprint
        /// but off its centre, and correction moves that end to x = 10 while keeping z at 10.
        /// </summary>
        [Fact]
        public void Correction_moves_a_beam_end_that_reaches_a_column_off_centre_onto_it()
        {
            var m = new Modelo();
            m.Columna(10, 0, 0, 10, lado: 2);
            var viga = m.Viga(new XYZ(0, 0, 10), new XYZ(9.2, 0, 10));
            var hub = m.Hub();
            var elementos = hub.ElementService.ObtenerElementosEstructurales().Value;
            int sueltosAntes = Sueltos(hub, elementos);

            var resultado = hub.CorrectionService.EjecutarCorreccionInteligente(elementos);

            Assert.True(resultado.IsSuccess);
            var fin = ((LocationCurve)viga.Location).Curve.GetEndPoint(1);
            Assert.Equal(10, fin.X, 9);
            Assert.Equal(10, fin.Z, 9);
            Assert.Contains(resultado.Value.Correcciones, c => c.ElementoId == viga.Id.Value && c.Exitosa);
            // The hub is set up again so that the elements are read back after the correction.
            // That reading should show one beam-column error fewer.
            hub = m.Hub();
            Assert.Equal(sueltosAntes - 1, Sueltos(hub, hub.ElementService.ObtenerElementosEstructurales().Value));
        }

        /// <summary>
        /// Counts the beam-column connection findings of Error severity.
        /// </summary>
        private static int Sueltos(StructuralServiceHub hub, System.Collections.Generic.List<ElementoEstructural> elementos) =>
            hub.ValidationService.Validar(elementos, new ConfiguracionValidacionDto()).Value.Hallazgos
                .Count(h => h.TipoValidacion == TipoValidacion.ConexionVigaColumna && h.Severidad == SeveridadValidacion.Error);

        /// <summary>
        /// Of the two families, only Col-Rect may draw a naming warning; STR_Columna must not draw
        /// one, or Single would fail.
        /// </summary>
        [Fact]
        public void Quality_check_warns_of_a_family_without_an_allowed_prefix()
        {
            var m = new Modelo();
            m.Columna(0, 0, 0, 10).Symbol = new FamilySymbol { Family = new Family { Name = "Col-Rect" }, Name = "30x30" };
            m.Columna(20, 0, 0, 10).Symbol = new FamilySymbol { Family = new Family { Name = "STR_Columna" }, Name = "30x30" };
            var hub = m.Hub();

            var resultado = hub.BimQualityService.VerificarCalidad(hub.ElementService.ObtenerElementosEstructurales().Value, new ConfiguracionQADto());

            Assert.True(resultado.IsSuccess);
            var aviso = Assert.Single(resultado.Value.Hallazgos, h => h.TipoQA == TipoCheckQA.NamingConvention && h.Severidad == SeveridadValidacion.Advertencia);
            Assert.Equal("Col-Rect", aviso.NombreElemento);
        }

        /// <summary>
        /// A lone column without a footing produces findings. The CSV must have a header plus one
        /// row per finding, each row starting with that finding's severity.
        /// </summary>
        [Fact]
        public void Validation_report_is_written_as_csv_with_one_row_per_finding()
        {
            var m = new Modelo();
            m.Columna(0, 0, 0, 10);
            var hub = m.Hub();
            var validacion = hub.ValidationService.Validar(hub.ElementService.ObtenerElementosEstructurales().Value, new ConfiguracionValidacionDto()).Value;
            string ruta = System.IO.Path.GetTempFileName();

            var exportado = hub.ReportService.ExportarValidacion(validacion, FormatoReporte.CSV, ruta);

            Assert.True(exportado.IsSuccess);
            Assert.Equal(ruta, exportado.Value);
            var filas = System.IO.File.ReadAllLines(ruta);
            Assert.Equal(1 + validacion.Hallazgos.Count, filas.Length);
            Assert.All(validacion.Hallazgos.Zip(filas.Skip(1), (h, f) => (h, f)), x => Assert.StartsWith(x.h.Severidad.ToString(), x.f));
            System.IO.File.Delete(ruta);
        }

        /// <summary>
        /// A host name containing angle brackets must appear HTML-escaped in the report, even with
        /// an empty diameter summary.
        /// </summary>
        [Fact]
        public void Rebar_html_report_writes_host_names_as_text()
        {
            var hub = new Modelo().Hub();
            var porHost = new System.Collections.Generic.List<ArmaduraPorHostDto> { new ArmaduraPorHostDto { NombreHost = "V-101 <25x50>", NivelHost = "N1" } };
            string ruta = System.IO.Path.GetTempFileName();

            Assert.True(hub.ReportService.ExportarArmaduras(new System.Collections.Generic.List<ResumenArmaduraDto>(), porHost, FormatoReporte.HTML, ruta).IsSuccess);
            Assert.Contains("V-101 &lt;25x50&gt;", System.IO.File.ReadAllText(ruta));
            System.IO.File.Delete(ruta);
        }

        /// <summary>
        /// The beam is 10 ft long along X. Stirrups use 5 cm cover and five at 10 cm from each end,
        /// then 20 cm for the rest, with 8 mm bars placed from both ends.
        /// </summary>
        [Fact]
        public void Stirrups_are_placed_along_a_beam_from_both_ends_inward()
        {
            var m = new Modelo();
            var viga = m.Viga(new XYZ(0, 0, 10), new XYZ(10, 0, 10));
            var handler = new Evvilin.Structural.Helpers.Viga.StirrupPlacementHandler(m.UiApp.ActiveUIDocument);
            handler.SetParameters(new Evvilin.Structural.Helpers.Viga.StirrupPlacementHandler.StirrupParameters
            {
                SelectedBeams = new System.Collections.Generic.List<Element> { viga },
                Recubrimiento = 0.05,
                ZonasEspaciado = { (5, 0.10) },
                RestoEspaciado = 0.20,
                TipoBarra = m.Barra(8),
                AmbosSentidos = true
            });
            (bool ok, string detalle) informe = (false, null);
            // The completion event reports success and a detail string, which must equal the
            // number of stirrups placed.
            handler.OnOperationComplete += (ok, detalle) => informe = (ok, detalle);

            handler.Execute(m.UiApp);

            var estribos = new FilteredElementCollector(m.Doc).OfCategory(BuiltInCategory.OST_Rebar).Cast<Rebar>().ToList();
            Assert.True(informe.ok);
            Assert.Equal(estribos.Count.ToString(), informe.detalle);
            Assert.All(estribos, e => { Assert.Equal(RebarStyle.StirrupTie, e.Style); Assert.Equal(viga.Id, e.GetHostId()); });
            var xs = estribos.Select(e => e.Curves[0].GetEndPoint(0).X).OrderBy(x => x).ToList();
            Assert.Equal(19, xs.Count);                            // 5 from each end at 10 cm, 9 between at about 21 cm
            // 3.28084 converts metres to feet, so the first stirrup sits at 0.05 m ≈ 0.164 ft.
            Assert.Equal(0.05 * 3.28084, xs.First(), 6);           // cover from the start
            Assert.Equal(10 - 0.05 * 3.28084, xs.Last(), 6);       // and from the end
            Assert.Equal(0.10 * 3.28084, xs[1] - xs[0], 6);
        }

        /// <summary>
        /// The beam is 1 / 0.3048 ft = 1 m long, and 20 stirrups per zone from each end would reach
        /// well past mid-beam.
        /// </summary>
        [Fact]
        public void Stirrups_from_both_ends_meet_once_when_the_zones_pass_mid_beam()
        {
            var m = new Modelo();
            var xs = Estribos(m, m.Viga(new XYZ(0, 0, 10), new XYZ(1 / 0.3048, 0, 10)), 20, true)
                .Select(e => e.Curves[0].GetEndPoint(0).X).OrderBy(x => x).ToList();
            Assert.Equal(10, xs.Count);                            // 90 cm between the covers: every 10 cm, none twice
            Assert.All(xs.Zip(xs.Skip(1), (a, b) => b - a), d => Assert.Equal(0.10 * 3.28084, d, 6));
        }

        /// <summary>
        /// The beam runs at 45° in plan, and its transform gives the beam axis and the
        /// perpendicular y. The two solid edges lie 0.5 ft to each side of the axis, so the width
        /// is 1 ft.
        /// </summary>
        [Fact]
        public void Stirrup_of_a_beam_drawn_at_an_angle_spans_the_beam_width()
        {
            var m = new Modelo();
            XYZ a = new XYZ(0, 0, 10), b = new XYZ(10, 10, 10), y = new XYZ(-1, 1, 0).Normalize();
            var viga = m.Viga(a, b);
            viga.Transform = new Transform { BasisX = (b - a).Normalize(), BasisY = y };
            viga.BoundingBox = new BoundingBoxXYZ { Min = new XYZ(-0.36, -0.36, 9), Max = new XYZ(10.36, 10.36, 10) };
            var solido = new Solid { Volume = 1 };
            foreach (double lado in new[] { -0.5, 0.5 }) solido.Edges.Append(new Edge { Curve = Line.CreateBound(a + y * lado, b + y * lado) });
            viga.Geometry = new GeometryElement(new GeometryObject[] { solido });

            var estribo = Assert.Single(Estribos(m, viga, 1, false));
            Assert.Equal(1 - 2 * 0.05 * 3.28084, estribo.Curves[0].Length, 6);   // 1 ft wide less the cover each side
        }

        /// <summary>
        /// Runs the handler on one beam with a single zone of cantidad stirrups at 10 cm, 5 cm
        /// cover and an 8 mm bar. It returns every Rebar in the document.
        /// </summary>
        private static System.Collections.Generic.List<Rebar> Estribos(Modelo m, FamilyInstance viga, int cantidad, bool ambos)
        {
            var handler = new Evvilin.Structural.Helpers.Viga.StirrupPlacementHandler(m.UiApp.ActiveUIDocument);
            handler.SetParameters(new Evvilin.Structural.Helpers.Viga.StirrupPlacementHandler.StirrupParameters
            {
                SelectedBeams = { viga }, Recubrimiento = 0.05, ZonasEspaciado = { (cantidad, 0.10) }, TipoBarra = m.Barra(8), AmbosSentidos = ambos
            });
            handler.Execute(m.UiApp);
            return new FilteredElementCollector(m.Doc).OfCategory(BuiltInCategory.OST_Rebar).Cast<Rebar>().ToList();
        }

        /// <summary>
        /// The 12 mm bars are 4 × 10 m + 2 × 5 m, giving 6 bars and 50 m. The 16 mm bars are 3 × 6
        /// m = 18 m. Weights use 0.888 and 1.578 kg/m, and host V holds 2 + 3 = 5 bars.
        /// </summary>
        [Fact]
        public void Reinforcement_summary_groups_bars_by_diameter_and_host()
        {
            var m = new Modelo();
            var columna = m.Columna(0, 0, 0, 10);
            var viga = m.Viga(new XYZ(0, 0, 10), new XYZ(10, 0, 10));
            var d12 = m.Barra(12);
            var d16 = m.Barra(16);
            Barras(m, columna, d12, 4, 10 / 0.3048 * 4);   // 4 bars of 10 m
            Barras(m, viga, d12, 2, 5 / 0.3048 * 2);       // 2 bars of 5 m
            Barras(m, viga, d16, 3, 6 / 0.3048 * 3);       // 3 bars of 6 m
            var hub = m.Hub();

            var servicio = hub.ReinforcementService;
            var armaduras = servicio.ExtraerArmaduras().Value;
            var porDiametro = servicio.GenerarResumenPorDiametro(armaduras);
            var porHost = servicio.GenerarResumenPorHost(armaduras);

            Assert.Equal(new[] { 12.0, 16.0 }, porDiametro.Select(r => r.DiametroMm));
            var r12 = porDiametro[0];
            Assert.Equal(6, r12.CantidadBarras);
            Assert.Equal(50, r12.LongitudTotalM, 6);
            Assert.Equal(0.888 * 50, r12.PesoTotalKg, 6);
            Assert.Equal(0.888 * 50 + 1.578 * 18, servicio.CalcularPesoTotal(armaduras), 6);
            Assert.Equal(new[] { "C", "V" }, porHost.Select(h => h.NombreHost));
            Assert.Equal(5, porHost[1].CantidadBarras);
        }

        /// <summary>
        /// Adds a Rebar in the Rebar category, with its host, bar count, total length in feet for
        /// all bars, and bar type.
        /// </summary>
        private static void Barras(Modelo m, Element host, RebarBarType tipo, int cantidad, double largoTotalFt)
        {
            var r = m.Doc.Add(new Rebar { HostId = host.Id, Quantity = cantidad, TotalLength = largoTotalFt, TypeId = tipo.Id });
            r.Category = new Category { Id = new ElementId(BuiltInCategory.OST_Rebar) };
        }

        /// <summary>
        /// The footing is 200 × 150 × 60 cm, entered in feet by dividing by 30.48, and its geometry
        /// must read back in centimetres.
        /// </summary>
        [Fact]
        public void Footing_is_read_and_its_bottom_mesh_placed_inside_the_cover()
        {
            var m = new Modelo();
            var zapata = m.Zapata(0, 0, 200 / 30.48, 150 / 30.48, 60 / 30.48);
            var d12 = m.Barra(12);

            var geometria = RevitUtils.AnalyzeFootingGeometry(zapata);
            Assert.Equal(200, geometria.LengthCm, 3);
            Assert.Equal(150, geometria.WidthCm, 3);
            Assert.Equal(60, geometria.HeightCm, 3);

            var resultado = RevitUtils.PlaceRebarInFooting(m.Doc, geometria,
                new RevitUtils.RebarParameters { BarType = d12, CoverCm = 7.5, SpacingXCm = 20, SpacingYCm = 20, IncludeHooks = false });

            Assert.True(resultado.Success, resultado.ErrorMessage);
            // Usable 183.8 × 133.8 cm at 20 cm: ceil(133.8/20)+1 = 8 bars along, ceil(183.8/20)+1 = 11 across.
            Assert.Equal(8, resultado.BarsPlacedXBottom);
            Assert.Equal(11, resultado.BarsPlacedYBottom);
            var barras = resultado.CreatedRebarIds.Select(id => (Rebar)m.Doc.GetElement(id)).ToList();
            Assert.All(barras, b => Assert.Equal(zapata.Id, b.GetHostId()));
            // 7.5 cm cover plus 0.6 cm, half the 12 mm bar, gives 8.1 cm. That edge turns 200 ×
            // 150 into the usable 183.8 × 133.8 cm.
            double borde = (7.5 + 0.6) / 30.48;
            // The footing is centred on the origin. So every bar end must lie within ±(100 − 8.1)
            // cm in X and ±(75 − 8.1) cm in Y, with 1e-6 ft of tolerance.
            Assert.All(barras.SelectMany(b => b.Curves).SelectMany(c => new[] { c.GetEndPoint(0), c.GetEndPoint(1) }),
                p => Assert.True(System.Math.Abs(p.X) <= 100 / 30.48 - borde + 1e-6 && System.Math.Abs(p.Y) <= 75 / 30.48 - borde + 1e-6));
        }

        /// <summary>
        /// The column runs from 0 to 10 ft, and the lower beam's underside at 7 ft sets the split
        /// ratio of 7 / 10 = 0.7.
        /// </summary>
        [Fact]
        public void Column_is_recut_where_the_lowest_beam_meets_it()
        {
            var m = new Modelo();
            var columna = m.Columna(0, 0, 0, 10);
            // The splitter writes SplitValue into this parameter on the new lower piece.
            columna.Parameters.Add(new Parameter("SPLIT COLUMN", StorageType.String));
            m.Viga(new XYZ(-5, 0, 8), new XYZ(5, 0, 8));      // underside at 7
            m.Viga(new XYZ(0, -5, 9.5), new XYZ(0, 5, 9.5));  // underside at 8.5
            var splitter = new ColumnSplitter(m.UiApp.ActiveUIDocument) { ParamSplitColumn = "SPLIT COLUMN", SplitValue = "Nudo" };

            var infos = splitter.BuildColumnInfos(splitter.GetColumns());
            var info = Assert.Single(infos);
            Assert.True(info.CanSplit);
            Assert.Equal(0.7, info.SplitRatio, 6);
            Assert.Equal(2, info.IntersectingBeams.Count);

            var resultado = splitter.SplitColumns(infos);

            Assert.Equal(1, resultado.ColumnasCortadas);
            var inferior = (FamilyInstance)m.Doc.GetElement(Assert.Single(resultado.NewElementIds));
            // The new lower piece ends at 7 ft, and the original column now starts there.
            Assert.Equal(7, inferior.get_BoundingBox(null).Max.Z, 6);
            Assert.Equal(7, columna.get_BoundingBox(null).Min.Z, 6);
            Assert.Equal("Nudo", inferior.LookupParameter("SPLIT COLUMN").AsString());
        }
    }
}
