/*
 * Checks the standalone rules behind the analysis-model link by calling static helpers directly
 * with small inputs and no Revit session. The cases cover classifying elements by category and
 * structural usage, building storeys from level names and elevations, and sanitising names. They
 * also cover object labels and section names, matching bars, the weight summary and the
 * sector-cutting math. No shared state is used; each case builds its own data.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using MelmeBex.Helpers.RevitETABS;
using MelmeBex.Helpers.Sectorizar;
using MelmeBex.Models.RevitETABS;
using MelmeBex.Services.RevitETABS;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Links
{
    /// <summary>The rules the link jobs rest on: what goes to the analysis model, how it is named, how sectors are cut.</summary>
    public class LinksRulesTests
    {
        /// <summary>
        /// Sets the category in place and returns the same element, so it can be wrapped inside
        /// doc.Add in one expression.
        /// </summary>
        private static T EnCategoria<T>(T e, BuiltInCategory cat) where T : Element
        {
            e.Category = new Category { Id = new ElementId(cat) };
            return e;
        }

        [Fact]
        public void Only_load_bearing_walls_and_braces_keep_their_structural_role()
        {
            var doc = new Document();
            // A wall with no structural usage set is a partition and is expected to classify as
            // Unknown.
            var tabique = doc.Add(EnCategoria(new Wall(), BuiltInCategory.OST_Walls));
            var portante = doc.Add(EnCategoria(new Wall { StructuralUsage = StructuralWallUsage.Shear }, BuiltInCategory.OST_Walls));
            var riostra = doc.Add(EnCategoria(new FamilyInstance { StructuralUsage = StructuralInstanceUsage.Brace }, BuiltInCategory.OST_StructuralFraming));
            var viga = doc.Add(EnCategoria(new FamilyInstance { StructuralUsage = StructuralInstanceUsage.Girder }, BuiltInCategory.OST_StructuralFraming));
            var mueble = doc.Add(EnCategoria(new FamilyInstance(), BuiltInCategory.OST_Furniture));

            Assert.Equal(RevitElementCategory.Unknown, CsiExtractor.Clasificar(tabique));
            Assert.Equal(RevitElementCategory.StructuralWall, CsiExtractor.Clasificar(portante));
            Assert.Equal(RevitElementCategory.StructuralBrace, CsiExtractor.Clasificar(riostra));
            Assert.Equal(RevitElementCategory.StructuralBeam, CsiExtractor.Clasificar(viga));
            Assert.Equal(RevitElementCategory.Unknown, CsiExtractor.Clasificar(mueble));
            // An element classified as Unknown is not extracted, even with a naming function
            // supplied.
            Assert.Null(CsiExtractor.Extraer(tabique, _ => "X"));
        }

        [Fact]
        public void Storeys_drop_levels_under_a_millimetre_apart_and_names_stay_unique()
        {
            // Sorted by elevation the levels are Base 0, Nivel 2 3.0, Nivel  2 3.0005 and Techo
            // 6.0. The two at 3.0 and 3.0005 are under a millimetre apart, so one storey remains.
            // Base supplies the base elevation 0 and the storey heights are 3 - 0 and 6 - 3.
            var pisos = CsiPisos.Desde(new[] { "Nivel 2", "Base", "Nivel  2", "Techo" }, new[] { 3.0, 0.0, 3.0005, 6.0 });

            Assert.Equal(0, pisos.Base);
            Assert.Equal(new[] { 3.0, 3.0 }, pisos.Alturas);
            Assert.Equal(new[] { "Nivel_2", "Techo" }, pisos.Nombres);
            // With a single level there is only a base and no storey above it.
            Assert.Empty(CsiPisos.Desde(new[] { "Solo" }, new[] { 0.0 }).Nombres);
        }

        /// <summary>
        /// In the first case the spaces are trimmed and the plus sign and brackets are dropped. The
        /// runs between words become one underscore while the decimal point survives. Input with no
        /// usable character, or null, falls back to Default.
        /// </summary>
        [Theory]
        [InlineData("  Nivel  +3.50 (A) ", "Nivel_3.50_A")]
        [InlineData("***", "Default")]
        [InlineData(null, "Default")]
        public void Analysis_names_are_sanitised(string nombre, string esperado) =>
            Assert.Equal(esperado, CsiNombres.Sanear(nombre));

        [Fact]
        public void Object_labels_round_trip_to_element_ids_and_sections_are_named_by_size()
        {
            // A label built by Objeto maps back to its id, while a label not in that form, such as
            // B12, gives 0.
            Assert.Equal(12345L, CsiNombres.IdRevit(CsiNombres.Objeto(12345)));
            Assert.Equal(0L, CsiNombres.IdRevit("B12"));
            // Section sizes in metres become centimetres: 0.3 x 0.6 gives RC30x60, and a 0.125
            // slab, 12.5 cm, is named 13cm.
            Assert.Equal("RC30x60", CsiNombres.SeccionRectangular(0.3, 0.6));
            Assert.Equal("Losa13cm", CsiNombres.SeccionArea(false, 0.125));
            // Steel profile detection accepts lower case and inner spaces (w14 x 90) and the HEB
            // prefix, but not a concrete-style V30x60.
            Assert.True(CsiNombres.EsPerfilAcero("w14 x 90"));
            Assert.True(CsiNombres.EsPerfilAcero("HEB300"));
            Assert.False(CsiNombres.EsPerfilAcero("V30x60"));
        }

        [Fact]
        public void The_same_bar_is_found_either_way_round_within_a_centimetre()
        {
            // The second bar runs in the opposite direction, and each end is off by at most 0.009,
            // within the centimetre tolerance.
            Assert.True(CsiGeometria.MismaBarra(new[] { 0.0, 0, 0 }, new[] { 5.0, 0, 0 }, new[] { 5.004, 0, 0 }, new[] { 0.0, 0.009, 0 }));
            // Here one end is 0.02 away, beyond the tolerance, so the bars do not match.
            Assert.False(CsiGeometria.MismaBarra(new[] { 0.0, 0, 0 }, new[] { 5.0, 0, 0 }, new[] { 5.02, 0, 0 }, new[] { 0.0, 0, 0 }));
        }

        [Fact]
        public void Total_weight_adds_up_the_dead_load_cases_and_leaves_out_combinations()
        {
            // Only Dead and SDead count: 1000 + 400 = 1400. Live is left out, and 1.4D is left out
            // as a combination even though its reaction is larger.
            var r = new AnalysisResultSet
            {
                LoadCases =
                {
                    new LoadCaseInfo { Name = "Dead" }, new LoadCaseInfo { Name = "SDead" },
                    new LoadCaseInfo { Name = "Live" }, new LoadCaseInfo { Name = "1.4D", IsCombination = true },
                },
                BaseReactions =
                {
                    new BaseReaction { LoadCase = "Dead", FzKN = 1000 },
                    new BaseReaction { LoadCase = "SDead", FzKN = 400 },
                    new BaseReaction { LoadCase = "Live", FzKN = 300 },
                    new BaseReaction { LoadCase = "1.4D", FzKN = 1960 },
                },
            };

            Assert.Equal(1400, CsiResultados.Resumen(r).TotalWeightKN, 6);
        }

        [Fact]
        public void Sector_bands_count_cuts_at_or_below_and_names_read_from_the_top_left()
        {
            var cortes = new List<double> { 0.25, 0.5, 0.75 };
            // Banda counts the cuts at or below the value: 0.1 passes none and gives 0, 0.5 equals
            // the second cut and gives 2, and 0.9 passes all three.
            Assert.Equal(0, SectorizarMath.Banda(0.1, cortes));
            Assert.Equal(2, SectorizarMath.Banda(0.5, cortes));
            Assert.Equal(3, SectorizarMath.Banda(0.9, cortes));
            Assert.Equal("S10", SectorizarMath.NombreSector("S", 1, 4, 0, 3));
            // The natural comparison orders digit runs by numeric value and ignores case, so 2 <
            // 007 (7) < 10 rather than the plain string order.
            var orden = new[] { "Planta 10", "planta 2", "Planta 007" }.OrderBy(x => x, Comparer<string>.Create(SectorizarMath.CompararNatural));
            Assert.Equal(new[] { "planta 2", "Planta 007", "Planta 10" }, orden);
        }
    }
}
