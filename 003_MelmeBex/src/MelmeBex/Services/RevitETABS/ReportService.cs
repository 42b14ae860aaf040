/*
 * Writes an imported set of analysis results and its summary to a file, as an Excel workbook or a
 * PDF depending on the requested format. Both paths share the unit helpers and the summary
 * iterator. The helpers keep stored values in kN and kN·m and convert them to kip and kip·ft only
 * for the imperial system. The iterator yields labelled field/value pairs in a fixed order. The
 * Excel path builds a summary sheet plus one sheet per non-empty result list through a common
 * sheet writer, while the PDF path lists the summary and a base-reaction table. Each path saves to
 * the given path and then logs it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;
using MelmeBex.Helpers.RevitETABS;
using MelmeBex.Localization;
using MelmeBex.Models.RevitETABS;
using ContractDocuments;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;
using MigraDoc.Rendering;

namespace MelmeBex.Services.RevitETABS
{
    /// <summary>
    /// Generación de reportes. Excel con ClosedXML (una
    /// hoja por tipo) y PDF con MigraDoc (simple y confiable).
    /// Los valores se exportan en el sistema de unidades elegido.
    /// </summary>
    public sealed class ReportService
    {
        /// <summary>
        /// Rounding precision for converted forces, moments and member stations. For example, 10 kN
        /// in the imperial system becomes 2.2481 kip.
        /// </summary>
        private const int Decimales = 4;

        /// <summary>
        /// Any format other than PDF falls through to Excel, so a new enum value would also produce
        /// a workbook.
        /// </summary>
        public void Export(string producto, AnalysisResultSet results, AnalysisSummary summary,
            ReportFormat format, string outputPath, UnitSystem units)
        {
            // The unit system is passed on unchanged and is applied separately to every value and
            // label in the chosen path.
            if (format == ReportFormat.PDF)
                ExportPDF(producto, results, summary, outputPath, units);
            else
                ExportExcel(producto, results, summary, outputPath, units);
        }

        // ---------------- unidades ----------------

        private static string F(UnitSystem u) =>
            u == UnitSystem.Metric ? "kN" : "kip";

        private static string Mo(UnitSystem u) =>
            u == UnitSystem.Metric ? "kN·m" : "kip·ft";

        private static string Sistema(UnitSystem u) =>
            Lang.Get(u == UnitSystem.Metric ? "CSI_Metrico" : "CSI_Imperial");

        /// <summary>
        /// Multiplies by the kN-to-kip factor only for imperial but rounds in both systems. For
        /// example, 100 kN gives 22.4809 kip, while a metric 12.345678 kN is written as 12.3457.
        /// </summary>
        private static double Fu(double kn, UnitSystem u) =>
            Math.Round(u == UnitSystem.Imperial ? kn * 0.2248090247334889 : kn, Decimales);

        /// <summary>
        /// Same scheme for moments. For example, 10 kN·m becomes 7.375610… and is rounded to 7.3756
        /// kip·ft; the metric value is only rounded.
        /// </summary>
        private static double Mu(double knm, UnitSystem u) =>
            Math.Round(u == UnitSystem.Imperial ? knm * 0.7375610331754953 : knm, Decimales);

        // ---------------- resumen común ----------------

        private static IEnumerable<(string Campo, string Valor)> Resumen(
            AnalysisSummary s, UnitSystem u, bool pisos)
        {
            // Story count and both drift rows are yielded only when pisos is true, so a model
            // without story data gets just the frame, base shear, weight, axial and moment rows.
            // The yield order fixes the row order in both the sheet and the PDF.
            if (pisos)
                yield return (Lang.Get("CSI_RepPisos"), s.StoryCount.ToString());
            yield return (Lang.Get("CSI_RepBarras"), s.FrameCount.ToString());
            yield return (Lang.Get("CSI_RepCortanteBasal") + " (" + F(u) + ")",
                Fu(s.MaxBaseShearKN, u).ToString());
            yield return (Lang.Get("CSI_RepPeso") + " (" + F(u) + ")",
                Fu(s.TotalWeightKN, u).ToString());
            if (pisos)
            {
                // The drift ratio is unitless and is not converted. It is printed with six
                // decimals, so 0.0123456 shows as 0.012346.
                yield return (Lang.Get("CSI_RepDerivaMax"), s.MaxDriftRatio.ToString("F6"));
                yield return (Lang.Get("CSI_RepPisoDeriva"), s.MaxDriftStory);
            }
            yield return (Lang.Get("CSI_RepAxial") + " (" + F(u) + ")",
                Fu(s.MaxAxialKN, u).ToString());
            yield return (Lang.Get("CSI_RepMomento") + " (" + Mo(u) + ")",
                Mu(s.MaxMomentKNm, u).ToString());
        }

        // ================= EXCEL (ClosedXML) =================

        private void ExportExcel(string producto, AnalysisResultSet r, AnalysisSummary s,
            string ruta, UnitSystem u)
        {
            // The workbook is disposed when the method exits, which happens after SaveAs has
            // written it.
            using var wb = new XLWorkbook();
            // Story rows appear in the summary when either story list has data, even if only
            // drifts were imported.
            bool conPisos = r.StoryForces.Count > 0 || r.StoryDrifts.Count > 0;

            var resumen = wb.AddWorksheet(Lang.Get("CSI_RepHojaResumen"));
            resumen.Cell(1, 1).Value = string.Format(Lang.Get("CSI_RepTitulo"), producto);
            resumen.Cell(1, 1).Style.Font.Bold = true;
            resumen.Cell(1, 1).Style.Font.FontSize = 14;
            resumen.Cell(3, 1).Value = Lang.Get("CSI_RepModelo");
            resumen.Cell(3, 2).Value = r.ETABSModelPath;
            resumen.Cell(4, 1).Value = Lang.Get("CSI_RepFecha");
            resumen.Cell(4, 2).Value = r.ImportedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
            resumen.Cell(5, 1).Value = Lang.Get("CSI_RepUnidades");
            resumen.Cell(5, 2).Value = Sistema(u);
            // Summary pairs start at row 7, below the title in row 1 and the model, date and units
            // rows 3 to 5.
            int fila = 7;
            foreach (var (campo, valor) in Resumen(s, u, conPisos))
            {
                resumen.Cell(fila, 1).Value = campo;
                resumen.Cell(fila, 2).Value = valor;
                fila++;
            }
            resumen.Column(1).Width = 32;
            resumen.Column(2).Width = 40;

            // Each result sheet is added only when its list has rows, so a workbook may contain
            // only the summary. Sheets that are present keep this fixed order after it.
            if (r.StoryForces.Count > 0)
                Hoja(wb, "CSI_RepHojaFuerzas",
                    new[] { Lang.Get("CSI_RepPiso"), Lang.Get("CSI_RepCaso"),
                            $"Vx ({F(u)})", $"Vy ({F(u)})", $"Mx ({Mo(u)})",
                            $"My ({Mo(u)})", $"Mz ({Mo(u)})", $"P ({F(u)})" },
                    r.StoryForces.Select(f => new object[]
                    {
                        f.StoryName, f.LoadCase, Fu(f.ShearVxKN, u), Fu(f.ShearVyKN, u),
                        Mu(f.MomentMxKNm, u), Mu(f.MomentMyKNm, u),
                        Mu(f.TorsionMzKNm, u), Fu(f.AxialPKN, u)
                    }));

            // Drift ratios are written as they are and displacement is only rounded to six
            // decimals. Neither passes through the unit helpers, so these headers carry no unit
            // labels.
            if (r.StoryDrifts.Count > 0)
                Hoja(wb, "CSI_RepHojaDerivas",
                    new[] { Lang.Get("CSI_RepPiso"), Lang.Get("CSI_RepCaso"),
                            Lang.Get("CSI_RepDireccion"), Lang.Get("CSI_RepDeriva"),
                            Lang.Get("CSI_RepDesplazamiento"), Lang.Get("CSI_RepUbicacion") },
                    r.StoryDrifts.Select(d => new object[]
                    {
                        d.StoryName, d.LoadCase, d.Direction, d.DriftRatio,
                        Math.Round(d.DisplacementM, 6), d.Location
                    }));

            if (r.BaseReactions.Count > 0)
                Hoja(wb, "CSI_RepHojaReacciones",
                    new[] { Lang.Get("CSI_RepCaso"), $"Fx ({F(u)})", $"Fy ({F(u)})",
                            $"Fz ({F(u)})", $"Mx ({Mo(u)})", $"My ({Mo(u)})", $"Mz ({Mo(u)})" },
                    r.BaseReactions.Select(b => new object[]
                    {
                        b.LoadCase, Fu(b.FxKN, u), Fu(b.FyKN, u), Fu(b.FzKN, u),
                        Mu(b.MxKNm, u), Mu(b.MyKNm, u), Mu(b.MzKNm, u)
                    }));

            // Only the first 10000 member-force rows are exported; any later rows are left out of
            // the sheet.
            if (r.MemberForces.Count > 0)
                Hoja(wb, "CSI_RepHojaBarras",
                    new[] { Lang.Get("CSI_RepBarra"), Lang.Get("CSI_RepIdRevit"),
                            Lang.Get("CSI_RepCaso"), Lang.Get("CSI_RepEstacion"),
                            $"P ({F(u)})", $"V2 ({F(u)})", $"V3 ({F(u)})",
                            $"T ({Mo(u)})", $"M2 ({Mo(u)})", $"M3 ({Mo(u)})" },
                    r.MemberForces.Take(10000).Select(m => new object[]
                    {
                        m.FrameLabel, m.RevitElementId, m.LoadCase, Math.Round(m.Station, Decimales),
                        Fu(m.AxialPKN, u), Fu(m.ShearV2KN, u), Fu(m.ShearV3KN, u),
                        Mu(m.TorsionKNm, u), Mu(m.MomentM2KNm, u), Mu(m.MomentM3KNm, u)
                    }));

            wb.SaveAs(ruta);
            RevitETABSLogger.Info($"Reporte Excel: {ruta}");
        }

        /// <summary>
        /// Writes the bold headers on row 1 and then one object array per row from row 2, with
        /// element c going to column c+1. XLCellValue.FromObject keeps doubles as numeric cells, so
        /// filtering and sorting treat them as numbers rather than text.
        /// </summary>
        private static void Hoja(XLWorkbook wb, string claveNombre, string[] encabezados,
            IEnumerable<object[]> filas)
        {
            var ws = wb.AddWorksheet(Lang.Get(claveNombre));
            for (int c = 0; c < encabezados.Length; c++)
            {
                ws.Cell(1, c + 1).Value = encabezados[c];
                ws.Cell(1, c + 1).Style.Font.Bold = true;
            }
            int fila = 2;
            foreach (var registro in filas)
            {
                for (int c = 0; c < registro.Length; c++)
                    ws.Cell(fila, c + 1).Value = XLCellValue.FromObject(registro[c]);
                fila++;
            }
            // RangeUsed returns null for a sheet with no cells, which the null check absorbs.
            // Otherwise the filter covers the header row and all data rows.
            ws.RangeUsed()?.SetAutoFilter();
            // Widths are fitted only after every value is written, so they reflect the data as
            // well as the headers.
            ws.Columns().AdjustToContents();
        }

        // ================= PDF (MigraDoc) =================

        private void ExportPDF(string producto, AnalysisResultSet r, AnalysisSummary s,
            string ruta, UnitSystem u)
        {
            // Uses the same rule as the Excel path, so both formats show the same summary rows for
            // a given result set.
            bool conPisos = r.StoryForces.Count > 0 || r.StoryDrifts.Count > 0;

            var doc = new Document();
            doc.Info.Title = string.Format(Lang.Get("CSI_RepTitulo"), producto);
            doc.Info.Author = "EVVILIN";
            var section = doc.AddSection();
            section.PageSetup.TopMargin = "2cm";
            section.PageSetup.BottomMargin = "2cm";
            section.PageSetup.LeftMargin = "2cm";
            section.PageSetup.RightMargin = "2cm";

            // The heading reuses the metadata title, so both come from one formatted string.
            var titulo = section.AddParagraph(doc.Info.Title);
            titulo.Format.Font.Size = 18;
            titulo.Format.Font.Bold = true;
            titulo.Format.SpaceAfter = "0.6cm";

            Fila(section, Lang.Get("CSI_RepModelo"), r.ETABSModelPath);
            Fila(section, Lang.Get("CSI_RepFecha"),
                r.ImportedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"));
            Fila(section, Lang.Get("CSI_RepUnidades"), Sistema(u));

            Subtitulo(section, Lang.Get("CSI_RepResumen"));
            foreach (var (campo, valor) in Resumen(s, u, conPisos))
                Fila(section, campo + ":", valor);

            // Base reactions are the only result list rendered as a PDF table; story forces,
            // drifts and member forces appear only in the Excel output.
            if (r.BaseReactions.Count > 0)
            {
                Subtitulo(section, Lang.Get("CSI_RepHojaReacciones"));
                var tabla = section.AddTable();
                tabla.Borders.Width = 0.5;
                tabla.AddColumn("4.5cm");
                // One 4.5 cm load-case column plus five 2.5 cm columns gives six cells per row, 17
                // cm wide in total. The header array and the cell indices 0 to 5 below must match
                // this count, so Mz is not shown.
                for (int i = 0; i < 5; i++) tabla.AddColumn("2.5cm");
                var hdr = tabla.AddRow();
                hdr.Shading.Color = Colors.LightGray;
                string[] cab = { Lang.Get("CSI_RepCaso"), $"Fx ({F(u)})", $"Fy ({F(u)})",
                                 $"Fz ({F(u)})", $"Mx ({Mo(u)})", $"My ({Mo(u)})" };
                for (int i = 0; i < cab.Length; i++)
                    hdr.Cells[i].AddParagraph(cab[i]).Format.Font.Bold = true;
                // At most the first 30 reaction rows are listed.
                foreach (var b in r.BaseReactions.Take(30))
                {
                    var fila = tabla.AddRow();
                    fila.Cells[0].AddParagraph(b.LoadCase);
                    fila.Cells[1].AddParagraph(Fu(b.FxKN, u).ToString());
                    fila.Cells[2].AddParagraph(Fu(b.FyKN, u).ToString());
                    fila.Cells[3].AddParagraph(Fu(b.FzKN, u).ToString());
                    fila.Cells[4].AddParagraph(Mu(b.MxKNm, u).ToString());
                    fila.Cells[5].AddParagraph(Mu(b.MyKNm, u).ToString());
                }
            }

            // The footer stamps the local time of export, which is separate from the import time
            // shown at the top.
            var pie = section.AddParagraph($"EVVILIN · {DateTime.Now:yyyy-MM-dd HH:mm}");
            pie.Format.SpaceBefore = "1cm";
            pie.Format.Font.Size = 8;
            pie.Format.Font.Color = Colors.Gray;

            // The font resolver is registered before RenderDocument, because laying out text needs
            // font data.
            SystemFontResolver.RegisterOnce();
            var renderer = new PdfDocumentRenderer { Document = doc };
            renderer.RenderDocument();
            // RenderDocument must run first, because PdfDocument holds the rendered pages that
            // Save writes.
            renderer.PdfDocument.Save(ruta);
            RevitETABSLogger.Info($"Reporte PDF: {ruta}");
        }

        private static void Subtitulo(Section section, string texto)
        {
            var p = section.AddParagraph(texto);
            p.Format.Font.Size = 14;
            p.Format.Font.Bold = true;
            p.Format.SpaceBefore = "0.6cm";
            p.Format.SpaceAfter = "0.3cm";
        }

        /// <summary>
        /// Writes the label in bold, then a space and the value. A null value becomes empty text,
        /// so a missing model path still produces a row.
        /// </summary>
        private static void Fila(Section section, string etiqueta, string valor)
        {
            var p = section.AddParagraph();
            p.Format.Font.Size = 10;
            p.AddFormattedText(etiqueta + " ", TextFormat.Bold);
            p.AddText(valor ?? string.Empty);
        }
    }
}
