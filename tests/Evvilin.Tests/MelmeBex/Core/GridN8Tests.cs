/*
 * Checks how ElementExtractor labels elements with grids. SplitGridsByDirection sorts grids into
 * horizontal and vertical lists and drops a grid with no curve. BuildGridDimensionRows then labels
 * each element with its nearest grid in each direction. Elements arrive as plain objects: a point
 * gets single names, a list of points gets one label per end, and anything else is skipped.
 */
using System.Collections.Generic;
using Addin.BrickPlacement;
using Autodesk.Revit.DB;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Core
{
    // GridN8: grids split by direction, and each element placed between its nearest grids.
    public class GridN8Tests
    {
        /// <summary>
        /// Builds a named grid along a bound line from a to b.
        /// </summary>
        private static Grid Eje(string nombre, XYZ a, XYZ b) => new Grid { Name = nombre, Curve = Line.CreateBound(a, b) };

        [Fact]
        public void Elements_are_labelled_with_their_nearest_horizontal_and_vertical_grids()
        {
            var grids = new List<Grid>
            {
                Eje("A", new XYZ(0, 0, 0), new XYZ(30, 0, 0)),
                Eje("B", new XYZ(0, 20, 0), new XYZ(30, 20, 0)),
                Eje("1", new XYZ(0, 0, 0), new XYZ(0, 30, 0)),
                Eje("2", new XYZ(25, 0, 0), new XYZ(25, 30, 0)),
                new Grid { Name = "sin curva" },
            };

            // A and B run along X, so they count as horizontal; 1 and 2 run along Y. The curveless
            // grid lands in neither list.
            var (horizontales, verticales) = ElementExtractor.SplitGridsByDirection(grids);
            Assert.Equal(new[] { "A", "B" }, horizontales.ConvertAll(g => g.Name));
            Assert.Equal(new[] { "1", "2" }, verticales.ConvertAll(g => g.Name));

            // The point (22, 18) is nearer B (y = 20) than A (y = 0), and nearer 2 (x = 25) than 1
            // (x = 0), so it gets B and 2. The string is skipped, which leaves two rows.
            var filas = ElementExtractor.BuildGridDimensionRows(
                new List<object> { new XYZ(22, 18, 0), new List<XYZ> { new XYZ(2, 3, 0), new XYZ(24, 19, 0) }, "no es un punto" },
                horizontales, verticales, false);

            Assert.Equal(2, filas.Count);
            Assert.Equal(new List<string> { "B", "2" }, filas[0]);
            // A two-point element gets the grid at each end, each label followed by the separator.
            string sep = App.Resources.StringTable.DecodedString359();
            // The end (2, 3) is nearest A and 1, and the end (24, 19) nearest B and 2. The first
            // cell holds the horizontal labels and the second the vertical ones.
            Assert.Equal("A" + sep + "B" + sep, filas[1][0]);
            Assert.Equal("1" + sep + "2" + sep, filas[1][1]);
        }

        [Fact]
        public void Without_grids_in_both_directions_no_rows_are_made()
        {
            var horizontales = new List<Grid> { Eje("A", new XYZ(0, 0, 0), new XYZ(30, 0, 0)) };
            // With no vertical grids, even a valid point produces no rows.
            Assert.Empty(ElementExtractor.BuildGridDimensionRows(new List<object> { new XYZ(1, 1, 0) }, horizontales, new List<Grid>(), false));
        }
    }
}
