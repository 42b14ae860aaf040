/*
 * Builds the MEP inventory used for schedules and the Excel export. InventarioMep.Cargar groups
 * the model's elements into one row per category present. Generar creates a ViewSchedule per row
 * and returns created and error counts. ExportadorMetrados.Exportar writes a header and one row
 * per table to a named sheet. Each test rebuilds the same three-element model, and the export test
 * deletes its workbook whatever the outcome.
 */
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using ClosedXML.Excel;
using Electrical.Catalog;
using SelreTix.Core.Exportacion;
using SelreTix.Core.Schedules;
using Xunit;

namespace Evvilin.Tests.SelreTix
{
    // The MEP inventory behind the schedules and Excel export windows: one table per category
    // present, a schedule per table, and the rows written to a workbook.
    public class MepInventoryTests
    {
        /// <summary>
        /// Adds two pipe-curve elements and one sprinkler, each categorised and named after its
        /// BuiltInCategory, which gives two categories present.
        /// </summary>
        private static Document Modelo()
        {
            var doc = new Document { Title = "Modelo" };
            foreach (var c in new[] { BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_Sprinklers })
                doc.Add(new Pipe { Category = new Category { Id = new ElementId(c), Name = c.ToString() } });
            return doc;
        }

        [Fact]
        public void InventoryHasOneRowPerCategoryPresent()
        {
            var filas = InventarioMep.Cargar(Modelo());

            Assert.Equal(2, filas.Count);
            // The pipe row falls under the sanitary discipline, counts both pipes and is measured
            // in metres, while sprinklers are counted in units.
            SummaryRow tuberia = filas.Single(f => f.Disciplina == FacadeBridge.Sanitario);
            Assert.Equal(2, tuberia.Elementos);
            Assert.Equal("m", tuberia.Unidad);
            Assert.Equal("und", filas.Single(f => f.Disciplina == FacadeBridge.ContraIncendios).Unidad);
        }

        [Fact]
        public void OneScheduleIsCreatedPerRow()
        {
            Document doc = Modelo();
            var filas = InventarioMep.Cargar(doc);

            // Returns the number of schedules created and the number of errors.
            var (creadas, errores) = InventarioMep.Generar(doc, filas);

            Assert.Equal((2, 0), (creadas, errores));
            // The schedule names must match the table names, and both lists are sorted because
            // their order is not fixed.
            Assert.Equal(filas.Select(f => f.NombreTabla).OrderBy(n => n),
                new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Select(v => v.Name).OrderBy(n => n));
        }

        [Fact]
        public void ExportWritesOneRowPerTable()
        {
            var filas = InventarioMep.Cargar(Modelo());
            // A fresh GUID in the name keeps the temporary workbook from colliding with another
            // run.
            string ruta = Path.Combine(Path.GetTempPath(), "selretix_metrados_" + System.Guid.NewGuid().ToString("N") + ".xlsx");
            try
            {
                ExportadorMetrados.Exportar(ruta, filas);
                using (var libro = new XLWorkbook(ruta))
                {
                    IXLWorksheet hoja = libro.Worksheet(ExportadorMetrados.Hoja);
                    // The last used row is one header row plus one row per table.
                    Assert.Equal(filas.Count + 1, hoja.LastRowUsed().RowNumber());
                    // Data starts on row 2, with the table name in column 3 and the element count
                    // in column 4.
                    Assert.Equal(filas[0].NombreTabla, hoja.Cell(2, 3).GetString());
                    Assert.Equal(filas[0].Elementos, hoja.Cell(2, 4).GetValue<int>());
                }
            }
            finally
            {
                // Runs even when an assertion fails, so the temporary file is removed.
                File.Delete(ruta);
            }
        }
    }
}
