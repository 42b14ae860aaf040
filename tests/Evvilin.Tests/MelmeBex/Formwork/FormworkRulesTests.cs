/*
 * Pins the pure rules in ReglasEncofra. Clasificar sorts a face by the Z of its normal.
 * CaraEncofrable decides from category, face kind, normal Z and two flags whether a face takes
 * formwork. Clave and DesdeClave map categories to text keys and back, and Precede orders two
 * keyed items by sequence.
 */
using MelmeBex.Models.EncofraModelado;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Formwork
{
    // The rules the modeller's face choice rests on.
    public class FormworkRulesTests
    {
        /// <summary>
        /// A normal pointing down (-0.7) is a bottom, one pointing up (0.8) is a top, and 0.5 is a
        /// side. NaN fails every comparison, so it also falls to side.
        /// </summary>
        [Theory]
        [InlineData(-0.7, EncofraTipoCara.Fondo)]
        [InlineData(0.8, EncofraTipoCara.Superior)]
        [InlineData(0.5, EncofraTipoCara.Lateral)]
        [InlineData(double.NaN, EncofraTipoCara.Lateral)]
        public void FacesAreSortedByTheirNormal(double nz, EncofraTipoCara tipo) =>
            Assert.Equal(tipo, ReglasEncofra.Clasificar(nz));

        [Fact]
        public void BottomsAreFormedOnlyWhereThePieceDoesNotStandOnItsBase()
        {
            // For a column, the bottom is formed only when the fourth argument is true. A beam
            // bottom is formed even with both flags false.
            Assert.False(ReglasEncofra.CaraEncofrable(EncofraCategoria.Columnas, EncofraTipoCara.Fondo, -1, false, false));
            Assert.True(ReglasEncofra.CaraEncofrable(EncofraCategoria.Columnas, EncofraTipoCara.Fondo, -1, true, false));
            Assert.True(ReglasEncofra.CaraEncofrable(EncofraCategoria.Vigas, EncofraTipoCara.Fondo, -1, false, false));
        }

        [Fact]
        public void TopsAreFormedWhenInclinedOrUnderConcrete()
        {
            // A slab top with a normal Z of 0.8 is inclined and formed. At 0.98 it is flat and
            // left unformed unless the last flag is set.
            Assert.True(ReglasEncofra.CaraEncofrable(EncofraCategoria.Suelos, EncofraTipoCara.Superior, 0.8, false, false));
            Assert.False(ReglasEncofra.CaraEncofrable(EncofraCategoria.Suelos, EncofraTipoCara.Superior, 0.98, false, false));
            Assert.True(ReglasEncofra.CaraEncofrable(EncofraCategoria.Suelos, EncofraTipoCara.Superior, 0.98, false, true));
        }

        [Fact]
        public void CategoryKeysRoundTripAndOrderBySequence()
        {
            foreach (EncofraCategoria c in System.Enum.GetValues(typeof(EncofraCategoria)))
                Assert.Equal(c, ReglasEncofra.DesdeClave(ReglasEncofra.Clave(c)));
            // A key that is not one of the category keys gives null rather than a default
            // category.
            Assert.Null(ReglasEncofra.DesdeClave("viga"));
            // Sequence numbers decide first (0 before 3). With equal numbers, VIGA does not
            // precede COLUMNA.
            Assert.True(ReglasEncofra.Precede(0, "CIMENTACION", 3, "COLUMNA"));
            Assert.False(ReglasEncofra.Precede(1, "VIGA", 1, "COLUMNA"));
        }
    }
}
