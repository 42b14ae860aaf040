/*
 * Lays a ContractDocument out as a PDF with MigraDoc and saves it with PDFsharp: optional logo,
 * title and subtitle, the summary pairs as a two-column table, each clause heading with its
 * paragraphs, bullet lists and tables (right-aligned columns as the table asks), the closing
 * text and the two signature blocks; header text on top and "page X of Y" with the footer below.
 */
using System.IO;
using App.Quantities;
using Excavation;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;
using MigraDoc.Rendering;

namespace ContractDocuments
{
    /// <summary>
    /// Render appends everything to one MigraDoc section in reading order, so the order of its
    /// calls is the order on the page. Clause sections go through AddSection, which writes a
    /// section's own blocks before recursing into its subsections. Tables inside clauses come from
    /// AddTable, and each signature cell from AddFirma. Nothing is kept between calls, and the PDF
    /// is written only after the whole document has been rendered.
    /// </summary>
    public static class ContractPdfRenderer
    {
        public static void Render(ContractDocument c, string outputPath)
        {
            // The font resolver is registered before the renderer lays out any text.
            SystemFontResolver.RegisterOnce();
            var doc = new Document();
            doc.Info.Title = c.Title;
            var s = doc.AddSection();
            // The default page setup is cloned, so setting A4 changes only this section's copy.
            s.PageSetup = doc.DefaultPageSetup.Clone();
            s.PageSetup.PageFormat = PageFormat.A4;

            s.Headers.Primary.AddParagraph(c.HeaderText).Format.Font.Size = 8;
            var pie = s.Footers.Primary.AddParagraph();
            pie.Format.Font.Size = 8;
            pie.AddText(c.FooterText + "   " + c.LblPage + " ");
            // The page and page-count fields are filled in at render time, giving footers such as
            // "footer   Page 3 of 7".
            pie.AddPageField();
            pie.AddText(" " + c.LblOf + " ");
            pie.AddNumPagesField();

            // The logo is added only when the path is set and the file exists at render time;
            // otherwise it is skipped without an error.
            if (!string.IsNullOrWhiteSpace(c.LogoPath) && File.Exists(c.LogoPath))
                s.AddImage(c.LogoPath).Width = Unit.FromCentimeter(4);

            var t = s.AddParagraph(c.Title);
            t.Format.Font.Size = 16; t.Format.Font.Bold = true; t.Format.Alignment = ParagraphAlignment.Center;
            var st = s.AddParagraph(c.Subtitle);
            st.Format.Alignment = ParagraphAlignment.Center; st.Format.SpaceAfter = Unit.FromPoint(12);

            // The summary table is drawn only when there are pairs; its 5 cm and 11 cm columns add
            // up to the 16 cm width that AddTable also splits.
            if (c.Resumen.Count > 0)
            {
                var tabla = s.AddTable();
                tabla.Borders.Width = 0.5;
                tabla.AddColumn(Unit.FromCentimeter(5));
                tabla.AddColumn(Unit.FromCentimeter(11));
                foreach (var (k, v) in c.Resumen)
                {
                    var r = tabla.AddRow();
                    r.Cells[0].AddParagraph(k).Format.Font.Bold = true;
                    r.Cells[1].AddParagraph(v ?? "");
                }
                // This empty paragraph only adds 6 pt of space after the summary table.
                s.AddParagraph().Format.SpaceAfter = Unit.FromPoint(6);
            }

            foreach (var sec in c.Clausulas) AddSection(s, sec);

            s.AddParagraph(c.FirmasCierre).Format.SpaceBefore = Unit.FromPoint(12);
            var firmas = s.AddTable();
            firmas.AddColumn(Unit.FromCentimeter(8));
            firmas.AddColumn(Unit.FromCentimeter(8));
            var fila = firmas.AddRow();
            // The 2 cm top padding leaves room above the signature line for a hand signature.
            fila.TopPadding = Unit.FromCentimeter(2);
            AddFirma(fila.Cells[0], c.FirmaContratistaLbl, c.Contratista.Nombre, c.FirmaDocLbl, c.Contratista.Documento);
            AddFirma(fila.Cells[1], c.FirmaPropietarioLbl, c.Propietario.Nombre, c.FirmaDocLbl, c.Propietario.Documento);

            var renderer = new PdfDocumentRenderer { Document = doc };
            renderer.RenderDocument();
            renderer.PdfDocument.Save(outputPath);
        }

        private static void AddFirma(Cell cell, string lbl, string nombre, string docLbl, string documento)
        {
            cell.AddParagraph("______________________________");
            cell.AddParagraph(lbl).Format.Font.Bold = true;
            cell.AddParagraph(nombre ?? "");
            // The identity document line is left out when that value is blank.
            if (!string.IsNullOrWhiteSpace(documento)) cell.AddParagraph(docLbl + " " + documento);
        }

        private static void AddSection(Section s, ReportSection sec)
        {
            // A blank heading is left out, but the section's blocks still render.
            if (!string.IsNullOrWhiteSpace(sec.Heading))
            {
                var h = s.AddParagraph(sec.Heading);
                h.Format.Font.Bold = true; h.Format.SpaceBefore = Unit.FromPoint(8); h.Format.SpaceAfter = Unit.FromPoint(4);
            }
            foreach (var b in sec.Blocks)
            {
                // A block of any type not listed here is skipped without output.
                switch (b)
                {
                    case TextParagraph p:
                        var par = s.AddParagraph(p.Text);
                        par.Format.Font.Bold = p.Bold; par.Format.Alignment = ParagraphAlignment.Justify; par.Format.SpaceAfter = Unit.FromPoint(4);
                        break;
                    case BulletList l:
                        foreach (var it in l.Items) s.AddParagraph("• " + it).Format.LeftIndent = Unit.FromCentimeter(0.5);
                        break;
                    case TableBlock tb:
                        AddTable(s, tb);
                        break;
                }
            }
            // Subsections follow their parent's blocks depth-first, all in the same flat section,
            // with no extra indent per level.
            foreach (var sub in sec.SubSections) AddSection(s, sub);
        }

        private static void AddTable(Section s, TableBlock tb)
        {
            int n = tb.Headers.Count;
            // With no headers the whole table is dropped, rows included.
            if (n == 0) return;
            var tabla = s.AddTable();
            tabla.Borders.Width = 0.5;
            tabla.Format.Font.Size = 8;
            // The 16 cm width is split evenly: with 4 headers, each column is 4 cm wide.
            for (int i = 0; i < n; i++) tabla.AddColumn(Unit.FromCentimeter(16.0 / n));
            var hr = tabla.AddRow();
            // HeadingFormat makes MigraDoc repeat this row at the top of each page when the table
            // breaks across pages.
            hr.HeadingFormat = true; hr.Format.Font.Bold = true;
            for (int i = 0; i < n; i++) hr.Cells[i].AddParagraph(tb.Headers[i]);
            foreach (var row in tb.Rows)
            {
                var r = tabla.AddRow();
                // Values past the header count are dropped, and short rows leave their last cells
                // empty; with 3 headers and a 5-value row, values 4 and 5 are lost.
                for (int i = 0; i < n && i < row.Count; i++)
                {
                    var p = r.Cells[i].AddParagraph(row[i] ?? "");
                    if (tb.RightAlignedColumns.Contains(i)) p.Format.Alignment = ParagraphAlignment.Right;
                }
            }
            s.AddParagraph().Format.SpaceAfter = Unit.FromPoint(4);
        }
    }
}
