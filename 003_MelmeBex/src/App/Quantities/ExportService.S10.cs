/*
 * Turns a takeoff report into an export file and builds extra workbook sheets and a signature
 * block for MigraDoc reports. ExportarS10 casts the incoming data, derives item rows and a chapter
 * summary through MetradoReports, then picks the spreadsheet writer or the text writer from the
 * target path's extension. Both writers group rows by Rubro in first-seen order, so the row order
 * from BuildRows decides the chapter order. The carpentry and sanitary helpers each add one sheet
 * to a workbook the caller owns and saves. Every label, format and colour comes from StringTable,
 * so layout changes touch only cell positions here.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Globalization;
using MelmeBex.Models.Metrados;
using ClosedXML.Excel;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;
using App.Resources;
using Excavation;
using Addin.BrickPlacement;
using Diagnostics2;

namespace App.Quantities
{
    /// <summary>
    /// Servicio unificado de exportación.
    /// </summary>
    public partial class ExportService : IExportacionService
    {
        /// <summary>
        /// Adds a borderless three-column table for three roles after a spacer paragraph. The rows
        /// go, in order: a per-column line, the role titles, the person names, the positions and a
        /// signature label. The cell index i ties each role title to its name and position, so all
        /// three arrays must keep the same order.
        /// </summary>
        private void AddSignatureTable(MigraDoc.DocumentObjectModel.Section section, ConfiguracionExportacionDto configuracion)
        {
            // The spacer height is a string from the table, turned into a MigraDoc Unit by
            // implicit conversion; the same applies to the column widths and to SpaceBefore below.
            section.AddParagraph().Format.SpaceBefore = StringTable.GetStringSlot3134();

            Table tabla = section.AddTable();
            tabla.Borders.Width = 0;
            tabla.AddColumn(StringTable.CachedText3194());
            tabla.AddColumn(StringTable.CachedText3194());
            tabla.AddColumn(StringTable.CachedText3194());

            Row rowRoles = tabla.AddRow();
            for (int i = 0; i < 3; i++)
            {
                Paragraph p = rowRoles.Cells[i].AddParagraph(StringTable.GetString2476());
                p.Format.Alignment = ParagraphAlignment.Center;
                p.Format.SpaceBefore = StringTable.GetStringSlot3152();
            }

            Row rowHeader = tabla.AddRow();
            string[] roleNames = { StringTable.LazyText8499(), StringTable.LazyText8500(), StringTable.LazyText8501() };
            for (int i = 0; i < 3; i++)
            {
                Paragraph p = rowHeader.Cells[i].AddParagraph(roleNames[i]);
                p.Format.Font.Bold = true;
                p.Format.Font.Size = 9;
                p.Format.Alignment = ParagraphAlignment.Center;
            }

            Row rowNames = tabla.AddRow();
            // A null name falls back to a string-table value. Any blank result then prints a
            // placeholder in regular weight, while a real name is bold.
            string[] userNames = { configuracion.ElaboradoPor ?? StringTable.DecodedString195(), configuracion.Revisado ?? StringTable.DecodedString195(), configuracion.Aprobado ?? StringTable.DecodedString195() };
            for (int i = 0; i < 3; i++)
            {
                Paragraph p = rowNames.Cells[i].AddParagraph(string.IsNullOrWhiteSpace(userNames[i]) ? StringTable.LazyText8502() : userNames[i]);
                p.Format.Font.Size = 9;
                p.Format.Font.Bold = !string.IsNullOrWhiteSpace(userNames[i]);
                p.Format.Alignment = ParagraphAlignment.Center;
            }

            Row rowCargo = tabla.AddRow();
            string[] cargos = { configuracion.CargoElaborado ?? StringTable.DecodedString195(), configuracion.CargoRevisado ?? StringTable.DecodedString195(), configuracion.CargoAprobado ?? StringTable.DecodedString195() };
            for (int i = 0; i < 3; i++)
            {
                // A blank position prints its own placeholder. A non-blank one gets a prefix, so
                // "Ingeniero" becomes prefix + "Ingeniero".
                Paragraph p = rowCargo.Cells[i].AddParagraph(string.IsNullOrWhiteSpace(cargos[i]) ? StringTable.LazyText8504() : StringTable.LazyText8503() + cargos[i]);
                p.Format.Font.Size = 8;
                p.Format.Alignment = ParagraphAlignment.Center;
            }

            Row rowSignature = tabla.AddRow();
            for (int i = 0; i < 3; i++)
            {
                Paragraph p = rowSignature.Cells[i].AddParagraph(StringTable.LazyText8505());
                p.Format.Font.Size = 8;
                p.Format.Alignment = ParagraphAlignment.Center;
                p.Format.SpaceBefore = StringTable.GetStringSlot3122();
            }
        }

        /// <summary>
        /// Never throws. Any failure leaves Exitoso false, copies the exception message into
        /// Mensaje and Errores, and logs it. On success, the message and log report the number of
        /// item rows written, not the number of summary lines.
        /// </summary>
        public ResultadoOperacionDto ExportarS10(ConfiguracionExportacionDto configuracion, object computoData)
        {
            var resultado = new ResultadoOperacionDto { Exitoso = false };
            try
            {
                AppLogger.LogInfo(StringTable.LazyText8506() + configuracion.RutaArchivo);
                
                // Data that is null or of another type is replaced by an empty report rather than
                // rejected. The export then still runs and writes only headers and footers.
                var data = computoData as TakeoffReport ?? new TakeoffReport();

                var computoSanitario = MetradoReports.BuildRows(data);
                var tuberiasPlanas = MetradoReports.BuildSummary(data);

                // The extension test ignores case. Every path that does not match, including one
                // with no extension, gets the text format.
                if (string.Equals(Path.GetExtension(configuracion.RutaArchivo), StringTable.GetString2380(), StringComparison.OrdinalIgnoreCase))
                    WriteExcelReport(configuracion, computoSanitario, tuberiasPlanas);
                else
                    WriteTextReport(configuracion, computoSanitario, tuberiasPlanas);

                resultado.Exitoso = true;
                resultado.Mensaje = string.Format(StringTable.LazyText8507(), computoSanitario.Count);
                resultado.RutaArchivo = configuracion.RutaArchivo;

                AppLogger.LogInfo(string.Format(StringTable.LazyText8508(), configuracion.RutaArchivo, computoSanitario.Count));
            }
            catch (Exception ex)
            {
                resultado.Mensaje = StringTable.LazyText8509() + ex.Message;
                resultado.Errores.Add(ex.Message);
                AppLogger.LogException(ex, StringTable.LazyText8510());
            }

            return resultado;
        }

        /// <summary>
        /// Tries code page 1252 first. If the runtime cannot supply it, the failure is logged and
        /// the text is written as UTF-8 with a byte-order mark, so the file is still produced.
        /// </summary>
        private static Encoding GetTextEncoding()
        {
            try { return Encoding.GetEncoding(1252); }
            catch (Exception ex) { ErrorLogger.LogException(StringTable.DecodedString266(), StringTable.LazyText8511(), ex); }
            return new UTF8Encoding(true);
        }

        private static void WriteTextReport(ConfiguracionExportacionDto configuracion, List<TakeoffItem> computoSanitario, List<ChapterSummary> tuberiasPlanas)
        {
            var culture = CultureInfo.InvariantCulture;
            // Opens with append false, so an existing file at the path is overwritten. The using
            // declaration closes and flushes it when the method returns.
            using var writer = new StreamWriter(configuracion.RutaArchivo, false, GetTextEncoding());
            
            writer.WriteLine(StringTable.LazyText8512()); 
            writer.WriteLine(StringTable.LazyText8513() + configuracion.NombreProyecto);
            writer.WriteLine(StringTable.LazyText8514() + configuracion.Cliente);
            writer.WriteLine(string.Format(StringTable.LazyText8515(), configuracion.Fecha));
            writer.WriteLine(StringTable.LazyText8516() + configuracion.ElaboradoPor);
            writer.WriteLine(StringTable.LazyText8517() + configuracion.VersionS10);
            writer.WriteLine(StringTable.LazyText8518());
            writer.WriteLine();

            writer.WriteLine(StringTable.LazyText8519());
            writer.WriteLine(StringTable.LazyText8520());

            // GroupBy keeps the order in which each Rubro first appears. Items of one Rubro
            // separated by other rows are still written together under one heading.
            foreach (var grupo in computoSanitario.GroupBy(c => c.Capitulo))
            {
                writer.WriteLine();
                writer.WriteLine(StringTable.LazyText8521() + grupo.Key);
                // Each item becomes one line joined by a string-table separator. Metrado uses a
                // string-table number format and the invariant culture, so the decimal mark does
                // not follow the machine's regional settings.
                foreach (var partida in grupo)
                    writer.WriteLine(string.Join(StringTable.LazyText8522(),
                        partida.Codigo, partida.Descripcion, partida.Unidad,
                        partida.Metrado.ToString(StringTable.LazyText8523(), culture), partida.Nivel, partida.Elementos.ToString(culture)));

                // After a chapter's items, one subtotal line is written per unit within that
                // chapter. For example, items of 2.5 and 1.5 m and 4 und give subtotals of 4 m
                // and 4 und, each naming the chapter and the unit.
                foreach (var subgrupo in grupo.GroupBy(c => c.Unidad))
                    writer.WriteLine(StringTable.LazyText8524() + grupo.Key + StringTable.DecodedString180() + subgrupo.Sum(c => c.Metrado).ToString(StringTable.LazyText8523(), culture) + StringTable.DecodedString199() + subgrupo.Key);
            }

            writer.WriteLine();
            // This line is written even when the summary is empty; only the summary heading and
            // its lines depend on the count.
            writer.WriteLine(StringTable.LazyText8525());
            if (tuberiasPlanas.Count > 0)
            {
                writer.WriteLine();
                writer.WriteLine(StringTable.LazyText8526());
                foreach (var t in tuberiasPlanas)
                    writer.WriteLine(string.Format(StringTable.LazyText8527(), t.Capitulo, t.Tipo, t.Elementos));
            }

            writer.WriteLine();
            // The generation stamp uses local time at export, not configuracion.Fecha.
            writer.WriteLine(string.Format(StringTable.LazyText8528(), DateTime.Now));
        }

        /// <summary>
        /// Lays out a title in row 1 merged across seven columns, project and date in row 2, and
        /// column headers in row 4. Data starts at row 5, and each chapter heading row is followed
        /// by its items.
        /// </summary>
        private static void WriteExcelReport(ConfiguracionExportacionDto configuracion, List<TakeoffItem> computoSanitario, List<ChapterSummary> tuberiasPlanas)
        {
            using var wb = new XLWorkbook();
            var ws = wb.AddWorksheet(StringTable.LazyText8529());

            ws.Cell(1, 1).Value = StringTable.LazyText8530();
            ws.Range(1, 1, 1, 7).Merge().Style
                .Font.SetBold(true).Font.SetFontSize(14)
                .Fill.SetBackgroundColor(XLColor.FromHtml(StringTable.LazyText8531()))
                .Font.SetFontColor(XLColor.White);

            ws.Cell(2, 1).Value = StringTable.LazyText8532() + configuracion.NombreProyecto;
            ws.Cell(2, 5).Value = string.Format(StringTable.LazyText8533(), configuracion.Fecha);

            var headers = new[] { StringTable.GetString2689(), StringTable.GetString2718(), StringTable.GetString2690(), StringTable.GetStringSlot2965(), StringTable.GetString2707(), StringTable.GetCachedString3793(), StringTable.LazyText8307() };
            int row = 4;
            for (int i = 0; i < headers.Length; i++) ws.Cell(row, i + 1).Value = headers[i];
            ws.Range(row, 1, row, headers.Length).Style.Font.SetBold(true)
                .Fill.SetBackgroundColor(XLColor.FromHtml(StringTable.LazyText8534()))
                .Font.SetFontColor(XLColor.White);
            row++;

            // The item counter runs on across chapters, so numbering stays continuous, for example
            // 1 to 3 in the first chapter and 4 onward in the next.
            int contadorPartidas = 1;
            foreach (var grupo in computoSanitario.GroupBy(c => c.Capitulo))
            {
                // Only column 3 holds the chapter name, but the bold fill spans all seven header
                // columns so the heading reads as a band.
                ws.Cell(row, 3).Value = grupo.Key;
                ws.Range(row, 1, row, headers.Length).Style.Font.SetBold(true).Fill.SetBackgroundColor(XLColor.FromHtml(StringTable.LazyText8535()));
                row++;

                foreach (var p in grupo)
                {
                    ws.Cell(row, 1).Value = contadorPartidas++;
                    ws.Cell(row, 2).Value = p.Codigo;
                    ws.Cell(row, 3).Value = p.Descripcion;
                    ws.Cell(row, 4).Value = p.Unidad;
                    // Values are rounded to three decimals with the default midpoint-to-even rule,
                    // so 12.34567 is stored as 12.346. The cell also gets a display format.
                    ws.Cell(row, 5).Value = Math.Round(p.Metrado, 3);
                    ws.Cell(row, 5).Style.NumberFormat.Format = StringTable.LazyText8372();
                    ws.Cell(row, 6).Value = p.Nivel;
                    ws.Cell(row, 7).Value = p.Elementos;
                    row++;
                }
            }

            if (tuberiasPlanas.Count > 0)
            {
                // Skipping two rows leaves two blank rows between the last item and the summary
                // title.
                row += 2;
                ws.Cell(row, 1).Value = StringTable.LazyText8536();
                ws.Cell(row, 1).Style.Font.SetBold(true);
                row++;
                foreach (var t in tuberiasPlanas)
                {
                    // Summary values go in columns 2, 3 and 7, under the code, description and
                    // elements headers of the item table.
                    ws.Cell(row, 2).Value = t.Capitulo;
                    ws.Cell(row, 3).Value = t.Tipo;
                    ws.Cell(row, 7).Value = t.Elementos;
                    row++;
                }
            }

            ws.Columns().AdjustToContents();
            // Freezing the first four rows keeps the title, project line and header row visible
            // while scrolling.
            ws.SheetView.FreezeRows(4);
            wb.SaveAs(configuracion.RutaArchivo);
        }

        /// <summary>
        /// Adds one sheet named by the caller, applying tabColor as the fill of the merged title.
        /// Identical pieces, with the same name, type, width and height, collapse into one row
        /// sorted by name. Length and area pass through Localizer, so the values match its unit
        /// labels in the headers.
        /// </summary>
        private void AddCarpentryWorksheet(ClosedXML.Excel.IXLWorkbook workbook, List<ElementoCarpinteria> computoCarpinteria, string sheetName, string tabColor, ConfiguracionExportacionDto config)
        {
            var ws = workbook.Worksheets.Add(sheetName);
            ws.Cell(StringTable.LazyText8289()).Value = StringTable.LazyText8537() + sheetName;
            ws.Range(StringTable.LazyText8394()).Merge().Style.Font.SetBold(true).Font.SetFontSize(14).Fill.SetBackgroundColor(XLColor.FromHtml(tabColor)).Font.SetFontColor(XLColor.White);

            int row = 3;
            var headers = new[] { StringTable.GetString2689(), StringTable.LazyText8314(), StringTable.GetStringSlot2971(), StringTable.LazyText8429(), StringTable.LazyText8538() + Localizer.DimLabel + StringTable.DecodedString399(), StringTable.LazyText8539() + Localizer.DimLabel + StringTable.DecodedString399(), StringTable.LazyText8397() + Localizer.AreaLabel + StringTable.DecodedString399(), StringTable.GetCachedString3793() };
            for (int i = 0; i < headers.Length; i++) ws.Cell(row, i + 1).Value = headers[i];
            ws.Range(row, 1, row, headers.Length).Style.Font.SetBold(true).Fill.SetBackgroundColor(XLColor.LightGray).Border.SetOutsideBorder(XLBorderStyleValues.Thin);
            row++;

            int item = 1;
            var agrupados = computoCarpinteria.GroupBy(p => new { p.Nombre, p.TipoCarpinteria, p.Ancho, p.Alto });
            foreach (var grupo in agrupados.OrderBy(g => g.Key.Nombre))
            {
                // Material and level come from the first element of each group. Pieces with the
                // same key but different materials show only the first piece's material.
                var p = grupo.First(); ws.Cell(row, 1).Value = item++; ws.Cell(row, 2).Value = p.Nombre;
                ws.Cell(row, 3).Value = p.TipoCarpinteria; ws.Cell(row, 4).Value = p.Material;
                ws.Cell(row, 5).Value = Localizer.ConvertLength(p.Ancho); ws.Cell(row, 5).Style.NumberFormat.Format = StringTable.GetString2552();
                ws.Cell(row, 6).Value = Localizer.ConvertLength(p.Alto); ws.Cell(row, 6).Style.NumberFormat.Format = StringTable.GetString2552();
                // The group's area is the sum of its Metrado values, so three equal windows of 1.2
                // each show 3.6 before unit conversion.
                ws.Cell(row, 7).Value = Localizer.ConvertArea(grupo.Sum(c => c.Area));
                ws.Cell(row, 7).Style.NumberFormat.Format = StringTable.GetString2552(); ws.Cell(row, 8).Value = p.Nivel ?? StringTable.GetString1458(); row++;
            }

            row++;
            ws.Cell(row, 6).Value = StringTable.LazyText8369();
            ws.Cell(row, 6).Style.Font.SetBold(true);
            // The grand total sums every element directly, not the rounded row values. The count
            // beside it is the number of individual elements, not the number of grouped rows.
            ws.Cell(row, 7).Value = Localizer.ConvertArea(computoCarpinteria.Sum(c => c.Area));
            ws.Cell(row, 7).Style.Font.SetBold(true).NumberFormat.Format = StringTable.GetString2552();
            ws.Cell(row, 8).Value = string.Format(StringTable.LazyText8540(), computoCarpinteria.Count);
            ws.Cell(row, 8).Style.Font.SetBold(true);

            ws.Columns().AdjustToContents();
        }

        /// <summary>
        /// Splits the elements into a pipes section and a fittings section; each section appears
        /// only when it has entries. The row counter is shared, so the fittings section starts
        /// wherever the pipes section ended.
        /// </summary>
        private void AddSanitaryWorksheet(ClosedXML.Excel.IXLWorkbook workbook, List<ElementoSanitario> computoSanitario, ConfiguracionExportacionDto config)
        {
            var ws = workbook.Worksheets.Add(StringTable.LazyText8541());
            ws.Cell(StringTable.LazyText8289()).Value = StringTable.LazyText8542();
            ws.Range(StringTable.LazyText8543()).Merge().Style.Font.SetBold(true).Font.SetFontSize(14).Fill.SetBackgroundColor(XLColor.FromHtml(StringTable.LazyText8544())).Font.SetFontColor(XLColor.White);

            int row = 3;
            var tuberias = computoSanitario.Where(e => e.TipoElemento == "Tubería").ToList();
            if (tuberias.Any())
            {
                ws.Cell(row, 1).Value = StringTable.LazyText8545(); ws.Range(row, 1, row, 6).Merge().Style.Font.SetBold(true).Fill.SetBackgroundColor(XLColor.FromHtml(StringTable.LazyText8546())); row++;
                var headers = new[] { StringTable.GetString2689(), StringTable.LazyText8547(), StringTable.LazyText8429(), StringTable.LazyText8376(), StringTable.LazyText8378() + Localizer.DimLabel + StringTable.DecodedString399(), StringTable.GetCachedString3793() };
                for (int i = 0; i < headers.Length; i++) ws.Cell(row, i + 1).Value = headers[i];
                ws.Range(row, 1, row, headers.Length).Style.Font.SetBold(true).Fill.SetBackgroundColor(XLColor.LightBlue); row++;

                int item = 1;
                // Pipes are grouped by system, material and diameter, so one row holds the total
                // length of one pipe kind. The level shown is that of the group's first element.
                var agrupados = tuberias.GroupBy(e => new { e.Sistema, e.Material, e.Diametro });
                foreach (var grupo in agrupados)
                {
                    ws.Cell(row, 1).Value = item++; ws.Cell(row, 2).Value = grupo.Key.Sistema; ws.Cell(row, 3).Value = grupo.Key.Material; ws.Cell(row, 4).Value = grupo.Key.Diametro;
                    ws.Cell(row, 5).Value = Localizer.ConvertLength(grupo.Sum(e => e.Longitud)); ws.Cell(row, 5).Style.NumberFormat.Format = StringTable.GetString2552();
                    ws.Cell(row, 6).Value = grupo.First().Nivel ?? StringTable.GetString1458(); row++;
                }

                row++; ws.Cell(row, 4).Value = StringTable.LazyText8369(); ws.Cell(row, 4).Style.Font.SetBold(true);
                ws.Cell(row, 5).Value = Localizer.ConvertLength(tuberias.Sum(e => e.Longitud)); ws.Cell(row, 5).Style.Font.SetBold(true).NumberFormat.Format = StringTable.GetString2552();
                // Advancing two rows leaves one blank row between the pipe total and the next
                // section.
                row += 2;
            }

            // Accessories and terminals share one table. Items of both categories with the same
            // name, brand and model merge into one row.
            var accesorios = computoSanitario.Where(e => e.TipoElemento == "Accesorio" || e.TipoElemento == "Aparato").ToList();
            if (accesorios.Any())
            {
                ws.Cell(row, 1).Value = StringTable.GetString1433(); ws.Range(row, 1, row, 6).Merge().Style.Font.SetBold(true).Fill.SetBackgroundColor(XLColor.FromHtml(StringTable.LazyText8546())); row++;
                string[] headers = { StringTable.GetString2689(), StringTable.GetStringSlot2971(), StringTable.LazyText8548(), StringTable.LazyText8549(), StringTable.GetString2721(), StringTable.GetCachedString3793() };
                for (int i = 0; i < headers.Length; i++) ws.Cell(row, i + 1).Value = headers[i];
                ws.Range(row, 1, row, headers.Length).Style.Font.SetBold(true).Fill.SetBackgroundColor(XLColor.LightBlue); row++;

                int item = 1;
                var agrupados = accesorios.GroupBy(e => new { e.Nombre, e.Marca, e.Modelo });
                foreach (var grupo in agrupados)
                {
                    // A null brand or model is part of the grouping key as null and only prints a
                    // string-table placeholder.
                    ws.Cell(row, 1).Value = item++; ws.Cell(row, 2).Value = grupo.Key.Nombre; ws.Cell(row, 3).Value = grupo.Key.Marca ?? StringTable.LazyText8550(); ws.Cell(row, 4).Value = grupo.Key.Modelo ?? StringTable.LazyText8550();
                    // Fittings are summed by Cantidad rather than Metrado, and this section has no
                    // total row.
                    ws.Cell(row, 5).Value = grupo.Sum(e => e.Cantidad); ws.Cell(row, 6).Value = grupo.First().Nivel ?? StringTable.GetString1458(); row++;
                }
            }
            ws.Columns().AdjustToContents();
        }
    }
}
