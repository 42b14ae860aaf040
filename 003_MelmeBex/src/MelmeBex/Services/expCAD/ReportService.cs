/*
 * Turns a finished export batch into a technical dossier, written either as a two-sheet Excel
 * workbook or as a rendered PDF. Both writers first call Agrupar, so the Excel and PDF output
 * share the same discipline groups in the same ordinal order. Each writer then lays out the
 * project header, one summary row per discipline plus a TOTAL row, and the item listings.
 * Per-discipline figures come from the grouping, while the TOTAL counts come from the batch's own
 * TotalItems, SuccessCount and FailedCount. Every call builds a fresh document and saves it to the
 * given path, so no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;
using MelmeBex.Helpers.expCAD;
using MelmeBex.Localization;
using MelmeBex.Models.expCAD;

#nullable enable
namespace MelmeBex.Services.expCAD;

/// <summary>
/// Informe del lote con forma de <b>expediente técnico</b>: portada con cabecera del
/// proyecto y resumen por disciplina, y a continuación una sección por disciplina con
/// una tabla con cada plano y su archivo — imprimible como entrega oficial.
///
/// <para><b>Excel</b>: una hoja «Resumen» con los datos del proyecto y el resumen por
/// disciplina, y una hoja «Detalle» con una fila por elemento exportado. <b>PDF</b>,
/// generado con MigraDoc a partir del mismo modelo que el Excel: portada con datos del
/// proyecto y una sección por disciplina.</para>
///
/// <para>Las disciplinas se ordenan por nombre (orden ordinal).</para>
/// </summary>
public sealed class ReportService
{
    /// <summary>
    /// Entry point that checks its input and hands off to the writer for the requested format; a
    /// format value outside Excel and PDF matches no case and writes nothing.
    /// </summary>
    public void Export(ExportBatchResult result, ExportConfiguration config,
        ReportFormat format, string outputPath)
    {
        if (result == null) throw new ArgumentNullException(nameof(result));
        switch (format)
        {
            case ReportFormat.Excel: ExportExcel(result, config, outputPath); break;
            case ReportFormat.PDF:   ExportPdf(result, config, outputPath);   break;
        }
    }

    /// <summary>
    /// One discipline's figures. Exito counts Success and Warning, Fallo counts Failed, and Skipped
    /// items appear only in Total; for example 2 Success, 1 Warning, 1 Failed and 1 Skipped give
    /// Total 5, Exito 3 and Fallo 1.
    /// </summary>
    private sealed record GrupoDisciplina(string Nombre, int Total, int Exito,
        int Fallo, double Kb, List<ExportItemResult> Items);

    /// <summary>
    /// Items with a null or empty Discipline share the "Sin clasificar" group. Ordinal ordering
    /// sorts uppercase before lowercase, so "Zona" comes before "agua". Sizes are summed in bytes
    /// before converting, so 1536 + 512 bytes gives 2048 / 1024 = 2.0 KB.
    /// </summary>
    private static List<GrupoDisciplina> Agrupar(ExportBatchResult result) =>
        result.ItemResults
            .GroupBy(i => string.IsNullOrEmpty(i.Discipline) ? "Sin clasificar" : i.Discipline,
                     StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => new GrupoDisciplina(
                g.Key, g.Count(),
                g.Count(x => x.Status == ExportStatus.Success || x.Status == ExportStatus.Warning),
                g.Count(x => x.Status == ExportStatus.Failed),
                Math.Round(g.Sum(x => x.FileSizeBytes) / 1024.0, 1),
                g.ToList()))
            .ToList();

    // ───── Excel ───────────────────────────────────────────────────────────────

    private void ExportExcel(ExportBatchResult result, ExportConfiguration config, string path)
    {
        var grupos = Agrupar(result);
        // The workbook is disposed at the end of the method, after SaveAs has written it.
        using var wb = new XLWorkbook();

        // ── Resumen ──
        var ws = wb.AddWorksheet("Resumen");
        ws.Cell(1, 1).Value = "EXPEDIENTE TÉCNICO — EXPORTACIÓN CAD";
        ws.Range(1, 1, 1, 4).Merge();
        ws.Cell(1, 1).Style.Font.Bold = true;
        ws.Cell(1, 1).Style.Font.FontSize = 15;
        ws.Cell(1, 1).Style.Font.FontColor = XLColor.FromArgb(0x1F, 0x4E, 0x79);

        // The running row counter is shared with Meta, so each call writes its label and value on
        // the next free row; six calls starting at 3 leave row at 9.
        int row = 3;
        void Meta(string k, string v)
        {
            ws.Cell(row, 1).Value = k;
            ws.Cell(row, 1).Style.Font.Bold = true;
            ws.Cell(row, 2).Value = v;
            row++;
        }

        Meta("Proyecto:", result.ProjectName);
        Meta("Fecha:", result.Timestamp.ToString("yyyy-MM-dd HH:mm:ss"));
        Meta("Carpeta raíz:", result.OutputDirectory);
        Meta("Formato:", $"{config.Format} {config.Version}");
        Meta("Unidad:", config.Unit.ToString());
        Meta("Destino:", config.Target.ToString());

        // The blank row 9 leaves the section title on row 10 and the column headers on row 11.
        row++;
        ws.Cell(row, 1).Value = "Resumen por disciplina";
        ws.Cell(row, 1).Style.Font.Bold = true;
        ws.Cell(row, 1).Style.Font.FontSize = 12;
        row++;

        var cols = new[] { "Disciplina", "Planos/Vistas", "Correctos", "Fallidos", "Tamaño (KB)" };
        for (int c = 0; c < cols.Length; c++)
        {
            var cell = ws.Cell(row, c + 1);
            cell.Value = cols[c];
            cell.Style.Font.Bold = true;
            cell.Style.Font.FontColor = XLColor.White;
            cell.Style.Fill.BackgroundColor = XLColor.FromArgb(0x1F, 0x4E, 0x79);
        }
        row++;

        foreach (var g in grupos)
        {
            ws.Cell(row, 1).Value = g.Nombre;
            ws.Cell(row, 2).Value = g.Total;
            ws.Cell(row, 3).Value = g.Exito;
            ws.Cell(row, 4).Value = g.Fallo;
            ws.Cell(row, 5).Value = g.Kb;
            // Banding follows the absolute sheet row, so the first discipline, on row 12, gets the
            // grey fill and the next one does not.
            if (row % 2 == 0)
                ws.Range(row, 1, row, 5).Style.Fill.BackgroundColor = XLColor.FromArgb(0xF2, 0xF2, 0xF2);
            row++;
        }

        // The TOTAL row reads the batch's own counters instead of summing the group rows.
        ws.Cell(row, 1).Value = "TOTAL";
        ws.Cell(row, 2).Value = result.TotalItems;
        ws.Cell(row, 3).Value = result.SuccessCount;
        ws.Cell(row, 4).Value = result.FailedCount;
        // The total size is recomputed from the raw bytes before rounding, so it can differ
        // slightly from the sum of the rounded group values.
        ws.Cell(row, 5).Value = Math.Round(result.ItemResults.Sum(x => x.FileSizeBytes) / 1024.0, 1);
        ws.Range(row, 1, row, 5).Style.Font.Bold = true;
        ws.Range(row, 1, row, 5).Style.Fill.BackgroundColor = XLColor.FromArgb(0xDC, 0xE6, 0xF1);

        ws.Column(1).Width = 28;
        ws.Column(2).Width = 16;
        ws.Column(3).Width = 12;
        ws.Column(4).Width = 12;
        ws.Column(5).Width = 14;

        // ── Detalle ──
        var ws2 = wb.AddWorksheet("Detalle");
        var cols2 = new[] { "#", "Disciplina", "Carpeta", "Nombre", "Tipo", "Estado", "Archivo", "KB" };
        for (int c = 0; c < cols2.Length; c++)
        {
            var cell = ws2.Cell(1, c + 1);
            cell.Value = cols2[c];
            cell.Style.Font.Bold = true;
            cell.Style.Font.FontColor = XLColor.White;
            cell.Style.Fill.BackgroundColor = XLColor.FromArgb(0x1F, 0x4E, 0x79);
        }

        // r is the sheet row and n is the running item number, which keeps counting across all
        // disciplines instead of restarting for each one.
        int r = 2, n = 1;
        foreach (var g in grupos)
        {
            foreach (var item in g.Items)
            {
                ws2.Cell(r, 1).Value = n++;
                ws2.Cell(r, 2).Value = g.Nombre;
                ws2.Cell(r, 3).Value = item.RelativeFolder;
                ws2.Cell(r, 4).Value = item.ItemName;
                ws2.Cell(r, 5).Value = item.ItemType.ToString();
                ws2.Cell(r, 6).Value = item.Status.ToString();
                ws2.Cell(r, 7).Value = System.IO.Path.GetFileName(item.OutputFilePath);
                ws2.Cell(r, 8).Value = Math.Round(item.FileSizeBytes / 1024.0, 1);

                // Only the Estado cell is coloured; Skipped and any other status keep no fill.
                if (item.Status == ExportStatus.Success)
                    ws2.Cell(r, 6).Style.Fill.BackgroundColor = XLColor.LightGreen;
                else if (item.Status == ExportStatus.Failed)
                    ws2.Cell(r, 6).Style.Fill.BackgroundColor = XLColor.LightSalmon;
                else if (item.Status == ExportStatus.Warning)
                    ws2.Cell(r, 6).Style.Fill.BackgroundColor = XLColor.LightYellow;
                r++;
            }
        }

        // The header row is always written, so the used range covers the header and every data row
        // that gets the filter.
        ws2.RangeUsed()?.SetAutoFilter();
        ws2.SheetView.FreezeRows(1);
        // Column widths are fitted after all rows are filled, so they account for the longest
        // value in each column.
        ws2.Columns().AdjustToContents();

        wb.SaveAs(path);
        ExpCADLogger.Info("ReportService", $"Excel report saved: {path}");
    }

    // ───── PDF (MigraDoc) ──────────────────────────────────────────────────────

    private static readonly MigraDoc.DocumentObjectModel.Color Azul    = new(0x1F, 0x4E, 0x79);
    /// <summary>
    /// These RGB triplets match the fills used in the Excel writer, so both formats share the same
    /// palette.
    /// </summary>
    private static readonly MigraDoc.DocumentObjectModel.Color AzulTen = new(0xDC, 0xE6, 0xF1);
    private static readonly MigraDoc.DocumentObjectModel.Color Gris    = new(0x59, 0x59, 0x59);
    private static readonly MigraDoc.DocumentObjectModel.Color GrisTen = new(0xF2, 0xF2, 0xF2);
    private static readonly MigraDoc.DocumentObjectModel.Color Verde   = new(0x2E, 0x7D, 0x32);
    private static readonly MigraDoc.DocumentObjectModel.Color Rojo    = new(0xC6, 0x28, 0x28);

    private void ExportPdf(ExportBatchResult result, ExportConfiguration config, string path)
    {
        // The PDF follows the same groups and order as the Excel output.
        var grupos = Agrupar(result);
        var doc = new MigraDoc.DocumentObjectModel.Document();
        doc.Info.Title = Lang.Get("ExpCad_TituloReporte");
        doc.Info.Author = "Evvilin Engineering";

        var style = doc.Styles["Normal"];
        // Changing the Normal style sets the default font for every paragraph that does not
        // override it.
        if (style != null) { style.Font.Name = "Segoe UI"; style.Font.Size = 9.5; }

        // The whole report goes into one section. Left and right margins take 4 cm in total, and
        // every table below is 16.5 cm wide.
        var sec = doc.AddSection();
        sec.PageSetup.TopMargin    = "2cm";
        sec.PageSetup.BottomMargin = "1.8cm";
        sec.PageSetup.LeftMargin   = "2cm";
        sec.PageSetup.RightMargin  = "2cm";

        var foot = sec.Footers.Primary.AddParagraph();
        foot.Format.Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Center;
        foot.Format.Font.Size = 8;
        foot.Format.Font.Color = Gris;
        // The footer year comes from the current clock, not from the batch timestamp; AddPageField
        // then adds the current page number after the text.
        foot.AddText($"expCAD  ·  © {DateTime.Now.Year} Evvilin Engineering  ·  página ");
        foot.AddPageField();

        // Portada / cabecera de expediente.
        var h1 = sec.AddParagraph("EXPEDIENTE TÉCNICO");
        h1.Format.Font.Size = 22;
        h1.Format.Font.Bold = true;
        h1.Format.Font.Color = Azul;
        var sub = sec.AddParagraph("Reporte de exportación a AutoCAD / Civil 3D");
        sub.Format.Font.Size = 12;
        sub.Format.Font.Color = Gris;
        sub.Format.SpaceAfter = "0.5cm";

        // The header table has no borders and two columns of 3.5 cm and 13 cm, 16.5 cm in all like
        // the tables that follow.
        var meta = sec.AddTable();
        meta.Borders.Width = 0;
        meta.AddColumn("3.5cm");
        meta.AddColumn("13cm");
        // Each call adds one label/value row; a null value becomes an empty paragraph.
        void Meta(string k, string v)
        {
            var r = meta.AddRow();
            var p = r.Cells[0].AddParagraph(k);
            p.Format.Font.Bold = true;
            p.Format.Font.Size = 9.5;
            r.Cells[1].AddParagraph(v ?? "").Format.Font.Size = 9.5;
        }
        Meta("Proyecto:", result.ProjectName);
        Meta("Fecha:", result.Timestamp.ToString("yyyy-MM-dd HH:mm:ss"));
        Meta("Carpeta raíz:", result.OutputDirectory);
        // Format, version, unit and target share one line here, whereas the Excel sheet gives each
        // its own row.
        Meta("Formato:",
             $"{config.Format} {config.Version}  ·  {config.Unit}  ·  {config.Target}");

        sec.AddParagraph().Format.SpaceAfter = "0.4cm";

        // Resumen por disciplina.
        Titulo(sec, "Resumen por disciplina");
        var tRes = NuevaTabla(sec, "5.5cm", "3cm", "2.6cm", "2.4cm", "3cm");
        CabeceraFila(tRes, "Disciplina", "Planos/Vistas", "Correctos", "Fallidos", "Tamaño (KB)");
        // Banding follows a toggle rather than the row position, so the first data row under the
        // header is white and the second is grey.
        bool alterna = false;
        foreach (var g in grupos)
        {
            var fila = tRes.AddRow();
            if (alterna) fila.Shading.Color = GrisTen;
            alterna = !alterna;
            fila.Cells[0].AddParagraph(g.Nombre);
            Celda(fila, 1, g.Total.ToString(),  MigraDoc.DocumentObjectModel.ParagraphAlignment.Center);
            Celda(fila, 2, g.Exito.ToString(),  MigraDoc.DocumentObjectModel.ParagraphAlignment.Center);
            Celda(fila, 3, g.Fallo.ToString(),  MigraDoc.DocumentObjectModel.ParagraphAlignment.Center);
            // N1 formatting uses the current culture, so group and decimal separators follow the
            // machine's locale.
            Celda(fila, 4, g.Kb.ToString("N1"), MigraDoc.DocumentObjectModel.ParagraphAlignment.Right);
        }
        var total = tRes.AddRow();
        total.Shading.Color = AzulTen;
        total.Format.Font.Bold = true;
        total.Cells[0].AddParagraph("TOTAL");
        Celda(total, 1, result.TotalItems.ToString(),   MigraDoc.DocumentObjectModel.ParagraphAlignment.Center);
        Celda(total, 2, result.SuccessCount.ToString(), MigraDoc.DocumentObjectModel.ParagraphAlignment.Center);
        Celda(total, 3, result.FailedCount.ToString(),  MigraDoc.DocumentObjectModel.ParagraphAlignment.Center);
        // The total is formatted from the unrounded byte sum, without the Math.Round step used in
        // Excel.
        Celda(total, 4, (result.ItemResults.Sum(x => x.FileSizeBytes) / 1024.0).ToString("N1"),
              MigraDoc.DocumentObjectModel.ParagraphAlignment.Right);

        sec.AddParagraph().Format.SpaceAfter = "0.5cm";

        // Una sección por disciplina: su planilla.
        foreach (var g in grupos)
        {
            // The heading shows successes over the group total, for example "Estructuras   (3/5)"
            // when Warning items count as successes.
            Titulo(sec, $"{g.Nombre}   ({g.Exito}/{g.Total})");
            var t = NuevaTabla(sec, "0.9cm", "7.5cm", "2.6cm", "2.3cm", "3.2cm");
            CabeceraFila(t, "#", "Nombre", "Tipo", "Estado", "Archivo");
            // Unlike the Excel Detalle sheet, item numbering and banding restart at 1 for each
            // discipline.
            int n = 1;
            bool alt = false;
            foreach (var item in g.Items)
            {
                var fila = t.AddRow();
                if (alt) fila.Shading.Color = GrisTen;
                alt = !alt;
                Celda(fila, 0, n++.ToString(), MigraDoc.DocumentObjectModel.ParagraphAlignment.Center);
                fila.Cells[1].AddParagraph(item.ItemName);
                fila.Cells[2].AddParagraph(item.ItemType.ToString());
                var est = fila.Cells[3].AddParagraph(EstadoTexto(item.Status));
                // Only Failed gets red text; every other status, Warning and Skipped included, is
                // shown in green.
                est.Format.Font.Color = item.Status == ExportStatus.Failed ? Rojo : Verde;
                est.Format.Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Center;
                fila.Cells[4].AddParagraph(System.IO.Path.GetFileName(item.OutputFilePath))
                             .Format.Font.Size = 8;
            }
            sec.AddParagraph().Format.SpaceAfter = "0.35cm";
        }

        // Called before the renderer is created, so it runs before any text is laid out.
        ContractDocuments.SystemFontResolver.RegisterOnce();
        var renderer = new MigraDoc.Rendering.PdfDocumentRenderer
        {
            Document = doc
        };
        renderer.RenderDocument();
        // RenderDocument must run first, because the PdfDocument being saved is what that call
        // produced.
        renderer.PdfDocument.Save(path);
        ExpCADLogger.Info("ReportService", $"PDF report saved: {path}");
    }

    // ───── Helpers de construcción PDF ──────────────────────────────────────

    private static void Titulo(MigraDoc.DocumentObjectModel.Section section, string texto)
    {
        // Section heading shared by the summary and by each discipline listing.
        var p = section.AddParagraph(texto);
        p.Format.Font.Size = 13;
        p.Format.Font.Bold = true;
        p.Format.Font.Color = Azul;
        p.Format.SpaceBefore = "0.2cm";
        p.Format.SpaceAfter = "0.15cm";
    }

    /// <summary>
    /// Adds a bordered table with one column per width string, in the given order; callers pass
    /// widths that add up to 16.5 cm.
    /// </summary>
    private static MigraDoc.DocumentObjectModel.Tables.Table NuevaTabla(
        MigraDoc.DocumentObjectModel.Section section, params string[] anchos)
    {
        var t = section.AddTable();
        t.Borders.Width = 0.4;
        t.Borders.Color = new MigraDoc.DocumentObjectModel.Color(0xBF, 0xBF, 0xBF);
        foreach (var w in anchos) t.AddColumn(w);
        return t;
    }

    /// <summary>
    /// Adds the coloured header row. The number of texts must not exceed the table's columns, and
    /// they fill cells from the left.
    /// </summary>
    private static void CabeceraFila(MigraDoc.DocumentObjectModel.Tables.Table t, params string[] textos)
    {
        var fila = t.AddRow();
        fila.Shading.Color = Azul;
        fila.Format.Font.Bold = true;
        fila.Format.Font.Color = MigraDoc.DocumentObjectModel.Colors.White;
        for (int i = 0; i < textos.Length; i++)
        {
            var p = fila.Cells[i].AddParagraph(textos[i]);
            // The first header stays left-aligned over the name or discipline column, and the
            // others are centred over their figures.
            if (i > 0) p.Format.Alignment = MigraDoc.DocumentObjectModel.ParagraphAlignment.Center;
        }
    }

    /// <summary>
    /// Writes one paragraph into the given cell with an explicit alignment and is used for the
    /// numeric and centred columns.
    /// </summary>
    private static void Celda(MigraDoc.DocumentObjectModel.Tables.Row row, int col, string texto,
        MigraDoc.DocumentObjectModel.ParagraphAlignment align)
    {
        var p = row.Cells[col].AddParagraph(texto);
        p.Format.Alignment = align;
    }

    /// <summary>
    /// Spanish status labels for the PDF; any status not listed falls back to the enum name.
    /// </summary>
    private static string EstadoTexto(ExportStatus s) => s switch
    {
        ExportStatus.Success => "OK",
        ExportStatus.Warning => "Aviso",
        ExportStatus.Failed  => "Error",
        ExportStatus.Skipped => "Omitido",
        _ => s.ToString()
    };

    /// <summary>
    /// Supported output formats for the batch report.
    /// </summary>
    public enum ReportFormat { Excel, PDF }
}
