/*
 * Tests the Excel exports by writing a real workbook to a unique temp file, reopening it with
 * ClosedXML and deleting it afterwards. Two tests drive ExcelExportService with a request of
 * disciplines, categories and rows, and check the detail rows, the group subtotals, the summary
 * quantity and a discipline whose category list is null. The last test runs
 * ViewTemplateDefaults.ExcelExporter under a comma-decimal culture and checks that a text cell
 * using a period decimal is stored as the same number.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using MelmeBex.Helpers.Cuantificacion;
using MelmeBex.Models.Cuantificacion;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Quantities
{
    // The quantification Excel job: ExcelExportService writes one sheet per discipline and a summary by item.
    public class ExcelExportTests
    {
        [Fact]
        public void WorkbookHoldsTheCategoryRowsAndTheItemQuantity()
        {
            // A new Guid in the file name keeps parallel runs from colliding on one path.
            string ruta = Path.Combine(Path.GetTempPath(), "quant-excel-" + System.Guid.NewGuid().ToString("N") + ".xlsx");
            // The category has one grouping field and one volume measure. Each row is a text cell
            // followed by a number cell, in the same order as CamposConfig.
            var categoria = new CategoriaExportData
            {
                Nombre = "Columnas estructurales", BuiltInCategoryId = -2001330, TotalElementos = 2,
                PartidaCodigo = "03.02.01", PartidaDescripcion = "CONCRETO EN COLUMNAS", Unidad = "m3",
                CamposConfig = new List<CampoConfig>
                {
                    CampoConfig.Agrupacion("Family and Type", "Familia y Tipo"),
                    CampoConfig.Medida("Volume", "Volumen", MagnitudTipo.Volumen),
                },
            };
            // The headers follow the field order, with the unit in the measure's header.
            categoria.Encabezados.AddRange(new[] { "Familia y Tipo", "Volumen (m³)" });
            categoria.Filas.Add(new List<CeldaExport> { CeldaExport.DeTexto("C-1"), CeldaExport.DeNumero(0.27, MagnitudTipo.Volumen) });
            categoria.Filas.Add(new List<CeldaExport> { CeldaExport.DeTexto("C-2"), CeldaExport.DeNumero(0.50, MagnitudTipo.Volumen) });
            // The request holds only this one structural discipline, so the summary has a single
            // item row.
            var request = new FullExportRequest { RutaArchivo = ruta, NombreProyecto = "Vivienda" };
            request.Disciplinas.Add(new DisciplinaExportData { Tipo = DisciplinaType.Estructura, Nombre = "Estructuras", Categorias = { categoria } });

            using (var log = new FileLogService())
            {
                // The service runs inside the using block, so the log is disposed before the
                // workbook is reopened for reading.
                var result = new ExcelExportService(log).GenerarExcel(request);
                Assert.True(result.IsSuccess, result.Error);
            }

            try
            {
                using (var wb = new XLWorkbook(ruta))
                {
                    // Cells are searched across every sheet. The first C-1 is the detail row, and
                    // the cell to its right holds its volume.
                    var c1 = wb.Worksheets.SelectMany(ws => ws.CellsUsed()).First(c => c.GetString() == "C-1");
                    Assert.Equal(0.27, c1.CellRight().GetDouble(), 6);
                    // Rows are grouped by the grouping field, each group closed by its subtotal.
                    Assert.Equal("Subtotal C-1", c1.CellBelow().GetString());
                    var c2 = wb.Worksheets.SelectMany(ws => ws.CellsUsed()).First(c => c.GetString() == "C-2");
                    Assert.Equal(0.50, c2.CellRight().GetDouble(), 6);
                    // The summary sheet carries the item with its quantity: the sum of the volume column.
                    var item = wb.Worksheets.SelectMany(ws => ws.CellsUsed()).Last(c => c.GetString() == "03.02.01");
                    // Column 4 of the summary row holds the item's quantity, 0.27 + 0.50 = 0.77.
                    Assert.Equal(0.77, item.Worksheet.Cell(item.Address.RowNumber, 4).GetDouble(), 6);
                }
            }
            finally { File.Delete(ruta); }
        }

        [Fact]
        public void DisciplineWithoutCategoryListStillExports()
        {
            // A discipline whose category list is null gets no sheet but still a summary row.
            string ruta = Path.Combine(Path.GetTempPath(), "quant-excel-" + System.Guid.NewGuid().ToString("N") + ".xlsx");
            // A category with a single measure column and one row, so the structural discipline
            // still has data to write.
            var categoria = new CategoriaExportData
            {
                Nombre = "Muros", TotalElementos = 1, PartidaCodigo = "03.01", Unidad = "m3",
                CamposConfig = new List<CampoConfig> { CampoConfig.Medida("Volume", "Volumen", MagnitudTipo.Volumen) },
            };
            categoria.Encabezados.Add("Volumen (m³)");
            categoria.Filas.Add(new List<CeldaExport> { CeldaExport.DeNumero(1.5, MagnitudTipo.Volumen) });
            var request = new FullExportRequest { RutaArchivo = ruta, NombreProyecto = "Vivienda" };
            request.Disciplinas.Add(new DisciplinaExportData { Tipo = DisciplinaType.Estructura, Nombre = "Estructuras", Categorias = { categoria } });
            // A null Categorias, not an empty list, is the case under test. The export must not
            // fail on it.
            request.Disciplinas.Add(new DisciplinaExportData { Tipo = DisciplinaType.Arquitectura, Nombre = "Arquitectura", Categorias = null });

            using (var log = new FileLogService())
            {
                var result = new ExcelExportService(log).GenerarExcel(request);
                Assert.True(result.IsSuccess, result.Error);
            }
            try
            {
                using (var wb = new XLWorkbook(ruta))
                    Assert.Contains(wb.Worksheets.SelectMany(ws => ws.CellsUsed()), c => c.GetString() == "Arquitectura");
            }
            finally { File.Delete(ruta); }
        }

        [Fact]
        public void ScheduleCellWithAPeriodDecimalKeepsItsValueInACommaDecimalCulture()
        {
            // The schedule export (ExcelExporter) on a machine whose culture writes "1,5".
            string ruta = Path.Combine(Path.GetTempPath(), "schedule-excel-" + System.Guid.NewGuid().ToString("N") + ".xlsx");
            var tabla = new ViewTemplateDefaults.ScheduleData { Nombre = "Muros" };
            tabla.Encabezados.Add("Area");
            // The value is stored as the text "1.5", with a period decimal.
            tabla.Filas.Add(new[] { "1.5" });
            // Saves the thread's culture so the finally block can restore it for later tests.
            var cultura = CultureInfo.CurrentCulture;
            // In es-ES the period is the group separator, so parsing "1.5" under the current
            // culture could yield 15.
            CultureInfo.CurrentCulture = new CultureInfo("es-ES");
            try
            {
                // Export reports its outcome through Exito. The third argument is passed as null.
                Assert.True(ViewTemplateDefaults.ExcelExporter.Export(new[] { tabla }, ruta, null).Exito);
                using (var wb = new XLWorkbook(ruta))
                    Assert.Equal(1.5, wb.Worksheet("Muros").Cell(3, 1).GetDouble(), 6);
            }
            finally { CultureInfo.CurrentCulture = cultura; File.Delete(ruta); }
        }
    }
}
