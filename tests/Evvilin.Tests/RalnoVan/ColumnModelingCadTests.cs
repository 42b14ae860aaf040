/*
 * Checks the CAD outline reader and its helpers on plain geometry. Sizes are given in metres and
 * turned into feet through M. One test draws four closed outlines and a lone line and passes them
 * to FeelingArmature.Delimitar, then checks the shape, the sizes and the arm widths it reads.
 * Another checks Ajustee: the count of quarter turns between two corner lists, the swapped-size
 * check of a plan, and the warnings gathered by Registrar. The last checks FeelingParameter.Elegir
 * choosing a parameter name for each role while skipping names already used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RalnoVan.Helpers;
using Xunit;

namespace Evvilin.Tests.RalnoVan
{
    /// <summary>ColumnModelingWindow's outline reader, its parameter guesses and the turn check of its second pass.</summary>
    public class ColumnModelingCadTests
    {
        /// <summary>
        /// Feet per metre. Multiply metres by it to get feet, and divide a result in feet by it to
        /// read metres.
        /// </summary>
        private const double M = 1 / 0.3048;

        /// <summary>
        /// Each vertex is joined to the next one, and the modulo joins the last back to the first,
        /// so the lines form a closed loop at z = 0.
        /// </summary>
        private static List<Curve> Poligono(params (double x, double y)[] p) =>
            p.Select((a, i) => (Curve)Line.CreateBound(new XYZ(a.x * M, a.y * M, 0), new XYZ(p[(i + 1) % p.Length].x * M, p[(i + 1) % p.Length].y * M, 0))).ToList();

        [Fact]
        public void Outlines_give_rectangle_circle_L_and_T_with_their_sizes_and_arms()
        {
            // The rectangle is 0.6 x 0.3 at the origin and the circle is a full arc of radius 0.25
            // centred at x = 5. The shapes are spaced along x so no two outlines touch.
            var curvas = Poligono((0, 0), (0.6, 0), (0.6, 0.3), (0, 0.3))
                .Concat(new[] { (Curve)Arc.Create(new XYZ(5 * M, 0, 0), 0.25 * M, 0, 2 * Math.PI, XYZ.BasisX, XYZ.BasisY) })
                // L 0.8 x 0.6, legs 0.2 (vertical) and 0.25 (horizontal)
                .Concat(Poligono((10, 0), (10.8, 0), (10.8, 0.25), (10.2, 0.25), (10.2, 0.6), (10, 0.6)))
                // T: flange 0.9 x 0.2 on top, web 0.3 wide, 0.7 deep in all
                .Concat(Poligono((20.3, 0), (20.6, 0), (20.6, 0.5), (20.9, 0.5), (20.9, 0.7), (20, 0.7), (20, 0.5), (20.3, 0.5)))
                .ToList();
            // A single open line that closes no outline; exactly one discarded curve set is
            // expected from it.
            curvas.Add(Line.CreateBound(new XYZ(30 * M, 0, 0), new XYZ(31 * M, 0, 0)));

            var cols = FeelingArmature.Delimitar(curvas, out int descartadas);

            Assert.Equal(1, descartadas);
            // The results come back in the order the outlines were drawn along x.
            Assert.Equal(new[] { FormaColumna.Rectangular, FormaColumna.Circular, FormaColumna.LShape, FormaColumna.TShape }, cols.Select(c => c.Shape).ToArray());
            Assert.Equal(0.6, cols[0].WidthFt / M, 6);
            Assert.Equal(0.3, cols[0].HeightFt / M, 6);
            // The rectangle's centroid x of 0.3 is half of its 0.6 width.
            Assert.Equal(0.3, cols[0].Centroid.X / M, 6);
            // The circle's width is its diameter, twice the 0.25 radius.
            Assert.Equal(0.5, cols[1].WidthFt / M, 6);
            var l = cols[2];
            Assert.Equal(0.8, l.WidthFt / M, 6);
            // The vertical leg runs from x 10 to 10.2, giving 0.2, and the horizontal leg from y 0
            // to 0.25, giving 0.25.
            Assert.Equal(0.2, l.BrazoAnchoFt / M, 6);
            Assert.Equal(0.25, l.BrazoAltoFt / M, 6);
            var t = cols[3];
            // Flange x 20 to 20.9 gives 0.9, web x 20.3 to 20.6 gives 0.3, and flange depth y 0.5
            // to 0.7 gives 0.2. The outline has eight vertices.
            Assert.Equal(0.9, t.WidthFt / M, 6);
            Assert.Equal(0.3, t.BrazoAnchoFt / M, 6);
            Assert.Equal(0.2, t.BrazoAltoFt / M, 6);
            Assert.Equal(8, t.Esquinas.Count);
        }

        [Fact]
        public void Measured_corners_a_quarter_turn_off_ask_for_one_turn_and_swapped_sizes_are_seen()
        {
            // An L outline in raw, unscaled units. The measured corners are the same points turned
            // by minus a quarter turn.
            var dibujadas = new List<XYZ> { new XYZ(-0.4, -0.1, 0), new XYZ(0.4, -0.1, 0), new XYZ(0.4, 0.1, 0), new XYZ(-0.1, 0.1, 0), new XYZ(-0.1, 0.3, 0), new XYZ(-0.4, 0.3, 0) };
            var medidas = dibujadas.Select(d => Ajustee.Rotar(d, -Math.PI / 2)).ToList();

            // A quarter-turn offset counts as one turn, and identical lists count as zero.
            Assert.Equal(1, Ajustee.GiroEntre(medidas, dibujadas));
            Assert.Equal(0, Ajustee.GiroEntre(dibujadas, dibujadas));
            // The plan is 0.3 wide and 0.6 high. Measured sizes of 0.6 by 0.3 are the swapped
            // pair, while 0.3 by 0.6 match the plan.
            var plano = new Ajustee.Plano { AnchoFt = 0.3, AltoFt = 0.6 };
            Assert.True(plano.Invertido(0.6, 0.3));
            Assert.False(plano.Invertido(0.3, 0.6));

            // One label is registered three times, first with the swapped 0.6 by 0.3 and then
            // twice with 0.7 by 0.3. The assertion requires one warning in all, not one for each
            // call.
            var ajuste = new Ajustee();
            ajuste.Registrar("C 30x60", 0.6, 0.3, true, plano);
            ajuste.Registrar("C 30x60", 0.7, 0.3, true, plano);
            ajuste.Registrar("C 30x60", 0.7, 0.3, true, plano);
            Assert.Single(ajuste.Avisos);
        }

        [Fact]
        public void Parameter_guesses_take_whole_letters_first_and_skip_names_already_taken()
        {
            var nombres = new List<string> { "Brazo ancho", "b", "h", "Diámetro", "Brazo alto" };
            var usados = new List<string>();

            // For Ancho, the single letter "b" wins over "Brazo ancho".
            Assert.Equal("b", FeelingParameter.Elegir(nombres, FeelingParameter.papel.Ancho, usados));
            usados.Add("b");
            Assert.Equal("h", FeelingParameter.Elegir(nombres, FeelingParameter.papel.Alto, usados));
            // Once "b" is used, BrazoAncho still finds its whole name.
            Assert.Equal("Brazo ancho", FeelingParameter.Elegir(nombres, FeelingParameter.papel.BrazoAncho, usados));
            Assert.Equal("Diámetro", FeelingParameter.Elegir(nombres, FeelingParameter.papel.Diametro, usados));
            // "B" in the used list blocks "b", so used names are compared without case, and with
            // no other candidate the result is null.
            Assert.Null(FeelingParameter.Elegir(new List<string> { "b" }, FeelingParameter.papel.Ancho, new List<string> { "B" }));
        }
    }
}
