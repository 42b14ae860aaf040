/*
 * Tests WireTieService.Colocar, which turns crossings between two lists of Rebar into DirectShape
 * ties. Each tie is tagged with an application id and a record of fields separated by "|". The
 * tests also cover the geometry in Reparto on its own. Calcular finds crossings within a gap
 * between bar surfaces, Extremos ties the ends of a lap, and Repartir thins ties by pattern.
 * Centro and Cierre find a stirrup's centre and closing corner. Seg holds endpoints in mm, a
 * radius, a number, an id, optional closing geometry and a relation. Wire length and weight, and
 * the special wall's plan, are also tested.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Services;
using RalnoVan.Services.MuroEspecial;
using Xunit;

namespace Evvilin.Tests.RalnoVan
{
    /// <summary>Wire ties at rebar crossings and laps (WireTieService, used by CmdMuroEspecial) and the special wall's plan.</summary>
    public class WireTieTests
    {
        private const double Mm = 1.0 / 304.8;

        /// <summary>
        /// Builds a straight Rebar with one curve from two points in millimetres, converted to
        /// feet.
        /// </summary>
        private static Rebar Bar(Document doc, RebarBarType type, Element host, PuntoMm a, PuntoMm b) =>
            Rebar.CreateFromCurves(doc, RebarStyle.Standard, type, null, null, host, XYZ.BasisZ,
                new List<Curve> { Line.CreateBound(new XYZ(a.X * Mm, a.Y * Mm, a.Z * Mm), new XYZ(b.X * Mm, b.Y * Mm, b.Z * Mm)) },
                RebarHookOrientation.Left, RebarHookOrientation.Left, true, true);

        /// <summary>
        /// When no id is given, the segment's id defaults to n + 100.
        /// </summary>
        private static Seg S(double x0, double y0, double z0, double x1, double y1, double z1, double r, int n, long id = 0) =>
            new Seg(new PuntoMm(x0, y0, z0), new PuntoMm(x1, y1, z1), r, n, id == 0 ? n + 100 : id, null, Relacion.Pivote);

        [Fact]
        public void Ties_go_at_each_crossing_of_a_wall_mesh_with_their_bars_and_host_on_record()
        {
            var doc = new Document();
            var t12 = doc.Add(new RebarBarType { Name = "12M", BarNominalDiameter = 12 * Mm });
            var t10 = doc.Add(new RebarBarType { Name = "10M", BarNominalDiameter = 10 * Mm });
            var wall = doc.Add(new Wall { Name = "M-1" });
            // Three vertical bars every 200 mm; two horizontal bars against them (6 + 5 mm between axes).
            var verticales = new[] { 0.0, 200, 400 }.Select(x => Bar(doc, t12, wall, new PuntoMm(x, 0, 0), new PuntoMm(x, 0, 1000))).ToList();
            // The horizontal bars sit at y = 11 mm, exactly 6 + 5 mm from the verticals at y = 0,
            // so the bars touch. Spanning x −100 to 500, each one crosses all three verticals.
            var horizontales = new[] { 300.0, 700 }.Select(z => Bar(doc, t10, wall, new PuntoMm(-100, 11, z), new PuntoMm(500, 11, z))).ToList();

            // 3 verticals × 2 horizontals gives 6 crossings.
            int colocados = WireTieService.Colocar(doc, verticales, horizontales, wall);

            Assert.Equal(6, colocados);
            var ties = new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).Cast<DirectShape>().ToList();
            Assert.Equal(6, ties.Count);
            Assert.All(ties, t => Assert.Equal(WireTieService.Aplicacion, t.ApplicationId));
            // Each tie sits where the vertical bar's surface meets the horizontal one: y = 6 mm.
            var origins = ties.Select(t => t.get_BoundingBox(null).Min).Select(p => (x: p.X / Mm, y: p.Y / Mm, z: p.Z / Mm)).ToList();
            Assert.All(origins, o => Assert.Equal(6.0, o.y, 6));
            // Each vertical bar gets two ties, one for each horizontal bar.
            Assert.Equal(new[] { 0.0, 0, 200, 200, 400, 400 }, origins.Select(o => System.Math.Round(o.x, 6)).OrderBy(x => x));
            // Three ties sit at z = 700, one on each vertical bar.
            Assert.Equal(3, origins.Count(o => System.Math.Abs(o.z - 700) < 1e-6));
            // One shared type for the six identical ties; the record names the host and both bars.
            Assert.Single(ties.Select(t => t.TypeId.Value).Distinct());
            var record = ties[0].ApplicationDataId;
            // The record starts with the mark, "amarre", the tie type Simple and the gauge 16.
            Assert.StartsWith(WireTieService.Marca + "|amarre|Simple|16|", record);
            // Field 7 of the record holds the host's id.
            Assert.Equal(wall.Id.Value.ToString(), record.Split('|')[7]);
            // Conjunto.Leer reads the tied bar ids back from the record, and a trailing
            // ";origen=X" field must not stop it.
            var tied = Conjunto.Leer(record + ";origen=X").ToList();
            Assert.Contains(verticales[0].Id.Value, tied);
            Assert.Contains(horizontales[0].Id.Value, tied);
        }

        [Fact]
        public void Bars_apart_or_parallel_are_not_tied_and_no_bars_place_nothing()
        {
            // 6 + 5 mm radii, 5 mm of slack allowed: 16 mm between axes ties, 16.5 does not.
            var v = new List<Seg> { S(0, 0, 0, 0, 0, 1000, 6, 0) };
            // 16 − 6 − 5 leaves a 5 mm gap, which ties; 16.5 leaves 5.5 mm, which does not.
            Assert.Single(Reparto.Calcular(v, new List<Seg> { S(-100, 16, 500, 100, 16, 500, 5, 1) }));
            Assert.Empty(Reparto.Calcular(v, new List<Seg> { S(-100, 16.5, 500, 100, 16.5, 500, 5, 1) }));
            // A horizontal-list bar that runs parallel to the vertical never crosses it.
            Assert.Empty(Reparto.Calcular(v, new List<Seg> { S(0, 11, 0, 0, 11, 1000, 5, 1) }));
            // A crossing past the end of the vertical bar is no crossing.
            Assert.Empty(Reparto.Calcular(v, new List<Seg> { S(-100, 11, 1200, 100, 11, 1200, 5, 1) }));

            // With no bars no tie is placed, and the host argument may be left out.
            Assert.Equal(0, WireTieService.Colocar(new Document(), new List<Rebar>(), new List<Rebar>()));
        }

        [Fact]
        public void The_slack_is_the_gap_between_bar_surfaces()
        {
            var t = Reparto.Calcular(new List<Seg> { S(0, 0, 0, 0, 0, 1000, 6, 0) }, new List<Seg> { S(-100, 14, 500, 100, 14, 500, 5, 1) }).Single();
            // The gap is 14 − 6 − 5 = 3 mm. The tie's origin sits on the vertical bar's surface,
            // at y = 6.
            Assert.Equal(3.0, t.Holgura, 6);
            Assert.Equal(6.0, t.Origen.Y, 6);
            // A plain crossing needs neither a hook nor a lap tie.
            Assert.False(t.Gancho || t.Traslape);
        }

        [Fact]
        public void Lapped_bars_are_tied_at_both_ends_of_the_overlap()
        {
            var a = S(0, 0, 0, 0, 0, 1200, 6, 0);
            // This bar is 12 mm (6 + 6) from a and runs from 800 to 2000, so it overlaps a by 400
            // mm, from 800 to 1200.
            var b = S(0, 12, 800, 0, 12, 2000, 6, 1);

            var ties = Reparto.Extremos(new List<Seg> { a, b }).ToList();

            Assert.Equal(2, ties.Count);
            Assert.All(ties, t => Assert.True(t.Traslape));
            // Overlap 800–1200, ties 50 mm in from each end.
            Assert.Equal(new[] { 850.0, 1150.0 }, ties.Select(t => System.Math.Round(t.Origen.Z, 6)));
            // Too short an overlap moves them in by a quarter of it.
            var corto = Reparto.Extremos(new List<Seg> { a, S(0, 12, 1100, 0, 12, 2000, 6, 1) }).ToList();
            // The overlap here is 1100–1200 = 100 mm. A quarter of it is 25 mm, so the ties go at
            // 1125 and 1175.
            Assert.Equal(new[] { 1125.0, 1175.0 }, corto.Select(t => System.Math.Round(t.Origen.Z, 6)));
        }

        [Fact]
        public void Alternate_pattern_ties_every_other_crossing_in_a_checkerboard()
        {
            var verticales = new List<Seg> { S(0, 0, 0, 0, 0, 1000, 6, 0), S(200, 0, 0, 200, 0, 1000, 6, 1) };
            // Four horizontal bars, numbered 10 to 13, at z = 200, 400, 600 and 800.
            var horizontales = new[] { 200.0, 400, 600, 800 }.Select((z, i) => S(-100, 11, z, 300, 11, z, 5, 10 + i)).ToList();
            var todos = Reparto.Calcular(verticales, horizontales);
            // 2 verticals × 4 horizontals gives 8 crossings.
            Assert.Equal(8, todos.Count);

            var alternos = Reparto.Repartir(todos, AmarreConfig.PatronAmarre.Alternadas);

            Assert.Equal(4, alternos.Count);
            // Vertical 0 keeps 200 and 600, and vertical 1 keeps 400 and 800, so the kept ties
            // alternate like a checkerboard.
            Assert.Equal(new[] { 200.0, 600 }, alternos.Where(t => t.NumeroA == 0).Select(t => t.Origen.Z).OrderBy(z => z));
            Assert.Equal(new[] { 400.0, 800 }, alternos.Where(t => t.NumeroA == 1).Select(t => t.Origen.Z).OrderBy(z => z));
            Assert.Equal(8, Reparto.Repartir(todos, AmarreConfig.PatronAmarre.Todas).Count);
        }

        [Fact]
        public void A_closed_stirrup_has_a_centre_and_hooks_the_tie_at_its_closing_corner()
        {
            // A 300 × 300 stirrup closing at (0, 0) with two hook legs.
            var tramos = new List<(PuntoMm, PuntoMm)>
            {
                (new PuntoMm(40, 40, 0), new PuntoMm(0, 0, 0)),
                (new PuntoMm(0, 0, 0), new PuntoMm(300, 0, 0)),
                (new PuntoMm(300, 0, 0), new PuntoMm(300, 300, 0)),
                (new PuntoMm(300, 300, 0), new PuntoMm(0, 300, 0)),
                (new PuntoMm(0, 300, 0), new PuntoMm(0, 0, 0)),
                (new PuntoMm(0, 0, 0), new PuntoMm(40, 40, 0)),
            };
            // Centro finds the centre of the stirrup's closed loop from its legs.
            var centro = Reparto.Centro(tramos, 5);
            Assert.NotNull(centro);
            // Cierre finds the closing corner from the legs and the centre; here it is (0, 0).
            var cierre = Reparto.Cierre(tramos, centro!.Value, 120);
            Assert.Equal(0.0, cierre!.Value.Distancia(new PuntoMm(0, 0, 0)), 6);
            // Two legs do not close a loop, so there is no centre.
            Assert.Null(Reparto.Centro(tramos.Take(2).ToList(), 5));

            var geometria = new GeometriaCierre(centro.Value, cierre);
            // esquina is the side through the closing corner and lejos the opposite side. Both
            // carry the stirrup's closing geometry.
            var esquina = new Seg(new PuntoMm(0, 0, 0), new PuntoMm(300, 0, 0), 5, 1, 9, geometria, Relacion.Unida);
            var lejos = new Seg(new PuntoMm(0, 300, 0), new PuntoMm(300, 300, 0), 5, 1, 9, geometria, Relacion.Andada);
            // Vertical 0 stands at (11, 11), next to the closing corner. Vertical 2 stands at
            // (150, 311), against the far side.
            var vertical = new List<Seg> { S(11, 11, -500, 11, 11, 500, 6, 0), S(150, 311, -500, 150, 311, 500, 6, 2) };

            var ties = Reparto.Calcular(vertical, new List<Seg> { esquina, lejos });

            // Only the tie at the closing corner is hooked.
            Assert.True(ties.Single(t => t.NumeroA == 0).Gancho);
            Assert.False(ties.Single(t => t.NumeroA == 2).Gancho);
        }

        [Fact]
        public void Tie_wire_length_and_weight_follow_the_type_and_gauge()
        {
            var simple = AmarreAlambre.Circunferencial(AmarreAlambre.TipoAmarre.Simple, 6, 5, 1.65, 0);
            var cruz = AmarreAlambre.Circunferencial(AmarreAlambre.TipoAmarre.Cruz, 6, 5, 1.65, 0);
            // One loop: 2·(2·6.825) + 2·(10.825 + 12.825) = 74.6 mm.
            Assert.Equal(74.6, AmarreAlambre.Longitud(simple), 6);
            // A cross tie is twice the length of a simple tie.
            Assert.Equal(2 * AmarreAlambre.Longitud(simple), AmarreAlambre.Longitud(cruz), 6);
            Assert.True(AmarreAlambre.Longitud(AmarreAlambre.Circunferencial(AmarreAlambre.TipoAmarre.SillaDobleVuelta, 6, 5, 1.65, 0))
                        > AmarreAlambre.Longitud(AmarreAlambre.Circunferencial(AmarreAlambre.TipoAmarre.Silla, 6, 5, 1.65, 0)));
            // For a lap between two 6 mm bars, Traslape returns two entries.
            Assert.Equal(2, AmarreAlambre.Traslape(6, 6, 1.65, 0).Count);

            // Gauge 16 wire weighs 0.0168 kg/m.
            Assert.Equal(0.0168, EspecificacionAlambre.Obtener(16).KgPorMetro, 4);
            // An unknown gauge such as 99 falls back to gauge 16.
            Assert.Equal(16, EspecificacionAlambre.Obtener(99).Numero);
        }

        [Fact]
        public void The_special_wall_plan_places_section_and_longitudinal_bars_with_their_weight()
        {
            var g = new GeometriaMuro();
            var c = ArmadoMuroConfig.PorDefecto();

            var plan = PlanArmadoMuro.Calcular(g, c);

            Assert.Contains(plan.Barras, b => b.Forma == FormaBarra.Seccion);
            Assert.Contains(plan.Barras, b => b.Forma != FormaBarra.Seccion);
            // The plan's weight, which uses the wall length, end covers, stock length and lap
            // rule, must come out positive.
            Assert.True(plan.PesoKg(g.Largo, c.RecExtremos, c.LongitudComercial, d => PlanArmadoMuro.Traslape(d, c)) > 0);
        }
    }
}
