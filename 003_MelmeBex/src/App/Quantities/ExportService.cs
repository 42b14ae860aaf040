/*
 * Builds an Excel workbook from a takeoff result, saves it to the configured path and reports
 * success or failure in a ResultadoOperacionDto. ExportarExcel sets the document properties first
 * and then writes the summary if it is requested. It adds one sheet for each selected trade whose
 * collection has items, followed by a quality sheet. Page setup runs only after every sheet
 * exists, so it reaches all of them, and the workbook is saved after that. Any exception raised
 * while building or saving is caught and returned as a failed result rather than thrown to the
 * caller.
 */
using System;
using System.Linq;
using Addin.BrickPlacement;
using App.Resources;
using ClosedXML.Excel;
using MelmeBex.Models.Metrados;
using MelmeBex.Models.Metrados.Regional;
using Diagnostics2;
using Excavation;

namespace App.Quantities
{
    public partial class ExportService : IExportacionService
    {
        private const string Base64Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";

        private static RegionProfileAdapter Localizer => new RegionProfileAdapter(RegionProfileContext.Current);

        public ResultadoOperacionDto ExportarExcel(
            ConfiguracionExportacionDto config,
            object resultado)
        {
            // The result starts as failed and becomes successful only after SaveAs returns, so
            // every exception path leaves Exitoso false.
            var res = new ResultadoOperacionDto { Exitoso = false };
            try
            {
                AppLogger.LogInfo(StringTable.LazyText8278() + config.RutaArchivo);

                using (var workbook = new XLWorkbook())
                {
                    SetWorkbookProperties(workbook, config);

                    // The summary is written from the untyped result before the type check, so it
                    // can appear even when the result is not a TakeoffReport.
                    if (config.IncluirResumen)
                        WriteSummarySheet(workbook, config, resultado);

                    // Only a TakeoffReport yields trade sheets, and each trade needs both its key
                    // in PartidasIncluidas and a non-null, non-empty collection. For example, a
                    // selected trade whose list is empty adds no sheet.
                    if (resultado is TakeoffReport rc)
                    {
                        // Concrete, steel, formwork and masonry all go through AddFlooringSheet
                        // with the same config. Each call passes only its own collection.
                        if (config.PartidasIncluidas.Contains(StringTable.GetStringSlot2942()) &&
                            rc.Concreto?.Any() == true)
                            ExportarConcreto(workbook, rc.Concreto, config);

                        if (config.PartidasIncluidas.Contains(StringTable.GetCachedString843()) &&
                            rc.Acero?.Any() == true)
                            ExportarAcero(workbook, rc.Acero, config);

                        if (config.PartidasIncluidas.Contains(StringTable.CachedText3346()) &&
                            rc.Encofrado?.Any() == true)
                            AddFlooringSheet(workbook, rc.Encofrado, config);

                        if (config.PartidasIncluidas.Contains(StringTable.GetStringSlot2937()) &&
                            rc.Albanileria?.Any() == true)
                            AddFlooringSheet(workbook, rc.Albanileria, config);

                        // One selection key covers three collections here, so selecting it can add
                        // up to three sheets. Each sheet is added only if its collection has
                        // items.
                        if (config.PartidasIncluidas.Contains(StringTable.DecodedString259()))
                        {
                            if (rc.Tarrajeo?.Any() == true)
                                AddFlooringSheet(workbook, rc.Tarrajeo, config);
                            if (rc.Pintura?.Any() == true)
                                AddFlooringSheet(workbook, rc.Pintura, config);
                            if (rc.Pisos?.Any() == true)
                                AddFlooringSheet(workbook, rc.Pisos, config);
                        }

                        // Each carpentry collection is passed with its own pair of table texts, so
                        // one shared method can write all three sheets.
                        if (config.PartidasIncluidas.Contains(StringTable.LazyText8279()))
                        {
                            if (rc.Puertas?.Any() == true)
                                AddCarpentryWorksheet(workbook, rc.Puertas, StringTable.GetString1423(), StringTable.LazyText8280(), config);
                            if (rc.Ventanas?.Any() == true)
                                AddCarpentryWorksheet(workbook, rc.Ventanas, StringTable.GetString1425(), StringTable.LazyText8281(), config);
                            if (rc.Muebles?.Any() == true)
                                AddCarpentryWorksheet(workbook, rc.Muebles, StringTable.GetString1427(), StringTable.LazyText8282(), config);
                        }

                        // Sanitary and electrical items share one selection key and the same sheet
                        // writer.
                        if (config.PartidasIncluidas.Contains(StringTable.GetString2583()))
                        {
                            if (rc.Sanitarios?.Any() == true)
                                AddSanitaryWorksheet(workbook, rc.Sanitarios, config);
                            if (rc.Electricos?.Any() == true)
                                AddSanitaryWorksheet(workbook, rc.Electricos, config);
                        }
                    }

                    // The quality sheet is tried for any TakeoffReport, whatever trades were
                    // selected. WriteQualitySheet may still skip it when there is nothing to
                    // report.
                    if (resultado is TakeoffReport rcMedidas)
                        WriteQualitySheet(workbook, rcMedidas);

                    // This must run after every sheet is added and before SaveAs, or the sheets
                    // added later would keep the default page setup.
                    foreach (var hoja in workbook.Worksheets)
                        ConfigureSheetPage(hoja, config);

                    workbook.SaveAs(config.RutaArchivo);

                    res.Exitoso = true;
                    res.Mensaje = StringTable.LazyText8283();
                    res.RutaArchivo = config.RutaArchivo;

                    AppLogger.LogInfo(StringTable.LazyText8284() + config.RutaArchivo);
                }
            }
            catch (Exception ex)
            {
                // The exception message goes both into the user message and into the error list.
                // The full exception is logged.
                res.Mensaje = StringTable.LazyText8285() + ex.Message;
                res.Errores.Add(ex.Message);
                AppLogger.LogException(ex, StringTable.LazyText8286());
            }

            return res;
        }

        /// <summary>
        /// Fills columns 1 through maxCol of the given row with the same colour text that the
        /// quality sheet uses for rows with assumptions. Measured items are left untouched.
        /// </summary>
        private static void ShadeUnmeasuredRow(IXLWorksheet ws, int fila, int maxCol, ElementoBase item)
        {
            if (item.EsMedido) return;
            ws.Range(fila, 1, fila, maxCol).Style.Fill.SetBackgroundColor(XLColor.FromHtml(StringTable.LazyText8287()));
        }

        private void WriteQualitySheet(IXLWorkbook wb, TakeoffReport rc)
        {
            // When the quality total is zero, no quality sheet is created at all.
            if (rc.Calidad.Total == 0) return;

            // The writer is passed by ref to the row helpers, so any change they make to its row
            // cursor carries over to the direct cell writes below.
            SheetWriter sheet = default;
            sheet.ws = wb.Worksheets.Add(StringTable.LazyText8288());
            sheet.ws.Cell(StringTable.LazyText8289()).Value = StringTable.LazyText8290();
            sheet.ws.Range(StringTable.LazyText8291()).Merge().Style.Font.SetBold(true).Font.SetFontSize(14).Fill.SetBackgroundColor(XLColor.FromHtml(StringTable.LazyText8292())).Font.SetFontColor(XLColor.White);

            // The summary lines start at row 3, below the title cell and its merged, coloured
            // range.
            sheet.fila = 3;
            WriteSheetRow(StringTable.LookupString1622(), rc.NombreProyecto, ref sheet);
            WriteSheetRow(StringTable.LazyText8293(), rc.FechaExportacion.ToString(StringTable.LazyText8294()), ref sheet);
            // Extraction time is rounded to one decimal of seconds, so 12.34 s is written as 12.3.
            WriteSheetValue(StringTable.LazyText8295(), Math.Round(rc.TiempoExtraccion.TotalSeconds, 1), ref sheet);
            WriteSheetValue(StringTable.LazyText8296(), rc.TotalElementos, ref sheet);
            WriteSheetValue(StringTable.LazyText8297(), rc.Calidad.DesdeModelo, ref sheet);
            WriteSheetValue(StringTable.LazyText8298(), rc.Calidad.Supuestos, ref sheet);
            WriteSheetValue(StringTable.LazyText8299(), rc.Calidad.SinMedida, ref sheet);
            WriteSheetValue(StringTable.LazyText8300(), Math.Round(rc.Calidad.PorcentajeReal, 1), ref sheet);
            WriteSheetValue(StringTable.LazyText8301(), rc.VinculosLeidos, ref sheet);
            WriteSheetValue(StringTable.LazyText8302(), rc.DescartadosPorOpcion, ref sheet);
            WriteSheetValue(StringTable.LazyText8303(), rc.DescartadosPorDemolicion, ref sheet);

            // Each section is preceded by an empty row, then a merged heading across five columns,
            // then a bold, bordered row of column headers.
            sheet.fila++;
            sheet.ws.Cell(sheet.fila, 1).Value = StringTable.LazyText8304();
            sheet.ws.Range(sheet.fila, 1, sheet.fila, 5).Merge().Style.Font.SetBold(true).Fill.SetBackgroundColor(XLColor.FromHtml(StringTable.LazyText8305()));
            sheet.fila++;
            string[] encsCalidad = { StringTable.LazyText8306(), StringTable.LazyText8307(), StringTable.LazyText8308(), StringTable.LazyText8309(), StringTable.LazyText8310() };
            for (int j = 0; j < encsCalidad.Length; j++)
                sheet.ws.Cell(sheet.fila, j + 1).Value = encsCalidad[j];
            sheet.ws.Range(sheet.fila, 1, sheet.fila, encsCalidad.Length).Style.Font.SetBold(true).Border.SetOutsideBorder(XLBorderStyleValues.Thin);
            sheet.fila++;

            // Chapters are listed largest first by total. Any chapter with at least one assumption
            // is shaded, which ties it to the assumption list that follows.
            foreach (var par in rc.CalidadPorCapitulo.OrderByDescending(kv => kv.Value.Total))
            {
                var dato = par.Value;
                sheet.ws.Cell(sheet.fila, 1).Value = par.Key;
                sheet.ws.Cell(sheet.fila, 2).Value = dato.Total;
                sheet.ws.Cell(sheet.fila, 3).Value = dato.DesdeModelo;
                sheet.ws.Cell(sheet.fila, 4).Value = dato.Supuestos;
                sheet.ws.Cell(sheet.fila, 5).Value = Math.Round(dato.PorcentajeReal, 1);
                if (dato.Supuestos > 0)
                    sheet.ws.Range(sheet.fila, 1, sheet.fila, 5).Style.Fill.SetBackgroundColor(XLColor.FromHtml(StringTable.LazyText8287()));
                sheet.fila++;
            }

            // Each assumption text gets its own row, merged across five columns so long text is
            // not cut off at column A.
            if (rc.Supuestos.Count > 0)
            {
                sheet.fila++;
                sheet.ws.Cell(sheet.fila, 1).Value = StringTable.LazyText8311();
                sheet.ws.Range(sheet.fila, 1, sheet.fila, 5).Merge().Style.Font.SetBold(true).Fill.SetBackgroundColor(XLColor.FromHtml(StringTable.LazyText8287()));
                sheet.fila++;
                foreach (var sup in rc.Supuestos)
                {
                    sheet.ws.Cell(sheet.fila, 1).Value = sup;
                    sheet.ws.Range(sheet.fila, 1, sheet.fila, 5).Merge();
                    sheet.fila++;
                }
            }

            // At most 500 unmeasured elements are listed. Take stops the enumeration early, so a
            // large model is not walked in full just for this list.
            var todos = rc.EnumerateElements().Where(it => !it.EsMedido).Take(500).ToList();
            if (todos.Count > 0)
            {
                sheet.fila++;
                sheet.ws.Cell(sheet.fila, 1).Value = StringTable.LazyText8312();
                sheet.ws.Range(sheet.fila, 1, sheet.fila, 5).Merge().Style.Font.SetBold(true).Fill.SetBackgroundColor(XLColor.FromHtml(StringTable.LazyText8305()));
                sheet.fila++;
                string[] encsDesmejora = { StringTable.LazyText8313(), StringTable.LazyText8314(), StringTable.GetCachedString3793(), StringTable.GetStringSlot2967(), StringTable.LazyText8315() };
                for (int j = 0; j < encsDesmejora.Length; j++)
                    sheet.ws.Cell(sheet.fila, j + 1).Value = encsDesmejora[j];
                sheet.ws.Range(sheet.fila, 1, sheet.fila, encsDesmejora.Length).Style.Font.SetBold(true).Border.SetOutsideBorder(XLBorderStyleValues.Thin);
                sheet.fila++;
                foreach (var it in todos)
                {
                    sheet.ws.Cell(sheet.fila, 1).Value = it.ElementId;
                    sheet.ws.Cell(sheet.fila, 2).Value = it.Nombre;
                    // A missing level or quality note is written as an empty cell instead of null.
                    sheet.ws.Cell(sheet.fila, 3).Value = it.Nivel ?? string.Empty;
                    sheet.ws.Cell(sheet.fila, 4).Value = it.FuenteCantidad;
                    sheet.ws.Cell(sheet.fila, 5).Value = it.NotaCalidad ?? string.Empty;
                    sheet.fila++;
                }
            }

            // Columns are auto-fitted first and then column 5 is capped at 70. An auto width of
            // 120 becomes 70, while 40 stays 40.
            sheet.ws.Columns().AdjustToContents();
            sheet.ws.Column(5).Width = Math.Min(sheet.ws.Column(5).Width, 70);
        }

        private void SetWorkbookProperties(XLWorkbook workbook, ConfiguracionExportacionDto config)
        {
            var props = workbook.Properties;
            props.Title = StringTable.LazyText8316() + config.NombreProyecto;
            // When ElaboradoPor is blank or whitespace, the author falls back to the company name.
            props.Author = string.IsNullOrWhiteSpace(config.ElaboradoPor) ? config.Empresa : config.ElaboradoPor;
            props.Company = config.Empresa;
            props.Subject = StringTable.LazyText8317();
            // The comments field combines fixed text, the company name and the display name of the
            // current region profile.
            props.Comments = StringTable.LazyText8318() + config.Empresa + StringTable.GetString442() + RegionProfileContext.Current.DisplayName;
            // When no revision is given, the status is set to a fixed table text.
            props.Status = string.IsNullOrWhiteSpace(config.Revision) ? StringTable.LazyText8319() : config.Revision;
        }

        private void ConfigureSheetPage(IXLWorksheet ws, ConfiguracionExportacionDto config)
        {
            var ps = ws.PageSetup;
            ps.PageOrientation = XLPageOrientation.Landscape;
            ps.PaperSize = XLPaperSize.A4Paper;
            // One page wide with a height of zero fits all columns onto a single page width and
            // lets the rows run onto as many pages as they need.
            ps.PagesWide = 1;
            ps.PagesTall = 0;
            ps.Margins.Top = ps.Margins.Bottom = 0.6;
            ps.Margins.Left = ps.Margins.Right = 0.5;
            ps.CenterHorizontally = true;

            // One sheet, matched by its name, keeps a nine-row header block and every other sheet
            // keeps three. The same count sets both the repeated print rows and the frozen rows.
            int freezeHeaderRow = ws.Name == StringTable.GetString2752() ? 9 : 3;
            // Each step has its own try block, so a failure to repeat rows still lets the freeze
            // run and does not abort the export. The failure is only logged.
            try { ps.SetRowsToRepeatAtTop(1, freezeHeaderRow); }
            catch (Exception ex) { ErrorLogger.LogException(StringTable.DecodedString266(), StringTable.LazyText8320(), ex); }
            try { ws.SheetView.FreezeRows(freezeHeaderRow); }
            catch (Exception ex) { ErrorLogger.LogException(StringTable.DecodedString266(), StringTable.LazyText8320(), ex); }

            // When the company is blank, a fixed table text is printed in the left header instead.
            ps.Header.Left.AddText(string.IsNullOrWhiteSpace(config.Empresa) ? StringTable.DecodedString164() : config.Empresa);
            ps.Header.Right.AddText(config.NombreProyecto ?? string.Empty);
            ps.Footer.Left.AddText(ws.Name);
            // The right footer reads the page number, then a fixed text, then the total page
            // count.
            ps.Footer.Right.AddText(XLHFPredefinedText.PageNumber);
            ps.Footer.Right.AddText(StringTable.PooledString5806(), XLHFOccurrence.AllPages);
            ps.Footer.Right.AddText(XLHFPredefinedText.NumberOfPages);
        }
    }
}
