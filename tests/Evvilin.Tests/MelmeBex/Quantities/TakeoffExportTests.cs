/*
 * Exports a three-item electrical take-off through ExportService.ExportarExcel to a temporary
 * workbook, then reopens that workbook with ClosedXML to check how rows were grouped. The export
 * result is asserted first, with its message as the failure text. The file is deleted in finally
 * whether the checks pass or not.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Quantities;
using App.Resources;
using ClosedXML.Excel;
using Excavation;
using MelmeBex.Models.Metrados;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Quantities
{
    // The take-off window's export job: ExportService writes a take-off to an Excel workbook.
    public class TakeoffExportTests
    {
        [Fact]
        public void ElectricalTakeoffIsWrittenGroupedBySystemAndConduit()
        {
            // A fresh Guid in the name keeps repeated or parallel runs from writing to the same
            // file.
            string ruta = Path.Combine(Path.GetTempPath(), "takeoff-" + System.Guid.NewGuid().ToString("N") + ".xlsx");
            var metrado = new TakeoffReport
            {
                Electricos = new List<ElementoElectrico>
                {
                    new ElementoElectrico { ElementId = 1, TipoElemento = "Conduit", Sistema = "BT", Material = "PVC", DiametroTuberia = "3/4", Longitud = 12.5, Nivel = "PISO 1" },
                    new ElementoElectrico { ElementId = 2, TipoElemento = "Conduit", Sistema = "BT", Material = "PVC", DiametroTuberia = "3/4", Longitud = 7.5, Nivel = "PISO 1" },
                    new ElementoElectrico { ElementId = 3, TipoElemento = "Luminaria", Sistema = "BT", Cantidad = 4, Nivel = "PISO 1" },
                }
            };
            var config = new ConfiguracionExportacionDto { RutaArchivo = ruta, NombreProyecto = "Vivienda" };
            // The included partidas get a single entry read from the string table.
            config.PartidasIncluidas.Add(StringTable.GetString2583());

            var res = new ExportService().ExportarExcel(config, metrado);
            try
            {
                Assert.True(res.Exitoso, res.Mensaje);
                using (var wb = new XLWorkbook(ruta))
                {
                    var ws = wb.Worksheet("Costos Instalaciones Electricas");
                    // The two conduits of one system, material and diameter make one row of 20 m.
                    var fila = ws.RowsUsed().Single(r => r.Cell(4).GetString() == "3/4");
                    Assert.Equal("BT", fila.Cell(2).GetString());
                    Assert.Equal(20.0, fila.Cell(5).GetDouble(), 6);
                    // The luminaires are counted, not measured.
                    var lum = ws.RowsUsed().Single(r => r.Cell(3).GetString() == "Luminaria");
                    Assert.Equal(4, lum.Cell(5).GetDouble(), 6);
                }
            }
            finally { if (File.Exists(ruta)) File.Delete(ruta); }
        }
    }
}
