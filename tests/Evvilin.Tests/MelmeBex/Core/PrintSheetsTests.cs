/*
 * Checks SheetExporter.OrderBySchedule, which orders sheets for printing by where their numbers
 * appear in a sheet-list schedule's body. The sheets are added out of order, and the schedule
 * lists only two of them.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using MelmeBex.Commands.Utilidades;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Core
{
    // Printing sheets to PDF (CmdPrintSheets): the sheet order taken from a sheet list schedule.
    public class PrintSheetsTests
    {
        [Fact]
        public void Sheets_follow_the_schedule_column_holding_their_numbers_and_the_rest_go_last_by_number()
        {
            var doc = new Document();
            var a101 = doc.Add(new ViewSheet { SheetNumber = "A-101", Name = "Planta" });
            var a102 = doc.Add(new ViewSheet { SheetNumber = "A-102", Name = "Cortes" });
            var a103 = doc.Add(new ViewSheet { SheetNumber = "A-103", Name = "Detalles" });
            var a100 = doc.Add(new ViewSheet { SheetNumber = "A-100", Name = "Portada" });
            var lista = doc.Add(new ViewSchedule { Name = "Lista de planos" });
            var cuerpo = lista.GetTableData().GetSectionData(SectionType.Body);
            cuerpo.InsertColumn(0); cuerpo.InsertColumn(1);
            for (int i = 0; i < 3; i++) cuerpo.InsertRow(i);
            // Column 0 holds names, column 1 the numbers (one of them in other case and padded).
            cuerpo.SetCellText(0, 0, "Cortes"); cuerpo.SetCellText(0, 1, "A-102");
            // The padded, lower-case " a-101 " still matches A-101, so the lookup trims and
            // ignores case.
            cuerpo.SetCellText(1, 0, "Planta"); cuerpo.SetCellText(1, 1, " a-101 ");
            // A-102 is listed twice but printed once, at its first position.
            cuerpo.SetCellText(2, 0, "Cortes"); cuerpo.SetCellText(2, 1, "A-102");

            // The numbers are found in column 1 even though column 0 comes first and holds names.
            var orden = SheetExporter.OrderBySchedule(lista, new List<ViewSheet> { a101, a102, a103, a100 });

            // A-100 and A-103 are missing from the schedule, so they come last, sorted by number.
            Assert.Equal(new[] { "A-102", "A-101", "A-100", "A-103" }, orden.Select(s => s.SheetNumber));
        }
    }
}
