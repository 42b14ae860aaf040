/*
 * Tests ScheduleDataExtractor.PopulateScheduleData. It fills, in place, the rows of each
 * configured category in a request from matching elements of an in-memory document. Columnas
 * defines the grouping and volume fields, and Columna adds a column instance with a type and a
 * parameter named Volume. The test checks that other categories are skipped, that rows are sorted
 * by their grouping text, that volumes come out in cubic metres, and that no pipe data is
 * produced.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using MelmeBex.Helpers.Cuantificacion;
using MelmeBex.Models.Cuantificacion;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Quantities
{
    // The quantification (Cuantificacion) job: ScheduleDataExtractor reads each configured category of the
    // model into the rows that the Excel and CSV exports write.
    public class QuantificationTakeoffTests
    {
        /// <summary>
        /// The category is identified by the structural-columns built-in id. It groups by Family
        /// and Type and measures Volume, which is the same parameter name that Columna gives the
        /// instance.
        /// </summary>
        private static CategoriaExportData Columnas() => new CategoriaExportData
        {
            Nombre = "Columnas estructurales", BuiltInCategoryId = (int)BuiltInCategory.OST_StructuralColumns,
            CamposConfig = new List<CampoConfig>
            {
                CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"),
                CampoConfig.Medida("Volume", "Volumen", MagnitudTipo.Volumen),
            },
        };

        /// <summary>
        /// Adds an instance of the given type in the structural-columns category, carrying a volume
        /// parameter in model units through M3.
        /// </summary>
        private static FamilyInstance Columna(Document doc, ElementType tipo, double volumenM3)
        {
            var col = doc.Add(new FamilyInstance { TypeId = tipo.Id, Category = new Category { Id = new ElementId(BuiltInCategory.OST_StructuralColumns) } });
            // The parameter is built on BuiltInParameter.INVALID and then given a name, so it can
            // only be found by its definition name.
            col.Parameters.Add(TakeoffTests.Param(BuiltInParameter.INVALID, volumenM3 * TakeoffTests.M3));
            // Renames the last parameter, the one just added, to match the Volume field.
            col.Parameters[col.Parameters.Count - 1].Definition.Name = "Volume";
            return col;
        }

        [Fact]
        public void CategoryRowsCarryTheMeasuredVolumeInCubicMetres()
        {
            var doc = new Document();
            // Both types share one family name, so only the type name separates the groups.
            var c30 = doc.Add(new ElementType { FamilyName = "Columna", Name = "30x30" });
            var c40 = doc.Add(new ElementType { FamilyName = "Columna", Name = "40x40" });
            // The 40x40 column is added first, so its second place in the rows comes from the sort
            // and not from the insertion order.
            Columna(doc, c40, 0.48);
            Columna(doc, c30, 0.27);
            // Another category's element is not read into the columns.
            doc.Add(new FamilyInstance { Category = new Category { Id = new ElementId(BuiltInCategory.OST_Walls) } });

            var categoria = Columnas();
            var request = new FullExportRequest { NombreProyecto = "Vivienda" };
            request.Disciplinas.Add(new DisciplinaExportData { Tipo = DisciplinaType.Estructura, Nombre = "Estructuras", Categorias = { categoria } });

            // Fills categoria.Filas in place; the test keeps its own reference to that category
            // object.
            ScheduleDataExtractor.PopulateScheduleData(doc, request);

            Assert.Equal(2, categoria.Filas.Count);
            // Rows are sorted by their grouping text: the 30x30 column comes first.
            Assert.Equal("Columna: 30x30", categoria.Filas[0][0].ToString());
            // 0.27 m³ comes back from model units, compared to six decimals.
            Assert.Equal(0.27, categoria.Filas[0][1].Numero.Value, 6);
            Assert.Equal(0.48, categoria.Filas[1][1].Numero.Value, 6);
            // The model holds no pipes, so the request's pipe list stays empty.
            Assert.Empty(request.Tuberias);
        }
    }
}
