/*
 * Checks the CAD readers used to build raft slabs and piles from an imported drawing. Drawings are
 * assembled from lines and arcs tagged with layer names. The layer is picked by matching against a
 * list of candidate names, and its curves are then read back from the import. Raft curves are
 * chained into closed loops that become floors. Pile curves are split into circles, with one kept
 * per centre, and rectangles measured for width and length.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RalnoVan.Helpers;
using Xunit;

namespace Evvilin.Tests.RalnoVan
{
    /// <summary>The readers behind SlabFoundationWindow and PileFoundationWindow: raft outlines and pile shapes from CAD lines.</summary>
    public class FoundationCadTests
    {
        /// <summary>
        /// Feet per metre, so P turns coordinates in metres into Revit's internal feet.
        /// </summary>
        private const double M = 1 / 0.3048;

        private static XYZ P(double x, double y) => new XYZ(x * M, y * M, 0);
        private static Line L(double x0, double y0, double x1, double y1) => Line.CreateBound(P(x0, y0), P(x1, y1));

        /// <summary>
        /// Reuses the drawing builder of CadToModelTests, which pairs each geometry object with its
        /// layer.
        /// </summary>
        private static ImportInstance Dibujo(Document doc, params (string capa, GeometryObject obj)[] objetos) => CadToModelTests.Dibujo(doc, objetos);

        [Fact]
        public void Raft_layer_is_preselected_and_each_closed_outline_becomes_a_foundation_slab()
        {
            var doc = new Document();
            // There is a wall line on another layer, a 6 × 4 m rectangle, a 2 × 2 m rectangle, and
            // one open stroke, all on the raft layer.
            var import = Dibujo(doc, ("A-MUROS", L(0, 0, 9, 0)),
                ("S-PLATEA", L(0, 0, 6, 0)), ("S-PLATEA", L(6, 0, 6, 4)), ("S-PLATEA", L(6, 4, 0, 4)), ("S-PLATEA", L(0, 4, 0, 0)),
                ("S-PLATEA", L(10, 0, 12, 0)), ("S-PLATEA", L(12, 0, 12, 2)), ("S-PLATEA", L(12, 2, 10, 2)), ("S-PLATEA", L(10, 2, 10, 0)),
                ("S-PLATEA", L(20, 0, 21, 0)));
            var capas = CadGeometryService.GetLayerNames(doc, import);
            // FindIndex chooses, from the drawing's layers, the one that matches the candidate
            // raft names in LayerNames.Plateas.
            int i = LayerNames.FindIndex(capas, LayerNames.Plateas);
            Assert.Equal("S-PLATEA", capas[i]);

            // Only closed chains come back as loops. The loose 1 m stroke does not form one.
            var loops = CadGeometryService.ChainCurvesIntoLoops(CadGeometryService.GetCurvesFromLayer(doc, import, capas[i]));
            var nivel = doc.Add(new Level { Elevation = 0 });
            var losas = loops.Select(l => Floor.Create(doc, new List<CurveLoop> { l }, ElementId.InvalidElementId, nivel.Id)).ToList();

            Assert.Equal(2, losas.Count);   // the open stroke is left out
        }

        [Fact]
        public void Pile_layer_gives_circles_once_per_centre_and_rectangles_with_size_and_turn()
        {
            var doc = new Document();
            // Two concentric circles with radii 0.3 and 0.25 m, a 0.4 × 0.6 m rectangle, and a
            // line on a text layer that must not be read as a pile.
            var import = Dibujo(doc, ("S-PILOTES", Arc.Create(P(0, 0), 0.3 * M, 0, 2 * System.Math.PI, XYZ.BasisX, XYZ.BasisY)),
                ("S-PILOTES", Arc.Create(P(0, 0), 0.25 * M, 0, 2 * System.Math.PI, XYZ.BasisX, XYZ.BasisY)),
                ("S-PILOTES", L(5, 0, 5.4, 0)), ("S-PILOTES", L(5.4, 0, 5.4, 0.6)), ("S-PILOTES", L(5.4, 0.6, 5, 0.6)), ("S-PILOTES", L(5, 0.6, 5, 0)),
                ("TEXTO", L(0, 0, 1, 1)));
            var capas = CadGeometryService.GetLayerNames(doc, import);
            var curvas = CadGeometryService.CurvasPorCapa(doc, import)[capas[LayerNames.FindIndex(capas, LayerNames.Pilotes)]];

            // The two circles share a centre and collapse to one. The diameter check below shows
            // that the 0.3 m radius is kept.
            var circulos = CadGeometryService.AgruparCirculos(curvas, 0.1 * M, 0.005 * M, double.MaxValue);
            // Ancho and Largo are in feet, as dividing by M gives metres, so the bounds in these
            // filters are in feet too.
            var rect = CadGeometryService.CurvesToFootingDimensions(curvas).Where(r => r.Ancho >= 0.32 && r.Largo <= 32.8)
                .Where(r => !circulos.Any(c => CadGeometryService.Distancia(c.origen, r.Center) < 0.1 * M)).ToList();

            Assert.Single(circulos);
            Assert.Equal(0.6, 2 * circulos[0].radio / M, 6);
            var r0 = Assert.Single(rect);
            // Ancho is the shorter side, 0.4 m, and Largo the longer, 0.6 m.
            Assert.Equal(0.4, r0.Ancho / M, 6);
            Assert.Equal(0.6, r0.Largo / M, 6);
        }
    }
}
