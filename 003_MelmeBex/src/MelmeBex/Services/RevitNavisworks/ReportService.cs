/*
 * Builds a coordination report of clash-test results, sync events and optional individual clash
 * items, and writes it as an Excel workbook or a PDF. Export normalises the inputs to lists and
 * dispatches on the requested format to ExportExcel or ExportPdf. Both writers compute the same
 * clash totals and summary fields, but each caps its tables at its own row limits. The PDF path
 * uses the AddRow helper for its label/value lines and shows only the event count, never the event
 * messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;
using MigraDoc.Rendering;
using MelmeBex.Helpers.RevitNavisworks;
using MelmeBex.Models.RevitNavisworks;

namespace MelmeBex.Services.RevitNavisworks;

public sealed class ReportService
{
    /// <summary>
    /// Selects which writer Export calls; each value maps to exactly one private exporter.
    /// </summary>
    public enum ReportFormat { Excel, PDF }

    /// <summary>
    /// Entry point for both formats; clashItems is optional, so callers without per-clash detail
    /// still get the summary and per-test tables.
    /// </summary>
    public void Export(IEnumerable<ClashResult> clashes,
        IEnumerable<SyncEvent> events,
        string nwcOutputFolder,
        int watchedFileCount,
        ReportFormat format,
        string outputPath,
        IEnumerable<ClashItem>? clashItems = null)
    {
        // A null sequence becomes an empty list, so the writers never check for null.
        // Materialising once also makes Count and repeated enumeration use the same data.
        var cl  = clashes?.ToList()  ?? new List<ClashResult>();
        var ev  = events?.ToList()   ?? new List<SyncEvent>();
        var ci  = clashItems?.ToList() ?? new List<ClashItem>();
        // There is no default branch, so a ReportFormat value outside the two listed writes no
        // file and logs nothing.
        switch (format)
        {
            case ReportFormat.Excel: ExportExcel(cl, ev, nwcOutputFolder, watchedFileCount, outputPath, ci); break;
            case ReportFormat.PDF:   ExportPdf(cl, ev, nwcOutputFolder, watchedFileCount, outputPath, ci); break;
        }
    }

    private void ExportExcel(List<ClashResult> clashes, List<SyncEvent> events, string folder, int watched, string path, List<ClashItem> items)
    {
        // The using declaration disposes the workbook when the method returns, after SaveAs has
        // written it.
        using var wb = new XLWorkbook();

        // Sheet 1: Resumen
        var ws = wb.AddWorksheet("Resumen");
        ws.Cell(1, 1).Value = Localization.Lang.Get("Navis_TituloReporte");
        ws.Cell(1, 1).Style.Font.Bold = true;
        ws.Cell(1, 1).Style.Font.FontSize = 14;

        // Summary rows start at row 3, leaving row 2 blank under the title.
        int row = 3;
        // The label goes in column 1 of the current row, and row++ in the value cell moves to the
        // next row. So Fecha lands on row 3, Carpeta NWC on row 4, and so on down to Choques
        // resueltos on row 11.
        ws.Cell(row, 1).Value = "Fecha:"; ws.Cell(row++, 2).Value = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        ws.Cell(row, 1).Value = "Carpeta NWC:"; ws.Cell(row++, 2).Value = folder ?? "";
        ws.Cell(row, 1).Value = "Archivos vigilados:"; ws.Cell(row++, 2).Value = watched;
        ws.Cell(row, 1).Value = "Eventos sync:"; ws.Cell(row++, 2).Value = events.Count;
        ws.Cell(row, 1).Value = "Tests de choque:"; ws.Cell(row++, 2).Value = clashes.Count;

        // Totals are plain sums across all tests. For example, two tests with 12 and 5 total
        // clashes give 17. An empty list gives 0 for every total.
        var total = clashes.Sum(c => c.TotalClashes);
        var active = clashes.Sum(c => c.ActiveClashes);
        var nuevo = clashes.Sum(c => c.NewClashes);
        var resuelto = clashes.Sum(c => c.ResolvedClashes);
        ws.Cell(row, 1).Value = "Total choques:"; ws.Cell(row++, 2).Value = total;
        ws.Cell(row, 1).Value = "Choques activos:"; ws.Cell(row++, 2).Value = active;
        ws.Cell(row, 1).Value = "Choques nuevos:"; ws.Cell(row++, 2).Value = nuevo;
        ws.Cell(row, 1).Value = "Choques resueltos:"; ws.Cell(row++, 2).Value = resuelto;

        // Fixed widths are used here instead of AdjustToContents, so a long folder path wraps or
        // clips within 60 characters' width.
        ws.Column(1).Width = 24;
        ws.Column(2).Width = 60;

        // Sheet 2: Tests de choque
        var ws2 = wb.AddWorksheet("Tests de Choque");
        var headers = new[] { "Test", "Total", "Activos", "Nuevos", "Resueltos", "Última ejecución" };
        // Headers sit in row 1 and data starts at row 2. The column order must match the cell
        // indexes written in the loop below.
        for (int i = 0; i < headers.Length; i++) { ws2.Cell(1, i + 1).Value = headers[i]; ws2.Cell(1, i + 1).Style.Font.Bold = true; }
        int r = 2;
        foreach (var c in clashes)
        {
            ws2.Cell(r, 1).Value = c.TestName;
            ws2.Cell(r, 2).Value = c.TotalClashes;
            ws2.Cell(r, 3).Value = c.ActiveClashes;
            ws2.Cell(r, 4).Value = c.NewClashes;
            ws2.Cell(r, 5).Value = c.ResolvedClashes;
            // ToLocalTime treats an Unspecified Kind as UTC and leaves a Local value unchanged.
            // The result is rendered as text, not as an Excel date.
            ws2.Cell(r, 6).Value = c.LastRunUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
            r++;
        }
        // The header row is always written, so the used range exists; the null-conditional only
        // guards an empty sheet.
        ws2.RangeUsed()?.SetAutoFilter();

        // Sheet 3: Clash items (individuos)
        if (items.Count > 0)
        {
            // This sheet is created only when items were supplied, so a workbook can have three or
            // four sheets.
            var ws3 = wb.AddWorksheet("Choques (detalle)");
            var h3 = new[] { "#", "Cat. A", "Elemento A", "Id A", "Nivel A", "Cat. B", "Elemento B", "Id B", "Nivel B", "Severidad" };
            for (int i = 0; i < h3.Length; i++)
            {
                ws3.Cell(1, i + 1).Value = h3[i];
                ws3.Cell(1, i + 1).Style.Font.Bold = true;
                ws3.Cell(1, i + 1).Style.Fill.BackgroundColor = XLColor.LightGray;
            }
            int r3 = 2;
            // Only the first 10000 items in the supplied order are written. Any beyond that are
            // dropped without a note in the sheet.
            foreach (var it in items.Take(10000))
            {
                ws3.Cell(r3, 1).Value = it.Index;
                ws3.Cell(r3, 2).Value = it.CategoryA;
                ws3.Cell(r3, 3).Value = it.NameA;
                ws3.Cell(r3, 4).Value = it.ElementIdA;
                ws3.Cell(r3, 5).Value = it.LevelA;
                ws3.Cell(r3, 6).Value = it.CategoryB;
                ws3.Cell(r3, 7).Value = it.NameB;
                ws3.Cell(r3, 8).Value = it.ElementIdB;
                ws3.Cell(r3, 9).Value = it.LevelB;
                ws3.Cell(r3, 10).Value = it.Severity;
                // The comparison is exact and case-sensitive. Any severity other than "Active" or
                // "Resolved" keeps the default background.
                if (it.Severity == "Active") ws3.Cell(r3, 10).Style.Fill.BackgroundColor = XLColor.LightCoral;
                else if (it.Severity == "Resolved") ws3.Cell(r3, 10).Style.Fill.BackgroundColor = XLColor.LightGreen;
                r3++;
            }
            ws3.RangeUsed()?.SetAutoFilter();
            ws3.Columns().AdjustToContents();
        }

        // Sheet 4: Eventos
        var ws4 = wb.AddWorksheet("Eventos");
        var h4 = new[] { "Fecha", "Severidad", "Mensaje" };
        for (int i = 0; i < h4.Length; i++) { ws4.Cell(1, i + 1).Value = h4[i]; ws4.Cell(1, i + 1).Style.Font.Bold = true; }
        int r4 = 2;
        // Writes the first 500 events in the order the caller supplied them. The summary count on
        // sheet 1 still reflects all events.
        foreach (var e in events.Take(500))
        {
            ws4.Cell(r4, 1).Value = e.TimestampUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
            ws4.Cell(r4, 2).Value = e.Severity;
            ws4.Cell(r4, 3).Value = e.Message;
            r4++;
        }
        ws4.RangeUsed()?.SetAutoFilter();
        ws4.Columns().AdjustToContents();

        // SaveAs picks the file type from the path, so a path ending in .xlsx is expected.
        wb.SaveAs(path);
        RevitNavisworksLogger.Info($"Excel report saved: {path}");
    }

    private void ExportPdf(List<ClashResult> clashes, List<SyncEvent> events, string folder, int watched, string path, List<ClashItem> items)
    {
        // The document model is assembled in memory first and only becomes a PDF in the rendering
        // step at the end.
        var doc = new MigraDoc.DocumentObjectModel.Document();
        doc.Info.Title = Localization.Lang.Get("Navis_TituloReporte");
        doc.Info.Author = "Example Consulting";

        var section = doc.AddSection();
        // All four margins are 2 cm, which sets the usable width that the table columns below must
        // fit into.
        section.PageSetup.TopMargin = "2cm";
        section.PageSetup.BottomMargin = "2cm";
        section.PageSetup.LeftMargin = "2cm";
        section.PageSetup.RightMargin = "2cm";

        var title = section.AddParagraph("RevitNavisworks");
        title.Format.Font.Size = 22;
        title.Format.Font.Bold = true;
        var sub = section.AddParagraph("Reporte de Sincronización y Detección de Choques");
        sub.Format.Font.Size = 13;
        sub.Format.Font.Color = Colors.Gray;
        sub.Format.SpaceAfter = "0.6cm";

        AddRow(section, "Fecha:", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        AddRow(section, "Carpeta NWC:", folder ?? "");
        AddRow(section, "Archivos vigilados:", watched.ToString());
        AddRow(section, "Eventos:", events.Count.ToString());
        // An empty paragraph with SpaceAfter serves as a vertical spacer; the same pattern recurs
        // before each heading.
        section.AddParagraph().Format.SpaceAfter = "0.3cm";

        var total = clashes.Sum(c => c.TotalClashes);
        var active = clashes.Sum(c => c.ActiveClashes);
        var nuevo = clashes.Sum(c => c.NewClashes);
        var resuelto = clashes.Sum(c => c.ResolvedClashes);

        var h2 = section.AddParagraph("Resumen de Choques");
        h2.Format.Font.Size = 16;
        h2.Format.Font.Bold = true;
        h2.Format.SpaceAfter = "0.2cm";

        AddRow(section, "Tests:", clashes.Count.ToString());
        AddRow(section, "Total:", total.ToString());
        AddRow(section, "Activos:", active.ToString());
        AddRow(section, "Nuevos:", nuevo.ToString());
        AddRow(section, "Resueltos:", resuelto.ToString());

        // The per-test table is skipped entirely when there are no tests, while the summary rows
        // above still show zeros.
        if (clashes.Count > 0)
        {
            section.AddParagraph().Format.SpaceAfter = "0.4cm";
            var h3 = section.AddParagraph("Detalle por test");
            h3.Format.Font.Size = 14;
            h3.Format.Font.Bold = true;
            h3.Format.SpaceAfter = "0.2cm";

            var table = section.AddTable();
            table.Borders.Width = 0.5;
            // The six column widths total 16.5 cm. Each row's Cells index follows the order of
            // these AddColumn calls, so adding a column needs a matching header and data cell.
            table.AddColumn("5cm");
            table.AddColumn("2cm");
            table.AddColumn("2cm");
            table.AddColumn("2cm");
            table.AddColumn("2cm");
            table.AddColumn("3.5cm");
            var header = table.AddRow();
            header.Shading.Color = Colors.LightGray;
            header.Cells[0].AddParagraph("Test").Format.Font.Bold = true;
            header.Cells[1].AddParagraph("Total").Format.Font.Bold = true;
            header.Cells[2].AddParagraph("Activos").Format.Font.Bold = true;
            header.Cells[3].AddParagraph("Nuevos").Format.Font.Bold = true;
            header.Cells[4].AddParagraph("Resueltos").Format.Font.Bold = true;
            header.Cells[5].AddParagraph("Última").Format.Font.Bold = true;

            // At most 40 tests are listed in the PDF, whereas the Excel sheet lists them all.
            foreach (var c in clashes.Take(40))
            {
                var row = table.AddRow();
                row.Cells[0].AddParagraph(c.TestName);
                row.Cells[1].AddParagraph(c.TotalClashes.ToString());
                row.Cells[2].AddParagraph(c.ActiveClashes.ToString());
                row.Cells[3].AddParagraph(c.NewClashes.ToString());
                row.Cells[4].AddParagraph(c.ResolvedClashes.ToString());
                // Minutes-only precision keeps the timestamp within the 3.5 cm last column.
                row.Cells[5].AddParagraph(c.LastRunUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
            }
        }

        // Footer
        section.AddParagraph().Format.SpaceAfter = "1cm";
        // Because it is added at this point in the flow, this footer appears above the
        // individual-clash table rather than at the page foot.
        var foot = section.AddParagraph($"Generado por RevitNavisworks — © {DateTime.Now.Year} Example Consulting");
        foot.Format.Font.Size = 8;
        foot.Format.Font.Color = Colors.Gray;

        // Detail table of clash items (up to 60 rows)
        if (items.Count > 0)
        {
            section.AddParagraph().Format.SpaceAfter = "0.4cm";
            var h4 = section.AddParagraph("Choques individuales (primeros 60)");
            h4.Format.Font.Size = 14;
            h4.Format.Font.Bold = true;
            h4.Format.SpaceAfter = "0.2cm";

            // The five item columns total 14.8 cm. Ids, levels and severity are left out here and
            // appear only in the Excel detail sheet.
            var table = section.AddTable();
            table.Borders.Width = 0.4;
            table.AddColumn("0.8cm");
            table.AddColumn("3cm");
            table.AddColumn("4cm");
            table.AddColumn("3cm");
            table.AddColumn("4cm");
            var header = table.AddRow();
            header.Shading.Color = Colors.LightGray;
            header.Cells[0].AddParagraph("#").Format.Font.Bold = true;
            header.Cells[1].AddParagraph("Cat. A").Format.Font.Bold = true;
            header.Cells[2].AddParagraph("Elemento A").Format.Font.Bold = true;
            header.Cells[3].AddParagraph("Cat. B").Format.Font.Bold = true;
            header.Cells[4].AddParagraph("Elemento B").Format.Font.Bold = true;
            // At most 60 items are shown, matching the heading text above; changing one requires
            // changing the other.
            foreach (var it in items.Take(60))
            {
                var row = table.AddRow();
                row.Cells[0].AddParagraph(it.Index.ToString());
                row.Cells[1].AddParagraph(it.CategoryA);
                row.Cells[2].AddParagraph(it.NameA);
                row.Cells[3].AddParagraph(it.CategoryB);
                row.Cells[4].AddParagraph(it.NameB);
            }
        }

        // Font registration runs before RenderDocument, since rendering is the step that measures
        // and embeds fonts.
        ContractDocuments.SystemFontResolver.RegisterOnce();
        var renderer = new PdfDocumentRenderer { Document = doc };
        // RenderDocument lays out the whole document into renderer.PdfDocument, which must happen
        // before Save.
        renderer.RenderDocument();
        renderer.PdfDocument.Save(path);
        RevitNavisworksLogger.Info($"PDF report saved: {path}");
    }

    /// <summary>
    /// Writes one 10-point paragraph with the label in bold, followed by a space and the value as
    /// plain text. A null value prints as nothing.
    /// </summary>
    private static void AddRow(Section section, string label, string value)
    {
        var p = section.AddParagraph();
        p.Format.Font.Size = 10;
        p.AddFormattedText(label + " ", TextFormat.Bold);
        p.AddText(value ?? string.Empty);
    }
}
