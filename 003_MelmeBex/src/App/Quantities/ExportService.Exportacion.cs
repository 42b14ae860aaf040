/*
 * Writes takeoff quantities to Excel and PDF. Five AddFlooringSheet overloads, chosen by element
 * type, each add one worksheet: formwork, masonry, plastering, painting or floors. Every sheet has
 * the same layout: a merged colored title in row 1, headers in row 3, one row per element from row
 * 4, and a TOTAL row whose SUM formulas span the data rows. Measured values pass through Localizer
 * conversions before they are written, so the cells and their totals are in the region's display
 * units. ExportarPdf defines the styles first, then adds the cover, project info, summary,
 * selected trade tables, quality page and signature in that order before rendering and saving.
 */
using Addin.BrickPlacement;
using App.Resources;
using ClosedXML.Excel;
using MelmeBex.Models.Metrados;
using MelmeBex.Models.Metrados.Regional;
using ContractDocuments;
using Excavation;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;
using MigraDoc.Rendering;
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.Quantities
{
    // ==========================================
    // Interfaz Pública
    // ==========================================
    public partial class ExportService : MelmeBex.Models.Metrados.IExportacionService
    {
        // Métodos Privados para Excel (Sheets)
        private void AddFlooringSheet(IXLWorkbook workbook, IEnumerable<ElementoEncofrado> cartillas, ConfiguracionExportacionDto config)
        {
            // Sheet names must be unique within a workbook, so this overload can run at most once
            // per workbook.
            var ws = workbook.Worksheets.Add("Encofrado");
            // Titulo
            ws.Cell(1, 1).Value = "Metrado de Encofrados";
            // The merge spans A to H to match the eight header columns below.
            ws.Range("A1:H1").Merge().Style.Font.SetBold().Font.SetFontSize(14).Fill.SetBackgroundColor(XLColor.FromHtml("#fd7e14")).Font.SetFontColor(XLColor.White);

            int fila = 3;
            // Headers for measured columns append the region's area or length label, so each
            // caption matches the converted values written under it.
            var cabeceras = new[] { "ID", "Estructura", StringTable.LazyText8314(), "Tipo Encofrado", "Área " + Localizer.AreaLabel + StringTable.DecodedString399(), "Perímetro " + Localizer.DimLabel + StringTable.DecodedString399(), "Altura " + Localizer.DimLabel + StringTable.DecodedString399(), "Nivel" };
            for (int i = 0; i < cabeceras.Length; i++)
                ws.Cell(fila, i + 1).Value = cabeceras[i];
            ws.Range(fila, 1, fila, cabeceras.Length).Style.Font.SetBold().Fill.SetBackgroundColor(XLColor.FromHtml("#FFF3CD")).Border.SetOutsideBorder(XLBorderStyleValues.Thin);

            // Data starts at row 4, with row 2 blank and row 3 holding the header. The SUM
            // formulas below depend on this start row.
            fila++;
            foreach (var c in cartillas)
            {
                ws.Cell(fila, 1).Value = c.ElementId;
                ws.Cell(fila, 2).Value = c.TipoEstructura;
                ws.Cell(fila, 3).Value = c.Nombre;
                ws.Cell(fila, 4).Value = c.TipoEncofrado;
                // Area, perimeter and height are converted to display units before writing, so the
                // column total is also in display units.
                ws.Cell(fila, 5).Value = Localizer.ConvertArea(c.AreaEncofrado);
                ws.Cell(fila, 6).Value = Localizer.ConvertLength(c.Perimetro);
                ws.Cell(fila, 7).Value = Localizer.ConvertLength(c.Altura);
                ws.Cell(fila, 8).Value = c.Nivel;
                fila++;
            }

            // Totales
            int fTotal = fila;
            ws.Cell(fTotal, 4).Value = "TOTAL";
            // After the loop, fila points one past the last data row. With three elements, data
            // fills rows 4–6, fila is 7, and row 7 gets SUM(E4:E6). Only area is totalled here.
            ws.Cell(fTotal, 5).FormulaA1 = $"SUM(E4:E{fila - 1})";
            ws.Range(fTotal, 4, fTotal, 8).Style.Font.SetBold();

            // The range runs to fila, so the two-decimal format also covers the total row in
            // column E.
            ws.Range(4, 5, fila, 7).Style.NumberFormat.Format = "0.00";
            ws.Columns().AdjustToContents();
        }

        private void AddFlooringSheet(IXLWorkbook workbook, IEnumerable<ElementoAlbanileria> partidas, ConfiguracionExportacionDto config)
        {
            // Same layout as the formwork sheet but with ten columns, hence the A1:J1 merge and
            // the header range ending at column 10.
            var ws = workbook.Worksheets.Add("Albañileria");
            ws.Cell(1, 1).Value = "Metrado de Albañileria";
            ws.Range("A1:J1").Merge().Style.Font.SetBold().Font.SetFontSize(14).Fill.SetBackgroundColor(XLColor.FromHtml("#BDC3C7")).Font.SetFontColor(XLColor.White);

            int fila = 3;
            var cabeceras = new[] {"ID", "Muro", "Ladrillo", "Aparejo", "Area " + Localizer.AreaLabel + StringTable.DecodedString399(),
                                   "Cant. Lad", "Vol. Mort " + Localizer.VolumeLabel + StringTable.DecodedString399(), "Longitud " + Localizer.DimLabel + StringTable.DecodedString399(), "Altura " + Localizer.DimLabel + StringTable.DecodedString399(), "Nivel" };
            for (int i = 0; i < cabeceras.Length; i++)
                ws.Cell(fila, i + 1).Value = cabeceras[i];
            ws.Range(fila, 1, fila, 10).Style.Font.SetBold().Fill.SetBackgroundColor(XLColor.FromHtml("#ECF0F1")).Border.SetOutsideBorder(XLBorderStyleValues.Thin);

            fila++;
            foreach (var p in partidas)
            {
                ws.Cell(fila, 1).Value = p.ElementId;
                ws.Cell(fila, 2).Value = p.TipoMuro;
                ws.Cell(fila, 3).Value = p.TipoLadrillo;
                ws.Cell(fila, 4).Value = p.Aparejo;
                ws.Cell(fila, 5).Value = Localizer.ConvertArea(p.Area);
                // The brick count is written as stored, with no unit conversion.
                ws.Cell(fila, 6).Value = p.CantidadLadrillos;
                ws.Cell(fila, 7).Value = Localizer.ConvertVolume(p.VolumenMortero);
                ws.Cell(fila, 8).Value = Localizer.ConvertLength(p.Longitud);
                ws.Cell(fila, 9).Value = Localizer.ConvertLength(p.Altura);
                ws.Cell(fila, 10).Value = p.Nivel;
                fila++;
            }

            int fTotal = fila;
            ws.Cell(fTotal, 4).Value = "TOTAL";
            // Area, brick count and mortar volume each get a total. With two walls in rows 4–5,
            // row 6 gets SUM(E4:E5), SUM(F4:F5) and SUM(G4:G5).
            ws.Cell(fTotal, 5).FormulaA1 = $"SUM(E4:E{fila - 1})";
            ws.Cell(fTotal, 6).FormulaA1 = $"SUM(F4:F{fila - 1})";
            ws.Cell(fTotal, 7).FormulaA1 = $"SUM(G4:G{fila - 1})";
            ws.Range(fTotal, 4, fTotal, 10).Style.Font.SetBold();

            ws.Range(4, 5, fila, 5).Style.NumberFormat.Format = "0.00";
            ws.Range(4, 6, fila, 6).Style.NumberFormat.Format = "0";
            ws.Range(4, 7, fila, 9).Style.NumberFormat.Format = "0.00";

            ws.Columns().AdjustToContents();
        }

        private void AddFlooringSheet(IXLWorkbook workbook, IEnumerable<ElementoTarrajeo> partidas, ConfiguracionExportacionDto config)
        {
            // Plastering sheet with eight columns; no number format is set on any column, so the
            // cells keep the default format.
            var ws = workbook.Worksheets.Add("Tarrajeos");
            ws.Cell(1, 1).Value = "Metrado de Tarrajeos";
            ws.Range("A1:H1").Merge().Style.Font.SetBold().Font.SetFontSize(14).Fill.SetBackgroundColor(XLColor.FromHtml("#1ABC9C")).Font.SetFontColor(XLColor.White);

            int fila = 3;
            var cabeceras = new[] {"ID", "Tipo", "Superficie", "Area " + Localizer.AreaLabel + StringTable.DecodedString399(), "Espesor " + Localizer.ThicknessLabel + StringTable.DecodedString399(),
                                   "Vol. Mort " + Localizer.VolumeLabel + StringTable.DecodedString399(), "Nivel", "Partida S10" };
            for (int i = 0; i < cabeceras.Length; i++)
                ws.Cell(fila, i + 1).Value = cabeceras[i];
            // Unlike the formwork and masonry headers, this header row gets a fill but no outside
            // border.
            ws.Range(fila, 1, fila, 8).Style.Font.SetBold().Fill.SetBackgroundColor(XLColor.FromHtml("#D5F5E3"));

            fila++;
            foreach (var p in partidas)
            {
                ws.Cell(fila, 1).Value = p.ElementId;
                ws.Cell(fila, 2).Value = p.TipoTarrajeo;
                ws.Cell(fila, 3).Value = p.Superficie;
                ws.Cell(fila, 4).Value = Localizer.ConvertArea(p.Area);
                // Thickness goes through its own conversion, separate from length, and its header
                // uses the matching thickness label.
                ws.Cell(fila, 5).Value = Localizer.ConvertThickness(p.EspesorCm);
                ws.Cell(fila, 6).Value = Localizer.ConvertVolume(p.VolumenMortero);
                ws.Cell(fila, 7).Value = p.Nivel;
                ws.Cell(fila, 8).Value = p.PartidaS10;
                fila++;
            }

            int fTotal = fila;
            // TOTAL sits in column C because the first summed column is D. Area (D) and mortar
            // volume (F) are totalled; thickness in E is not.
            ws.Cell(fTotal, 3).Value = "TOTAL";
            ws.Cell(fTotal, 4).FormulaA1 = $"SUM(D4:D{fila - 1})";
            ws.Cell(fTotal, 6).FormulaA1 = $"SUM(F4:F{fila - 1})";
            ws.Range(fTotal, 3, fTotal, 8).Style.Font.SetBold();

            ws.Columns().AdjustToContents();
        }

        private void AddFlooringSheet(IXLWorkbook workbook, IEnumerable<ElementoPintura> partidas, ConfiguracionExportacionDto config)
        {
            // Painting sheet with the same eight-column layout; TOTAL again goes in column C
            // because the sums start at column D.
            var ws = workbook.Worksheets.Add("Pinturas");
            ws.Cell(1, 1).Value = "Metrado de Pinturas";
            ws.Range("A1:H1").Merge().Style.Font.SetBold().Font.SetFontSize(14).Fill.SetBackgroundColor(XLColor.FromHtml("#E74C3C")).Font.SetFontColor(XLColor.White);

            int fila = 3;
            var cabeceras = new[] {"ID", "Tipo Pintura", "Superficie", "Area " + Localizer.AreaLabel + StringTable.DecodedString399(), "Nro. Manos",
                                   "Rend. " + Localizer.AreaLabel + "/Galon", "Galones", "Nivel" };
            for (int i = 0; i < cabeceras.Length; i++)
                ws.Cell(fila, i + 1).Value = cabeceras[i];
            ws.Range(fila, 1, fila, 8).Style.Font.SetBold().Fill.SetBackgroundColor(XLColor.FromHtml("#F5B7B1"));

            fila++;
            foreach (var p in partidas)
            {
                ws.Cell(fila, 1).Value = p.ElementId;
                ws.Cell(fila, 2).Value = p.TipoPintura;
                ws.Cell(fila, 3).Value = p.Superficie;
                ws.Cell(fila, 4).Value = Localizer.ConvertArea(p.Area);
                // Coat count and gallons are written as stored. Only area and yield pass through
                // the area conversion, matching the area-per-gallon yield header.
                ws.Cell(fila, 5).Value = p.NumeroManos;
                ws.Cell(fila, 6).Value = Localizer.ConvertArea(p.RendimientoM2Galon);
                ws.Cell(fila, 7).Value = p.CantidadGalones;
                ws.Cell(fila, 8).Value = p.Nivel;
                fila++;
            }

            int fTotal = fila;
            ws.Cell(fTotal, 3).Value = "TOTAL";
            ws.Cell(fTotal, 4).FormulaA1 = $"SUM(D4:D{fila - 1})";
            // Totals cover area (D) and gallons (G); coats and yield get no total.
            ws.Cell(fTotal, 7).FormulaA1 = $"SUM(G4:G{fila - 1})";
            ws.Range(fTotal, 3, fTotal, 8).Style.Font.SetBold();

            ws.Columns().AdjustToContents();
        }

        private void AddFlooringSheet(IXLWorkbook workbook, IEnumerable<ElementoPiso> partidas, ConfiguracionExportacionDto config)
        {
            // Floors and baseboards sheet; its title uses black text on the yellow fill instead of
            // white.
            var ws = workbook.Worksheets.Add("Pisos y Zócalos");
            ws.Cell(1, 1).Value = "Metrado de Pisos y Zócalos";
            ws.Range("A1:H1").Merge().Style.Font.SetBold().Font.SetFontSize(14).Fill.SetBackgroundColor(XLColor.FromHtml("#F1C40F")).Font.SetFontColor(XLColor.Black);

            int fila = 3;
            var cabeceras = new[] {"ID", "Tipo", "Material", "Formato", "Area " + Localizer.AreaLabel + StringTable.DecodedString399(),
                                   "Area c/ Desp.", "Perímetro " + Localizer.DimLabel + StringTable.DecodedString399(), "Nivel" };
            for (int i = 0; i < cabeceras.Length; i++)
                ws.Cell(fila, i + 1).Value = cabeceras[i];
            ws.Range(fila, 1, fila, 8).Style.Font.SetBold().Fill.SetBackgroundColor(XLColor.FromHtml("#FCF3CF"));

            fila++;
            foreach (var p in partidas)
            {
                ws.Cell(fila, 1).Value = p.ElementId;
                ws.Cell(fila, 2).Value = p.TipoPiso;
                ws.Cell(fila, 3).Value = p.Material;
                ws.Cell(fila, 4).Value = p.Formato;
                ws.Cell(fila, 5).Value = Localizer.ConvertArea(p.Area);
                // Plain area and area including waste both use the same area conversion, so the
                // two columns can be compared directly.
                ws.Cell(fila, 6).Value = Localizer.ConvertArea(p.AreaConDesperdicio);
                ws.Cell(fila, 7).Value = Localizer.ConvertLength(p.Perimetro);
                ws.Cell(fila, 8).Value = p.Nivel;
                fila++;
            }

            int fTotal = fila;
            ws.Cell(fTotal, 4).Value = "TOTAL";
            // Plain area (E) and area with waste (F) are totalled; perimeter is not.
            ws.Cell(fTotal, 5).FormulaA1 = $"SUM(E4:E{fila - 1})";
            ws.Cell(fTotal, 6).FormulaA1 = $"SUM(F4:F{fila - 1})";
            ws.Range(fTotal, 4, fTotal, 8).Style.Font.SetBold();

            ws.Columns().AdjustToContents();
        }

        // Métodos Privados para PDF (MigraDoc)
        public ResultadoOperacionDto ExportarPdf(ConfiguracionExportacionDto config, object datosMetrados)
        {
            // The result starts as failed. Exitoso becomes true only after the file has been
            // saved, so any exception leaves it false.
            var resultado = new ResultadoOperacionDto { Exitoso = false };
            try
            {
                AppLogger.LogInfo($"[PDF EXPORT] Iniciando exportación PDF. Archivo: {config.RutaArchivo}");
                // Font registration runs before the document is built or rendered.
                SystemFontResolver.RegisterOnce();

                var document = new Document();
                var culture = RegionProfileContext.Current.Culture;
                // Author falls back to a fixed name when no company is configured.
                document.Info.Title = StringTable.LazyText8434() + config.NombreProyecto;
                document.Info.Author = string.IsNullOrWhiteSpace(config.Empresa) ? "Evvilin" : config.Empresa;
                document.Info.Subject = StringTable.LazyText8317();

                // Styles are defined before any content is added, because later paragraphs refer
                // to 'Subtitulo' and the other styles by name.
                ApplyDocumentStyles(document);

                // The cover is added before the main section is created, so it comes before the
                // report body.
                if (config.IncluirCaratula)
                    AddCoverPage(document, config, culture);

                var section = document.AddSection();
                section.PageSetup.TopMargin = StringTable.GetStringSlot3130();
                section.PageSetup.BottomMargin = StringTable.GetStringSlot3116();
                section.PageSetup.LeftMargin = StringTable.GetStringSlot3116();
                section.PageSetup.RightMargin = StringTable.GetStringSlot3116();
                // Page numbering of the main section starts at 1.
                section.PageSetup.StartingNumber = 1;

                // Header and footer are set on this section and repeat on each of its pages.
                AddPageHeaderFooter(section, config, culture);
                AddProjectInfoTable(section, config);

                // datosMetrados is untyped. Only a TakeoffReport produces the summary and trade
                // tables; any other object, or null, still yields a PDF with the project info and
                // the optional signature.
                var metrados = datosMetrados as TakeoffReport;
                if (metrados != null)
                {
                    AddQuantitySummary(section, metrados);
                    // The per-trade table is always added for a report. Each detail table after it
                    // appears only when its trade name is listed in PartidasIncluidas and its
                    // element list exists with at least one item.
                    var totalesPorPartida = BuildPartidas(metrados);
                    AddPartidaTable(section, totalesPorPartida);
                    if (config.PartidasIncluidas.Contains("Concreto") && metrados.Concreto?.Any() == true)
                        AddConcreteElementsTable(section, metrados.Concreto, metrados.ResumenConcreto);
                    if (config.PartidasIncluidas.Contains("Acero") && metrados.Acero?.Any() == true)
                        AddSteelElementsTable(section, metrados.Acero, metrados.ResumenAcero);
                    if (config.PartidasIncluidas.Contains("Encofrado") && metrados.Encofrado?.Any() == true)
                        AddFormworkTable(section, metrados.Encofrado, metrados.ResumenEncofrado);
                    // The check uses the literal 'Albañileria' with ñ, the same spelling as the
                    // masonry sheet name.
                    if (config.PartidasIncluidas.Contains("Albañileria") && metrados.Albanileria?.Any() == true)
                        AddMasonryTable(section, metrados.Albanileria, metrados.ResumenAlbanileria);
                }

                // The quality page follows the trade tables and comes before the signature block.
                var reporte = datosMetrados as TakeoffReport;
                if (reporte != null)
                    AddQualityPage(section, reporte);

                if (config.IncluirFirma)
                    AddSignatureTable(section, config);

                // Rendering lays out the whole MigraDoc document as a PDFsharp document, which is
                // then written to the configured path. Failures here go to the catch like any
                // other error.
                var renderer = new PdfDocumentRenderer();
                renderer.Document = document;
                renderer.RenderDocument();
                renderer.PdfDocument.Save(config.RutaArchivo);

                resultado.Exitoso = true;
                resultado.Mensaje = "Exportado a PDF exitosamente";
                resultado.RutaArchivo = config.RutaArchivo;
                AppLogger.LogInfo($"[PDF EXPORT] ✅ Exportación completada: {config.RutaArchivo}");
            }
            catch (Exception ex)
            {
                // Exceptions are reported in the result instead of thrown: the message goes to
                // Mensaje and Errores and is logged, and RutaArchivo stays unset.
                resultado.Mensaje = "Error al crear PDF: " + ex.Message;
                resultado.Errores.Add(ex.Message);
                AppLogger.LogException(ex, "Exportando a PDF");
            }
            return resultado;
        }

        private void ApplyDocumentStyles(Document document)
        {
            // Normal is the base style. The three added styles derive from it, so they inherit
            // Arial and override only size, weight, color and spacing.
            var estiloNormal = document.Styles["Normal"];
            estiloNormal.Font.Name = "Arial";
            estiloNormal.Font.Size = 10;

            var estiloTitulo = document.Styles.AddStyle("Titulo", "Normal");
            estiloTitulo.Font.Size = 18;
            estiloTitulo.Font.Bold = true;
            estiloTitulo.Font.Color = Colors.DarkBlue;
            estiloTitulo.ParagraphFormat.SpaceAfter = StringTable.GetStringSlot3145();

            var estiloSubtitulo = document.Styles.AddStyle("Subtitulo", "Normal");
            estiloSubtitulo.Font.Size = 14;
            estiloSubtitulo.Font.Bold = true;
            estiloSubtitulo.ParagraphFormat.SpaceBefore = StringTable.GetStringSlot3145();
            estiloSubtitulo.ParagraphFormat.SpaceAfter = StringTable.GetStringSlot3149();

            // Its white bold text is only readable on a dark shaded row.
            var estiloTablaHeader = document.Styles.AddStyle("TablaHeader", "Normal");
            estiloTablaHeader.Font.Size = 9;
            estiloTablaHeader.Font.Bold = true;
            estiloTablaHeader.Font.Color = Colors.White;
        }

        private void AddProjectInfoTable(Section section, ConfiguracionExportacionDto config)
        {
            // holder gets its field assigned without construction and is passed by ref, so each
            // AddTableRow call works on this one local value rather than a copy.
            TableHolder holder;
            var culture = RegionProfileContext.Current.Culture;
            var perfil = RegionProfileContext.Current;

            // Without a cover page, the company name and suite line are written here so the body
            // still opens with a heading. A blank company falls back to 'EVVILIN'.
            if (!config.IncluirCaratula)
            {
                var paraEmpresa = section.AddParagraph(
                    string.IsNullOrWhiteSpace(config.Empresa) ? "EVVILIN" : config.Empresa);
                paraEmpresa.Format.Font.Size = 20;
                paraEmpresa.Format.Font.Bold = true;
                paraEmpresa.Format.Font.Color = Colors.DarkBlue;
                paraEmpresa.Format.Alignment = ParagraphAlignment.Center;
                paraEmpresa.Format.SpaceAfter = StringTable.GetStringSlot3149();

                var paraSuite = section.AddParagraph("Suite Profesional de Ingeniería Civil");
                paraSuite.Format.Font.Size = 14;
                paraSuite.Format.Alignment = ParagraphAlignment.Center;
                paraSuite.Format.SpaceAfter = StringTable.CachedText3198();
            }

            holder.tabla = section.AddTable();
            // Zero border width gives a plain two-column label/value layout.
            holder.tabla.Borders.Width = 0;
            holder.tabla.AddColumn(StringTable.LazyText8442());
            holder.tabla.AddColumn(StringTable.GetStringSlot3150());

            AddTableRow(StringTable.GetString2682(), config.NombreProyecto, ref holder);
            AddTableRow(StringTable.GetString2685(), config.CodigoProyecto, ref holder);
            AddTableRow(StringTable.GetString2683(), config.Cliente, ref holder);
            AddTableRow(StringTable.GetString2684(), config.Ubicacion, ref holder);
            AddTableRow(StringTable.LazyText8334(), config.ElaboradoPor, ref holder);
            // The date uses day/month/year with 24-hour time, formatted under the region's
            // culture.
            AddTableRow(StringTable.GetString2686(), config.Fecha.ToString("dd/MM/yyyy HH:mm", culture), ref holder);
            AddTableRow(StringTable.LazyText8339(), config.Revision, ref holder);
            // The last row joins the region name, the volume, area and mass unit labels, and the
            // currency code, so the reader knows the units behind every figure.
            AddTableRow(StringTable.LazyText8443(), $"{perfil.DisplayName} · {perfil.Units.VolumeLabel}/{perfil.Units.AreaLabel}/{perfil.Units.MassLabel} · {perfil.Currency.Code}", ref holder);

            // An empty paragraph adds spacing after the table.
            section.AddParagraph().Format.SpaceAfter = StringTable.LazyText8444();
        }

        private void AddQuantitySummary(Section section, TakeoffReport metrados)
        {
            var para = section.AddParagraph("RESUMEN GENERAL");
            para.Style = "Subtitulo";
            // Summary cards sit between the heading and the table.
            AddSummaryCards(section, metrados);

            var tabla = section.AddTable();
            tabla.Borders.Width = 0.5;
            tabla.AddColumn(StringTable.GetStringSlot3135());
            tabla.AddColumn(StringTable.GetStringSlot3129());
            tabla.AddColumn(StringTable.GetStringSlot3129());

            var header = tabla.AddRow();
            // HeadingFormat makes this row repeat at the top of each page if the table breaks
            // across pages.
            header.HeadingFormat = true;
            header.Shading.Color = Colors.DarkBlue;
            var cell0 = header.Cells[0].AddParagraph("Partida");
            // Header colors are set on each cell directly rather than through the TablaHeader
            // style.
            cell0.Format.Font.Color = Colors.White;
            cell0.Format.Font.Bold = true;
            var cell1 = header.Cells[1].AddParagraph("Cantidad");
            cell1.Format.Font.Color = Colors.White;
            cell1.Format.Font.Bold = true;
            var cell2 = header.Cells[2].AddParagraph("Unidad");
            cell2.Format.Font.Color = Colors.White;
            cell2.Format.Font.Bold = true;

            var loc = Localizer;
            // Each trade row appears only when its summary object exists, whatever
            // PartidasIncluidas says. Values are converted to display units and formatted with the
            // shared format string.
            if (metrados.ResumenConcreto != null)
            {
                var fila = tabla.AddRow();
                fila.Cells[0].AddParagraph(StringTable.LazyText8445());
                fila.Cells[1].AddParagraph(string.Format(StringTable.GetStringSlot3144(),
                    loc.ConvertVolume(metrados.ResumenConcreto.VolumenTotal)));
                fila.Cells[2].AddParagraph(loc.VolumeLabel);
            }
            if (metrados.ResumenAcero != null)
            {
                var fila = tabla.AddRow();
                fila.Cells[0].AddParagraph(StringTable.LazyText8446());
                fila.Cells[1].AddParagraph(string.Format(StringTable.GetStringSlot3144(),
                    loc.ConvertMass(metrados.ResumenAcero.PesoTotal)));
                fila.Cells[2].AddParagraph(loc.MassLabel);
            }
            if (metrados.ResumenEncofrado != null)
            {
                var fila = tabla.AddRow();
                fila.Cells[0].AddParagraph("Encofrado");
                fila.Cells[1].AddParagraph(string.Format(StringTable.GetStringSlot3144(),
                    loc.ConvertArea(metrados.ResumenEncofrado.AreaTotal)));
                fila.Cells[2].AddParagraph(loc.AreaLabel);
            }
            if (metrados.ResumenAlbanileria != null)
            {
                var fila = tabla.AddRow();
                fila.Cells[0].AddParagraph("Albañileria");
                fila.Cells[1].AddParagraph(string.Format(StringTable.GetStringSlot3144(),
                    loc.ConvertArea(metrados.ResumenAlbanileria.AreaTotal)));
                fila.Cells[2].AddParagraph(loc.AreaLabel);
            }

            section.AddParagraph().Format.SpaceAfter = StringTable.GetStringSlot3145();

            // ── Resúmenes por partida ──
            var rc = metrados.ResumenConcreto;
            // The chart is drawn only when a concrete summary exists. It gets five labelled values
            // from that summary and the display volume label.
            if (rc != null)
            {
                var dic = new List<(string, double)> {
            (StringTable.GetCachedString837(), loc.ConvertVolume(rc.VolumenColumnas)),
            (StringTable.GetCachedString838(), loc.ConvertVolume(rc.VolumenVigas)),
            (StringTable.GetCachedString840(), loc.ConvertVolume(rc.VolumenLosas)),
            (StringTable.LazyText8348(), loc.ConvertVolume(rc.VolumenPlacas)),
            (StringTable.LazyText8349(), loc.ConvertVolume(rc.VolumenZapatas)) };
                AddBarChart(section, StringTable.LazyText8447() + loc.VolumeLabel + StringTable.DecodedString399(), dic, loc.VolumeLabel);
            }
            // The level summary table runs for every report, with or without a concrete summary,
            // and a spacer paragraph follows it.
            AddLevelSummaryTable(section, metrados);
            section.AddParagraph().Format.SpaceAfter = StringTable.CachedText3198();
        }
    }
}
