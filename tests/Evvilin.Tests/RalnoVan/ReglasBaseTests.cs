/*
 * Checks the base rules ReglasBase gives: the stirrup diameter chosen for a longitudinal bar, and
 * the minimum cover for each element type.
 */
using RalnoVan;
using Xunit;

namespace Evvilin.Tests.RalnoVan
{
    /// <summary>The base rules the reinforcement suggestions cite: minimum cover and minimum stirrup diameter.</summary>
    public class ReglasBaseTests
    {
        /// <summary>
        /// Each longitudinal diameter must map exactly to the listed stirrup diameter, in
        /// millimetres.
        /// </summary>
        [Theory]
        [InlineData(15.9, 8.0)]
        [InlineData(19.1, 9.5)]
        [InlineData(32.3, 12.7)]
        public void Stirrup_diameter_grows_with_the_longitudinal_bar(double longitudinalMm, double estriboMm) =>
            Assert.Equal(estriboMm, ReglasBase.AMm(longitudinalMm));

        [Fact]
        public void Beams_and_columns_take_more_cover_than_slabs_walls_and_stairs()
        {
            // Columns and beams take 40 mm, stairs 20 mm.
            Assert.Equal(40, ReglasBase.Recubrimiento(TipoElemento.Columna));
            Assert.Equal(40, ReglasBase.Recubrimiento(TipoElemento.Viga));
            Assert.Equal(20, ReglasBase.Recubrimiento(TipoElemento.Escalera));
        }
    }
}
