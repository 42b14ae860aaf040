/*
 * Checks the geometry behind the CAD-to-model commands on hand-built drawings. CadGeometryService
 * reads layers and curves from an ImportInstance and turns them into beam axes, floor loops,
 * footing sizes, openings, wall runs, lighting symbols and pipe runs. LevelModelingEngine,
 * CatalogBuilder, MuroTypeResolver, FloorSlopeService, JoinBatchService and CadGridService then
 * turn those results into levels, sized types, floors, joins and grid bubble sizes. Lengths are
 * written in metres and converted to feet through M, P, L and Rect, and results are divided by M
 * before comparing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RalnoVan.Acciones.Edificacion;
using RalnoVan.Helpers;
using RalnoVan.Services;
using Xunit;

namespace Evvilin.Tests.RalnoVan
{
    /// <summary>The CAD-to-model commands (CmdBeamCAD … CmdMEPCAD): what their windows read off a picked drawing and build from it.</summary>
    public class CadToModelTests
    {
        private const double M = 1 / 0.3048;

        private static XYZ P(double x, double y, double z = 0) => new XYZ(x * M, y * M, z * M);
        private static Line L(double x0, double y0, double x1, double y1) => Line.CreateBound(P(x0, y0), P(x1, y1));
        /// <summary>
        /// Builds a closed rectangle from four lines, each starting where the previous one ends, so
        /// that loop chaining can follow them.
        /// </summary>
        private static List<Curve> Rect(double x0, double y0, double x1, double y1) =>
            new List<Curve> { L(x0, y0, x1, y0), L(x1, y0, x1, y1), L(x1, y1, x0, y1), L(x0, y1, x0, y0) };

        /// <summary>A drawing whose curves sit on the named layers, inside one block instance as an imported DWG gives them.</summary>
        internal static ImportInstance Dibujo(Document doc, params (string capa, GeometryObject obj)[] objetos)
        {
            // One GraphicsStyle is made per layer name, the first time that name appears, so
            // curves on the same layer share a style id.
            var estilos = new Dictionary<string, GraphicsStyle>();
            foreach (var (capa, obj) in objetos)
            {
                if (!estilos.TryGetValue(capa, out var gs))
                    estilos[capa] = gs = doc.Add(new GraphicsStyle { GraphicsStyleCategory = new Category { Name = capa } });
                obj.GraphicsStyleId = gs.Id;
            }
            // The curves sit one level down, as the symbol geometry of a single instance, so any
            // reader has to look inside instances to find them.
            var bloque = new GeometryInstance { SymbolGeometry = new GeometryElement(objetos.Select(o => o.obj)) };
            return doc.Add(new ImportInstance { Geometry = new GeometryElement(new GeometryObject[] { bloque }) });
        }

        [Fact]
        public void Beam_layer_is_found_and_its_double_lines_give_axes_with_their_widths()
        {
            var doc = new Document();
            var import = Dibujo(doc, ("A-MUROS", L(0, 5, 9, 5)), ("S-VIGAS", L(0, 0, 6, 0)), ("S-VIGAS", L(0.2, 0.3, 6, 0.3)),
                ("S-VIGAS", L(8, 0, 8, 4)), ("S-VIGAS", L(8.25, 4, 8.25, 0)),
                ("S-VIGAS", PolyLine.Create(new[] { P(20, 0), P(25, 0), P(25, 4) })));

            var capas = CadGeometryService.GetLayerNames(doc, import);
            Assert.Equal(new[] { "A-MUROS", "S-VIGAS" }, capas);
            Assert.Equal(1, LayerNames.FindIndex(capas, LayerNames.Vigas));
            // The layer is requested in lower case and its upper-case curves are still found, so
            // the name match ignores case. The six curves are the two horizontal lines, the
            // vertical pair and the polyline's two segments.
            var curvas = CadGeometryService.GetCurvesFromLayer(doc, import, "s-vigas");
            Assert.Equal(6, curvas.Count);   // the polyline gives one line per segment

            // The horizontal edges lie 0.30 m apart and the vertical ones 0.25 m apart, so each
            // pair becomes one axis; the polyline's segments give no axis here.
            var ejes = CadGeometryService.FitAll(curvas, 3.0).OrderBy(e => e.Width).ToList();
            Assert.Equal(2, ejes.Count);
            Assert.Equal(0.25, ejes[0].Width / M, 6);
            // The vertical edges sit at x 8 and 8.25, so their axis runs at 8.125 over their
            // shared 4 m, even though the second edge is drawn downward.
            Assert.Equal(8.125, ejes[0].Axis.GetEndPoint(0).X / M, 6);
            Assert.Equal(4.0, ejes[0].Axis.Length / M, 6);
            Assert.Equal(0.30, ejes[1].Width / M, 6);
            // The axis runs over the overlap of the two edges, midway between them.
            Assert.Equal(0.2, ejes[1].Axis.GetEndPoint(0).X / M, 6);
            Assert.Equal(0.15, ejes[1].Axis.GetEndPoint(0).Y / M, 6);
        }

        [Fact]
        public void Floor_loops_keep_their_openings_and_the_floor_lies_on_its_level()
        {
            var doc = new Document();
            var nivel = doc.Add(new Level { Elevation = 3 * M });
            var curvas = Rect(0, 0, 10, 8).Concat(Rect(2, 2, 4, 4)).Concat(Rect(20, 0, 25, 5)).ToList();
            curvas.Add(L(30, 0, 31, 0));   // an open stroke forms no loop

            var loops = CadGeometryService.ChainCurvesIntoLoops(curvas);
            Assert.Equal(3, loops.Count);
            // The 2 to 4 square lies inside the 10 by 8 loop and becomes its hole; the far square
            // has no hole.
            var grupos = CadGeometryService.GroupIntoLoopsWithHuecos(loops);
            Assert.Equal(new[] { 1, 0 }, grupos.Select(g => g.Inner.Count));

            var piso = FloorSlopeService.CreateFloorWithSlope(doc, grupos[0].Outer, grupos[0].Inner, ElementId.InvalidElementId, nivel.Id);
            Assert.Equal(2, piso.Profile.Count);
            // The level is 3 m up, and every profile curve, outer loop and hole alike, must lie at
            // that height.
            Assert.All(piso.Profile.SelectMany(l => l), c => Assert.Equal(3.0, c.GetEndPoint(0).Z / M, 6));
        }

        [Fact]
        public void Footing_rectangles_give_size_and_turn_and_sized_types_are_made_once()
        {
            double c = Math.Cos(Math.PI / 6), s = Math.Sin(Math.PI / 6);
            // Rotates local (u, v) by 30 degrees about the point (5, 5) m, which gives a 2 by 1.2
            // m rectangle turned by π/6.
            XYZ R(double u, double v) => P(5 + u * c - v * s, 5 + u * s + v * c);
            var curvas = new List<Curve> {
                Line.CreateBound(R(-1, -0.6), R(1, -0.6)), Line.CreateBound(R(1, -0.6), R(1, 0.6)),
                Line.CreateBound(R(1, 0.6), R(-1, 0.6)), Line.CreateBound(R(-1, 0.6), R(-1, -0.6)) };

            var (centro, ancho, largo, angulo) = Assert.Single(CadGeometryService.CurvesToFootingDimensions(curvas));
            Assert.True(centro.IsAlmostEqualTo(P(5, 5)));
            // The shorter side is reported as the width and the longer side as the length.
            Assert.Equal((1.2, 2.0), (Math.Round(ancho / M, 6), Math.Round(largo / M, 6)));
            Assert.Equal(Math.PI / 6, angulo, 6);

            var doc = new Document();
            var zapata = doc.Add(new FamilySymbol { Name = "Z1", Family = new Family { Name = "Zapata" } });
            zapata.Parameters.Add(new Parameter("Ancho", StorageType.Double));
            zapata.Parameters.Add(new Parameter("Largo", StorageType.Double));
            var catalogo = new CatalogBuilder(doc, CatalogDimensions.Both);
            string etiqueta = $"{catalogo.LadoCm(ancho)}x{catalogo.LadoCm(largo)}";
            var tipo = catalogo.FindOrCreateOverride(zapata, new[] { ("Ancho", ancho), ("Largo", largo) }, etiqueta);
            // A second request with the same sizes finds the type made by the first call instead
            // of creating another one.
            var otra = catalogo.FindOrCreateOverride(zapata, new[] { ("Ancho", ancho), ("Largo", largo) }, etiqueta);

            Assert.Equal("120x200", tipo.Name);
            Assert.Same(tipo, otra);
            Assert.Equal(1, catalogo.Creados);
            Assert.Equal(2.0, tipo.LookupParameter("Largo").AsDouble() / M, 6);
            // Only the new type gets the sizes; the source symbol's Largo stays at 0.
            Assert.Equal(0, zapata.LookupParameter("Largo").AsDouble());
        }

        [Fact]
        public void A_type_without_the_asked_dimension_stays_as_chosen_with_one_warning()
        {
            var doc = new Document();
            var puerta = doc.Add(new FamilySymbol { Name = "P", Family = new Family { Name = "Puerta" } });
            var ancho = new ParametroPedido(new[] { BuiltInParameter.DOOR_WIDTH }, new[] { "Ancho" }, 0.9 * M);

            var ambos = new CatalogBuilder(doc, CatalogDimensions.Both);
            // The door has neither DOOR_WIDTH nor a parameter named Ancho, so it is returned as
            // chosen, and the repeated call adds no second warning.
            Assert.Same(puerta, ambos.TipoConDimension(puerta, new[] { ancho }, "90"));
            Assert.Same(puerta, ambos.TipoConDimension(puerta, new[] { ancho }, "90"));
            Assert.Single(ambos.Avisos);
            Assert.Equal(0, ambos.Creados);

            // With only the width required, a missing height does not stop the sized type.
            puerta.Parameters.Add(new Parameter("Ancho", StorageType.Double));
            // The door has no Altura, but CatalogDimensions.Ancho asks only for the width, so the
            // 90x210 type is still made.
            var alto = new ParametroPedido(new BuiltInParameter[0], new[] { "Altura" }, 2.1 * M);
            var soloAncho = new CatalogBuilder(doc, CatalogDimensions.Ancho);
            Assert.Equal("90x210", soloAncho.TipoConDimension(puerta, new[] { ancho, alto }, "90x210").Name);
        }

        [Fact]
        public void Door_symbols_find_their_host_wall_and_width_and_far_ones_are_skipped()
        {
            var muros = new List<Line> { L(0, 0, 10, 0), L(0, 0, 0, 8) };
            // A 0.9 m leaf with its swing arc at x 3, and a window symbol 4 m away from any wall.
            var hoja = L(3, 0, 3, 0.9);
            // The swing arc runs from the leaf's tip to (3.9, 0) through the point at 45 degrees.
            var arco = Arc.Create(P(3, 0.9), P(3.9, 0), P(3 + 0.9 * Math.Cos(Math.PI / 4), 0.9 * Math.Sin(Math.PI / 4)));
            var curvas = new List<Curve> { hoja, arco }.Concat(Rect(5, 4, 6.5, 4.2)).ToList();

            // The window rectangle is 4 m from the X wall and 5 m from the Y wall, beyond the 0.5
            // m reach, so it gets wall -1 and sorts first.
            var vanos = CadGeometryService.DetectarVanos(curvas, muros, 0.5 * M).OrderBy(v => v.Muro).ToList();
            Assert.Equal(2, vanos.Count);
            Assert.Equal(-1, vanos[0].Muro);
            Assert.Equal(0, vanos[1].Muro);
            Assert.Equal(0.9, vanos[1].AnchoFt / M, 2);
            // The opening's point is midway across the 0.9 m swing (3 + 0.45) and lies on the wall
            // line itself.
            Assert.Equal(3.45, vanos[1].Punto.X / M, 2);
            Assert.Equal(0, vanos[1].Punto.Y, 6);
        }

        [Fact]
        public void Level_lines_give_elevations_above_the_lowest_and_their_names()
        {
            var curvas = new List<Curve> { L(0, 10, 20, 10), L(0, 13.2, 20, 13.2), L(5, 13.23, 25, 13.23), L(0, 16.5, 20, 16.5),
                L(0, 20, 0.5, 20), L(0, 10, 0, 16.5) };   // a short stroke and a vertical line are no levels

            // Lines shorter than 1 m and lines that are not horizontal are dropped, and lines
            // within 0.05 m of each other form one level, so 13.2 and 13.23 merge into 13.215.
            // Heights are then measured from the lowest line, at 10 m.
            var z = LevelModelingEngine.Elevaciones(curvas, 1 * M, 0.05 * M);

            Assert.Equal(new[] { 0.0, 3.215, 6.5 }, z.Select(e => Math.Round(e / M, 6)));
            // The name rounds 3.215 m to two decimals and puts a sign before it.
            Assert.Equal("N+3.22", LevelModelingEngine.Nombre(z[1]));
            // No line reaches 30 m, so none of them counts as a level.
            Assert.Empty(LevelModelingEngine.Elevaciones(curvas, 30 * M, 0.05 * M));
        }

        [Fact]
        public void Lighting_symbols_are_circles_once_each_and_groups_of_strokes()
        {
            var curvas = new List<Curve> {
                Arc.Create(P(1, 1), 0.08 * M, 0, 2 * Math.PI, XYZ.BasisX, XYZ.BasisY),
                Arc.Create(P(1, 1), 0.05 * M, 0, 2 * Math.PI, XYZ.BasisX, XYZ.BasisY),   // a ring: one fixture
                Arc.Create(P(6, 1), 0.08 * M, 0, 2 * Math.PI, XYZ.BasisX, XYZ.BasisY),
                Arc.Create(P(9, 1), 0.5 * M, 0, 2 * Math.PI, XYZ.BasisX, XYZ.BasisY) };  // too big for a fixture (over 10 cm)
            // The limits are centimetres turned into feet at 30.48 cm per foot: 1, 0.5 and 10 cm.
            // The two rings at (1, 1) give one fixture and the 0.5 m circle is dropped.
            var circulos = CadGeometryService.AgruparCirculos(curvas, 1.0 / 30.48, 0.5 / 30.48, 10.0 / 30.48);
            Assert.Equal(new[] { 1.0, 6.0 }, circulos.Select(p => Math.Round(p.origen.X / M, 6)));

            // The rectangles stand 1.8 m apart, beyond the 0.3 m reach, so each rectangle's four
            // sides form a group of their own.
            var grupos = CadGeometryService.AgruparPorProximidad(Rect(0, 0, 1.2, 0.6).Concat(Rect(3, 0, 4.2, 0.6)).ToList(), 0.3 * M);
            Assert.Equal(new[] { 4, 4 }, grupos.Select(g => g.Count));
        }

        [Fact]
        public void Pipe_runs_drawn_in_pieces_are_merged_into_one()
        {
            var curvas = new List<Curve> { L(0, 0, 4, 0), L(4, 0, 7, 0), L(6.5, 0.005, 9, 0.005), L(9, 0, 9, 5), L(0, 3, 2, 3) };

            // The first three lines touch or overlap along y 0, one of them slightly off, and
            // merge into one 9 m run; the vertical line and the short line at y 3 stay separate.
            var tramos = CadGeometryService.GetLines(curvas, 0.05);

            Assert.Equal(3, tramos.Count);
            var largo = tramos.OrderByDescending(t => t.Length).First();
            Assert.Equal(9.0, largo.Length / M, 2);
        }

        [Fact]
        public void Beams_made_from_the_drawing_are_joined_pairwise_once()
        {
            var doc = new Document();
            var vigas = Enumerable.Range(0, 3).Select(i => (Element)doc.Add(new FamilyInstance())).ToList();
            // Only the first beam and this far element have boxes: one at the origin and one at
            // (50, 50) m.
            var lejos = doc.Add(new FamilyInstance { BoundingBox = new BoundingBoxXYZ { Min = P(50, 50), Max = P(51, 51) } });
            vigas[0].BoundingBox = new BoundingBoxXYZ { Min = P(0, 0), Max = P(1, 1) };
            vigas.Add(lejos);

            var r = new JoinResult();
            JoinBatchService.JoinFamiliesMatrixGpt(doc, vigas, true, JoinRules.Auto(), r, null, true);

            // Of the six pairs only the boxed beam and the far one do not touch; beams with no box are left to the host.
            Assert.Equal(5, r.Unidos);
            Assert.Equal(0, r.Fallidos);
        }
        [Fact]
        public void Walls_drawn_with_both_faces_get_their_thickness_and_a_type_of_it()
        {
            // A 15 cm wall drawn by its two faces, and a partition drawn as a single line.
            var curvas = new List<Curve> { L(0, 0, 8, 0), L(0, 0.148, 8, 0.148), L(10, 0, 10, 5) };
            // The two faces 0.148 m apart collapse into one run of that width along their midline;
            // the lone vertical line keeps width 0.
            var tramos = CadGeometryService.CollapseWallSegments(curvas, 2.0).OrderByDescending(t => t.WidthMm).ToList();
            Assert.Equal(2, tramos.Count);
            Assert.Equal(148, tramos[0].WidthMm, 6);
            Assert.Equal(0.074, tramos[0].Line.GetEndPoint(0).Y / M, 6);
            Assert.Equal(0, tramos[1].WidthMm);

            var doc = new Document();
            var cs = CompoundStructure.CreateSimpleCompoundStructure(new[] {
                new CompoundStructureLayer(0.02 * M, MaterialFunctionAssignment.Finish1, ElementId.InvalidElementId),
                new CompoundStructureLayer(0.10 * M, MaterialFunctionAssignment.Structure, ElementId.InvalidElementId),
                new CompoundStructureLayer(0.02 * M, MaterialFunctionAssignment.Finish2, ElementId.InvalidElementId) });
            var muro = doc.Add(new WallType { Name = "Ladrillo" });
            muro.SetCompoundStructure(cs);
            // The base type is 20 + 100 + 20 = 140 mm thick.
            var tipos = new MuroTypeResolver(doc, 1);

            var t15 = tipos.Resolve(muro, tramos[0].WidthMm);   // 148 mm rounds to 150 mm
            Assert.Equal("Ladrillo 150 mm", t15.Name);
            Assert.Equal(0.15, t15.GetCompoundStructure().GetWidth() / M, 6);
            // 152 mm also rounds to 150 mm, so the type made for 148 mm is reused.
            Assert.Same(t15, tipos.Resolve(muro, 152));
            Assert.Same(muro, tipos.Resolve(muro, 140));        // the 14 cm type it already is
            Assert.Same(muro, tipos.Resolve(muro, 30));         // finishes alone are thicker
            // Across the four calls only the 150 mm type was created.
            Assert.Equal((1, 1), (tipos.Creados, tipos.Avisos.Count));
        }

        [Fact]
        public void Grid_bubble_size_is_the_usual_circle_on_the_layer_at_the_view_scale()
        {
            // The active view's 1:100 scale turns the bubble size on the drawing into paper
            // millimetres.
            var doc = new Document { ActiveView = new ViewPlan { Scale = 100 } };
            Arc Circulo(double x, double r) => Arc.Create(P(x, 0), r * M, 0, 2 * Math.PI, XYZ.BasisX, XYZ.BasisY);
            var import = Dibujo(doc, ("EJES", L(0, 0, 0, 20)), ("EJES", Circulo(0, 0.4)), ("EJES", Circulo(6, 0.4)), ("EJES", Circulo(12, 0.5)),
                ("COTAS", Circulo(0, 2)));

            // Two of the three circles on EJES have radius 0.4 m, so the usual diameter is 0.8 m.
            // The 2 m circle is on COTAS and is not counted.
            Assert.Equal(8.0, CadGridService.GetMarkSizeMeters(doc, import, "EJES") * 304.8, 6);   // 0.8 m at 1:100 is 8 mm on paper
            // A layer with no circles gives 0.
            Assert.Equal(0, CadGridService.GetMarkSizeMeters(doc, import, "MUROS"));
        }
    }
}
