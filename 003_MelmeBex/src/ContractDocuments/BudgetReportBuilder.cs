/*
 * Builds a cost-estimate PDF from one Presupuesto by filling a single MigraDoc section and then
 * rendering and saving it with PDFsharp. RenderBudgetPdf is the only path that does the work: it
 * stores the budget, the merged company data and a fresh Document in instance fields, defines
 * styles, sets up the page, header and footer, and then calls each block builder in a fixed order.
 * Most block builders return whether they wrote anything, so a page break follows only real
 * content. The header, footer and every block read the shared fields, so those fields must be set
 * before ConfigurePage and the builders run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Resources;
using Budgeting;
using MelmeBex.Models.Costos;
using Finishes;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Shapes;
using MigraDoc.DocumentObjectModel.Shapes.Charts;
using MigraDoc.DocumentObjectModel.Tables;
using MigraDoc.Rendering;
namespace ContractDocuments
{
    /// <summary>
    /// Holds per-render state in fields, so every call to RenderBudgetPdf rebuilds the document
    /// from scratch rather than adding to an earlier one.
    /// </summary>
    public class BudgetReportBuilder
    {
        /// <summary>
        /// Source of the stored company settings that GetEmpresaConfig merges with the per-call
        /// options.
        /// </summary>
        private readonly ConfigManager _configService;
        private readonly Budgeting.FileLogger _logger;

        /// <summary>
        /// Budget being rendered, set at the start of RenderBudgetPdf so that ConfigureHeader can
        /// print its name, code and creation date on every page.
        /// </summary>
        private Presupuesto? _presupuestoActual;
        
        /// <summary>
        /// Replaced with a new Document on every render; styles, header, footer and content are all
        /// added to this instance before it is handed to the renderer.
        /// </summary>
        private Document _document = null!;
        /// <summary>
        /// Company data after the merge of options and configuration; header, footer and cover page
        /// all read it, so it is assigned before ConfigurePage runs.
        /// </summary>
        private CompanyInfo _empresa = new CompanyInfo();

        /// <summary>
        /// Shared palette: primary shades table headers, titles and total rows, secondary marks
        /// headline totals, aviso flags estimated quantities and linea draws table borders and the
        /// footer rule.
        /// </summary>
        private readonly MigraDoc.DocumentObjectModel.Color _colorPrimario   = new MigraDoc.DocumentObjectModel.Color(31, 78, 121);
        private readonly MigraDoc.DocumentObjectModel.Color _colorSecundario = new MigraDoc.DocumentObjectModel.Color(47, 107, 79);
        private readonly MigraDoc.DocumentObjectModel.Color _colorGris       = new MigraDoc.DocumentObjectModel.Color(94, 99, 110);
        private readonly MigraDoc.DocumentObjectModel.Color _colorFondo      = new MigraDoc.DocumentObjectModel.Color(220, 230, 241);
        private readonly MigraDoc.DocumentObjectModel.Color _colorFondoSuave = new MigraDoc.DocumentObjectModel.Color(239, 244, 250);
        private readonly MigraDoc.DocumentObjectModel.Color _colorAviso      = new MigraDoc.DocumentObjectModel.Color(138, 98, 16);
        private readonly MigraDoc.DocumentObjectModel.Color _colorLinea      = new MigraDoc.DocumentObjectModel.Color(191, 206, 223);

        // === CONSTRUCTOR ===
        public BudgetReportBuilder()
        {
            _configService = new ConfigManager();
            _logger = new Budgeting.FileLogger();
            // Called in the constructor so it runs before any document from this instance is
            // rendered.
            SystemFontResolver.RegisterOnce();
        }

        // OVERLOAD SIN OPCIONES: delega usando configuración por defecto
        public void ExportBudget(Presupuesto presupuesto, string outputPath) =>
            GenerateBudgetPdf(presupuesto, outputPath);

        /// <summary>
        /// Same as RenderBudgetPdf, but the saved path it returns is discarded, so callers that
        /// need the default Desktop path should call RenderBudgetPdf or GenerateBudgetPdf instead.
        /// </summary>
        public void ExportBudgetWithOptions(Presupuesto presupuesto, string outputPath,
                                            ReportOptions options)
        {
            RenderBudgetPdf(presupuesto, outputPath, options);
        }

        /// <summary>
        /// An empty outputPath makes RenderBudgetPdf pick a Desktop file name; every option keeps
        /// the default value of a new ReportOptions.
        /// </summary>
        public string GenerateBudgetPdf(Presupuesto presupuesto, string outputPath = "") =>
            RenderBudgetPdf(presupuesto, outputPath, new ReportOptions());

        /// <summary>
        /// Returns the path actually written, which differs from outputPath only when outputPath
        /// was null or empty. Nothing is written to disk until every block has been added and the
        /// document has rendered, so an exception in any builder leaves no file behind.
        /// </summary>
        public string RenderBudgetPdf(Presupuesto presupuesto, string outputPath,
                                      ReportOptions options)
        {
            try
            {
                // Default name is Presupuesto_ followed by the budget code, an underscore and the
                // current date as yyyyMMdd, placed on the user's Desktop, so two renders of the
                // same budget on the same day overwrite the same file.
                if (string.IsNullOrEmpty(outputPath))
                {
                    outputPath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                        $"Presupuesto_{presupuesto.Codigo}_{DateTime.Now:yyyyMMdd}.pdf");
                }

                // These three assignments must come before DefineStyles and ConfigurePage: styles
                // are added to _document, and the header and footer read _presupuestoActual and
                // _empresa while they are built.
                _presupuestoActual = presupuesto;
                _empresa = GetEmpresaConfig(options);
                _document = new Document();
                _document.Info.Title = "Presupuesto " + presupuesto.Nombre;
                _document.Info.Author = _empresa.Nombre;
                _document.Info.Subject = "APU profesional";

                // Styles are registered before any paragraph uses them; the builders below refer
                // to them by name, such as "Title", "Concepto" and "TableHeader".
                DefineStyles();

                // Everything goes into this one section, so the primary header and footer set up
                // here repeat on every page of the report.
                Section section = _document.AddSection();
                ConfigurePage(section);

                // The cover page and executive summary always end with a page break when included,
                // because their builders have no empty case.
                if (options.IncluirCaratula)
                {
                    AgregarCaratula(section, presupuesto);
                    section.AddPageBreak();
                }

                if (options.IncluirResumenEjecutivo)
                {
                    AgregarResumenEjecutivo(section, presupuesto);
                    section.AddPageBreak();
                }

                // The detailed budget has no empty case, so it always ends with a page break.
                if (options.IncluirPresupuestoDetallado)
                {
                    AgregarPresupuestoDetallado(section, presupuesto);
                    section.AddPageBreak();
                }

                // Short-circuit evaluation means the builder runs only when its option is on, and
                // the page break is added only when the builder reports that it wrote content.
                if (options.IncluirAPUs && AgregarAnalisisPrecios(section, presupuesto))
                    section.AddPageBreak();

                if (options.IncluirListaInsumos && AgregarListaInsumos(section, presupuesto))
                    section.AddPageBreak();

                if (options.IncluirMetrados && AgregarResumenMetrados(section, presupuesto))
                    section.AddPageBreak();

                if (options.IncluirGraficos && AgregarGraficos(section, presupuesto))
                    section.AddPageBreak();

                if (options.IncluirCronograma && AgregarCronogramaValorizado(section, presupuesto))
                    section.AddPageBreak();

                if (options.IncluirFormulaPolinomica && AgregarFormulaPolinomica(section, presupuesto))
                    section.AddPageBreak();

                // The closing cost summary and signature block are always added, whatever the
                // options say, and are followed by no page break, so the report always ends with
                // them.
                GenerarSustentoPrecios(section, presupuesto);

                // Rendering lays out the whole document, including the page-number fields in the
                // footer, before Save writes the file.
                PdfDocumentRenderer renderer = new PdfDocumentRenderer();
                renderer.Document = _document;
                renderer.RenderDocument();
                renderer.PdfDocument.Save(outputPath);

                _logger.Info("PDF generado correctamente: " + outputPath);
                return outputPath;
            }
            catch (Exception ex)
            {
                // The failure is logged with its message and then rethrown unchanged, so callers
                // still receive the original exception and stack trace.
                _logger.Error("Error al generar PDF: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Adjusts "Normal" first, because every added style is based on it and inherits its font,
        /// size and spacing unless it overrides them. AddStyle is safe to repeat across renders
        /// only because _document is new each time.
        /// </summary>
        private void DefineStyles()
        {
            Style style = _document.Styles["Normal"];
            style.Font.Name = "Calibri";
            style.Font.Size = 10;
            style.ParagraphFormat.SpaceAfter = 6;

            // The builders reuse "Title" for every block heading and then override its size and
            // alignment per paragraph, such as 18 pt left-aligned for sections and 28 pt centered
            // for the company name.
            style = _document.Styles.AddStyle("Title", "Normal");
            style.Font.Name = "Calibri";
            style.Font.Size = 24;
            style.Font.Bold = true;
            style.Font.Color = _colorPrimario;
            style.ParagraphFormat.SpaceAfter = 12;
            style.ParagraphFormat.Alignment = ParagraphAlignment.Center;

            style = _document.Styles.AddStyle("SectionTitle", "Normal");
            style.Font.Size = 14;
            style.Font.Bold = true;
            style.Font.Color = Colors.DarkSlateGray;
            style.ParagraphFormat.SpaceBefore = 18;
            style.ParagraphFormat.SpaceAfter = 6;

            style = _document.Styles.AddStyle("PagTitulo", "Normal");
            style.Font.Size = 12;
            style.Font.Bold = true;
            style.Font.Color = _colorPrimario;
            style.ParagraphFormat.SpaceBefore = 12;
            style.ParagraphFormat.SpaceAfter = 6;
            style.ParagraphFormat.Borders.Bottom.Width = 1;
            style.ParagraphFormat.Borders.Bottom.Color = _colorPrimario;

            style = _document.Styles.AddStyle("TableHeader", "Normal");
            style.Font.Size = 9;
            style.Font.Bold = true;
            style.Font.Color = Colors.White;
            style.ParagraphFormat.Alignment = ParagraphAlignment.Center;

            style = _document.Styles.AddStyle("Concepto", "Normal");
            style.Font.Size = 9;
            style.ParagraphFormat.SpaceAfter = 2;

            style = _document.Styles.AddStyle("TituloPresupuesto", "Normal");
            style.Font.Size = 11;
            style.Font.Bold = true;
            style.Font.Color = _colorPrimario;
        }

        /// <summary>
        /// Portrait A4 with 2 cm margins on every side leaves 17 cm of text width, which is why the
        /// charts below are 17 cm wide.
        /// </summary>
        private void ConfigurePage(Section section)
        {
            section.PageSetup.PageFormat = PageFormat.A4;
            section.PageSetup.Orientation = Orientation.Portrait;
            section.PageSetup.TopMargin = Unit.FromCentimeter(2.0);
            section.PageSetup.BottomMargin = Unit.FromCentimeter(2.0);
            section.PageSetup.LeftMargin = Unit.FromCentimeter(2.0);
            section.PageSetup.RightMargin = Unit.FromCentimeter(2.0);

            ConfigureHeader(section);
            ConfigureFooter(section);
        }

        /// <summary>
        /// Two-column header: the left cell shows the logo, or the company name when the logo
        /// cannot be shown, and the right cell shows the budget name with its code and creation
        /// date.
        /// </summary>
        private void ConfigureHeader(Section section)
        {
            CompanyInfo emp = _empresa;

            HeaderFooter header = section.Headers.Primary;
            Table headerTable = header.AddTable();
            headerTable.Borders.Width = 0;

            headerTable.AddColumn(StringTable.GetStringSlot3117());
            headerTable.AddColumn(Unit.FromCentimeter(10));

            Row row = headerTable.AddRow();
            row.VerticalAlignment = VerticalAlignment.Center;

            // The logo is used only when a path is set and the file exists; a load failure is
            // logged and the company name is shown instead, so the header never ends up with an
            // empty left cell.
            bool logoAgregado = false;
            if (!string.IsNullOrWhiteSpace(emp.LogoPath) && File.Exists(emp.LogoPath))
            {
                try
                {
                    Image logo = row.Cells[0].AddImage(emp.LogoPath);
                    logo.Height = Unit.FromCentimeter(1.2);
                    logo.LockAspectRatio = true;
                    logoAgregado = true;
                }
                catch (Exception ex)
                {
                    Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString267(), "No se pudo agregar logo al header", ex);
                }
            }

            // Also reached when LogoPath is blank or points to a missing file, not only when
            // AddImage throws.
            if (!logoAgregado)
            {
                Paragraph nombre = row.Cells[0].AddParagraph(emp.Nombre);
                nombre.Format.Font.Size = 10;
                nombre.Format.Font.Bold = true;
                nombre.Format.Font.Color = _colorPrimario;
            }

            Paragraph datos = row.Cells[1].AddParagraph();
            datos.Format.Alignment = ParagraphAlignment.Right;
            datos.Format.Font.Size = 8;
            datos.Format.Font.Color = _colorGris;

            // In RenderBudgetPdf this field is always set before ConfigurePage runs, so the budget
            // details are what normally appear here.
            if (_presupuestoActual != null)
            {
                datos.AddFormattedText(_presupuestoActual.Nombre, TextFormat.Bold);
                datos.AddLineBreak();
                datos.AddText(_presupuestoActual.Codigo + "  +  " + $"{_presupuestoActual.FechaCreacion:dd/MM/yyyy}");
            }
            else
            {
                datos.AddText(emp.Nombre);
            }

            // An empty paragraph whose bottom border draws the rule under the header table.
            Paragraph linea = header.AddParagraph();
            linea.Format.SpaceBefore = StringTable.GetStringSlot3122();
            linea.Format.Borders.Bottom.Width = 1;
            linea.Format.Borders.Bottom.Color = _colorPrimario;
        }

        /// <summary>
        /// Footer has a thin top rule, then a table with the company name and generation date on
        /// the left and the page counter on the right.
        /// </summary>
        private void ConfigureFooter(Section section)
        {
            CompanyInfo emp = _empresa;

            HeaderFooter footer = section.Footers.Primary;

            Paragraph linea = footer.AddParagraph();
            linea.Format.Borders.Top.Width = 0.5;
            linea.Format.Borders.Top.Color = _colorLinea;
            linea.Format.SpaceAfter = StringTable.GetStringSlot3123();

            Table footerTable = footer.AddTable();
            footerTable.Borders.Width = 0;
            footerTable.AddColumn(Unit.FromCentimeter(12));
            footerTable.AddColumn(Unit.FromCentimeter(5));

            Row row = footerTable.AddRow();
            // DateTime.Now is read while the footer is built, so every page shows the same
            // generation date.
            Paragraph footerText = row.Cells[0].AddParagraph(emp.Nombre + " +  Generado el " + $"{DateTime.Now:dd/MM/yyyy}");
            footerText.Format.Font.Size = 7.5;
            footerText.Format.Font.Color = _colorGris;

            // AddPageField and AddNumPagesField are placeholders that the renderer fills in per
            // page, giving text such as "Pag. 3 de 12".
            Paragraph pageCount = row.Cells[1].AddParagraph();
            pageCount.Format.Alignment = ParagraphAlignment.Right;
            pageCount.Format.Font.Size = 7.5;
            pageCount.Format.Font.Color = _colorGris;
            pageCount.AddText("Pag. ");
            pageCount.AddPageField();
            pageCount.AddText(" de ");
            pageCount.AddNumPagesField();
        }

        /// <summary>
        /// Cover page: optional large logo, company name and slogan, document title and code, a
        /// label/value table of project data, and the grand total in large type. The caller adds
        /// the page break after it.
        /// </summary>
        private void AgregarCaratula(Section section, Presupuesto presupuesto)
        {
            CompanyInfo emp = _empresa;

            Paragraph espaciadoInicio = section.AddParagraph();
            espaciadoInicio.Format.SpaceBefore = StringTable.GetStringSlot3129();

            // Same guard as in the header; when the logo fails to load, the spacer after it is
            // skipped too, because it sits inside the try block.
            if (!string.IsNullOrWhiteSpace(emp.LogoPath) && File.Exists(emp.LogoPath))
            {
                try
                {
                    Paragraph logoParagraph = section.AddParagraph();
                    logoParagraph.Format.Alignment = ParagraphAlignment.Center;
                    Image logo = logoParagraph.AddImage(emp.LogoPath);
                    logo.Height = Unit.FromCentimeter(3.2);
                    logo.LockAspectRatio = true;
                    section.AddParagraph().Format.SpaceBefore = Unit.FromCentimeter(1);
                }
                catch (Exception ex)
                {
                    Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString267(), "No se pudo agregar logo a portada", ex);
                }
            }

            Paragraph empresa = section.AddParagraph(emp.Nombre);
            empresa.Style = "Title";
            empresa.Format.Font.Size = 28;

            if (!string.IsNullOrEmpty(emp.Eslogan))
            {
                Paragraph eslogan = section.AddParagraph(emp.Eslogan);
                eslogan.Format.Font.Size = 12;
                eslogan.Format.Font.Color = _colorGris;
                eslogan.Format.Alignment = ParagraphAlignment.Center;
            }

            section.AddParagraph().Format.SpaceBefore = Unit.FromCentimeter(2);

            Paragraph titulo = section.AddParagraph("PRESUPUESTO DE OBRA");
            titulo.Style = "Title";
            titulo.Format.Font.Size = 20;

            Paragraph codigo = section.AddParagraph(presupuesto.Codigo);
            codigo.Format.Font.Size = 14;
            codigo.Format.Font.Bold = true;
            codigo.Format.Alignment = ParagraphAlignment.Center;
            codigo.Format.SpaceAfter = Unit.FromCentimeter(2);

            Table table = section.AddTable();
            table.Borders.Width = 0;
            table.AddColumn(Unit.FromCentimeter(8));
            table.AddColumn(Unit.FromCentimeter(10));

            AddInfoRow(table, "Proyecto:", presupuesto.Nombre);
            AddInfoRow(table, "Cliente:", presupuesto.Cliente);
            AddInfoRow(table, "Ubicacion:", presupuesto.Ubicacion);
            AddInfoRow(table, "Fecha de emision:", presupuesto.FechaCreacion.ToString("dd/MM/yyyy"));

            if (!string.IsNullOrEmpty(presupuesto.RevitProjectName))
            {
                AddInfoRow(table, "Proyecto Revit:", presupuesto.RevitProjectName);
            }

            // A blank ProcedenciaPrecios on the budget falls back to
            // PriceSource.ProcedenciaPrecios; GenerarSustentoPrecios applies the same rule, so
            // both pages name the same price list.
            string procedencia = string.IsNullOrWhiteSpace(presupuesto.ProcedenciaPrecios)
                ? PriceSource.ProcedenciaPrecios
                : presupuesto.ProcedenciaPrecios;
            AddInfoRow(table, "Lista de precios:", procedencia);

            // Counts only estimated partidas that have a positive quantity across the whole title
            // tree; with two such partidas the row reads "2 partida(s) estimada(s)...", and with
            // none the row is left out.
            int estimados = BudgetBuilder.EnumeratePartidas(presupuesto.Titulos).Count(pr => pr.Metrado > 0 && pr.MetradoEstimado);
            if (estimados > 0)
            {
                AddInfoRow(table, "Metrados:", $"{estimados} partida(s) estimada(s) por longitud (ver ficha y facturacion)");
            }

            section.AddParagraph().Format.SpaceBefore = Unit.FromCentimeter(2);

            Paragraph totalLabel = section.AddParagraph("PRESUPUESTO TOTAL");
            totalLabel.Format.Font.Size = 12;
            totalLabel.Format.Font.Bold = true;
            totalLabel.Format.Alignment = ParagraphAlignment.Center;

            // The cover total is formatted with CurrencyService.FormatAmount, as in the closing
            // summary, while the budget tables use the StringTable.GetStringSlot3144 format.
            Paragraph totalValor = section.AddParagraph(CurrencyService.FormatAmount(presupuesto.Total));
            totalValor.Format.Font.Size = 32;
            totalValor.Format.Font.Bold = true;
            totalValor.Format.Font.Color = _colorSecundario;
            totalValor.Format.Alignment = ParagraphAlignment.Center;
        }

        /// <summary>
        /// Adds a bold label and its value as one row of a two-column table; a null value is
        /// replaced by StringTable.DecodedString195 so the value cell always gets a paragraph.
        /// </summary>
        private void AddInfoRow(Table table, string label, string value)
        {
            Row row = table.AddRow();
            row.Cells[0].AddParagraph(label).Format.Font.Bold = true;
            row.Cells[1].AddParagraph(value ?? StringTable.DecodedString195());
        }

        /// <summary>
        /// Executive summary: a table of top-level titles with their subtotals, followed by a stack
        /// of label/amount lines running from direct cost to grand total.
        /// </summary>
        private void AgregarResumenEjecutivo(Section section, Presupuesto presupuesto)
        {
            Paragraph titulo = section.AddParagraph("RESUMEN DEL PRESUPUESTO");
            titulo.Style = "Title";
            titulo.Format.Alignment = ParagraphAlignment.Left;
            titulo.Format.Font.Size = 18;

            Table table = section.AddTable();
            table.Borders.Width = 0.5;
            table.Borders.Color = Colors.LightGray;

            table.AddColumn(Unit.FromCentimeter(2));
            table.AddColumn(Unit.FromCentimeter(10));
            table.AddColumn(Unit.FromCentimeter(5));

            Row headerRow = table.AddRow();
            headerRow.Shading.Color = _colorPrimario;
            headerRow.HeadingFormat = true;

            Cell cell = headerRow.Cells[0];
            cell.AddParagraph("Item").Style = "TableHeader";

            cell = headerRow.Cells[1];
            cell.AddParagraph("Descripcion").Style = "TableHeader";

            cell = headerRow.Cells[2];
            cell.AddParagraph("Subtotal (" + CurrencyService.Codigo + ")").Style = "TableHeader";

            // Only top-level titles with a positive subtotal are listed, in the order of
            // presupuesto.Titulos; subtitles and partidas are left to the detailed budget.
            foreach (Titulo titulo1 in presupuesto.Titulos.Where(t => t.Subtotal > 0))
            {
                Row row = table.AddRow();
                row.Cells[0].AddParagraph(titulo1.Codigo).Style = "Concepto";
                row.Cells[0].Format.Font.Bold = true;
                row.Cells[1].AddParagraph(titulo1.Descripcion).Style = "Concepto";
                row.Cells[2].AddParagraph(string.Format(StringTable.GetStringSlot3144(), titulo1.Subtotal)).Style = "Concepto";
                row.Cells[2].Format.Alignment = ParagraphAlignment.Right;
            }

            section.AddParagraph().Format.SpaceBefore = StringTable.GetStringSlot3145();

            // Each line is its own borderless table made by AgregarFilaMonto. The percentage-based
            // labels insert the rate (GastosGenerales, Utilidad, IGV) into a format string and
            // show the stored amount beside it; nothing is recomputed here.
            AgregarFilaMonto(section, "COSTO DIRECTO", presupuesto.CostoDirecto);
            AgregarFilaMonto(section, string.Format(StringTable.GetStringSlot3146(), presupuesto.GastosGenerales), presupuesto.MontoGastosGenerales);
            AgregarFilaMonto(section, string.Format(StringTable.GetStringSlot3147(), presupuesto.Utilidad), presupuesto.MontoUtilidad);
            AgregarFilaMonto(section, StringTable.GetString2696(), presupuesto.Subtotal);
            AgregarFilaMonto(section, string.Format(StringTable.GetStringSlot3148(), TaxLabels.TaxLabelFor(presupuesto), presupuesto.IGV), presupuesto.MontoIGV);

            section.AddParagraph().Format.SpaceBefore = StringTable.GetStringSlot3149();

            // AgregarFilaMonto returns the amount paragraph, which lets only the grand-total
            // figure be enlarged and recolored.
            Paragraph total = AgregarFilaMonto(section, StringTable.GetString2698(), presupuesto.Total);
            total.Format.Font.Size = 14;
            total.Format.Font.Color = _colorSecundario;
        }

        /// <summary>
        /// Builds a one-row, two-column borderless table with a right-aligned bold label and a bold
        /// formatted amount, and returns the amount paragraph so the caller can restyle it.
        /// </summary>
        private Paragraph AgregarFilaMonto(Section section, string label, decimal monto)
        {
            Table table = section.AddTable();
            table.Borders.Width = 0;
            table.AddColumn(StringTable.GetStringSlot3150());
            table.AddColumn(StringTable.GetStringSlot3143());

            Row row = table.AddRow();
            row.Cells[0].AddParagraph(label).Format.Font.Bold = true;
            row.Cells[0].Format.Alignment = ParagraphAlignment.Right;

            Paragraph valor = row.Cells[1].AddParagraph(CurrencyService.FormatAmount(monto));
            valor.Format.Font.Bold = true;
            valor.Format.Alignment = ParagraphAlignment.Right;
            return valor;
        }

        /// <summary>
        /// Detailed budget: a six-column table (item, description, unit, quantity, unit price,
        /// partial) filled by walking the title tree recursively, and closed by a direct-cost row.
        /// </summary>
        private void AgregarPresupuestoDetallado(Section section, Presupuesto presupuesto)
        {
            Paragraph titulo = section.AddParagraph(StringTable.GetString2705());
            titulo.Style = "Title";
            titulo.Format.Alignment = ParagraphAlignment.Left;
            titulo.Format.Font.Size = 18;

            Table table = section.AddTable();
            table.Borders.Width = 0.5;
            table.Borders.Color = Colors.LightGray;

            table.AddColumn(Unit.FromCentimeter(2));
            table.AddColumn(StringTable.GetStringSlot3151());
            table.AddColumn(StringTable.GetStringSlot3152());
            table.AddColumn(Unit.FromCentimeter(2));
            table.AddColumn(Unit.FromCentimeter(2));
            table.AddColumn(StringTable.GetStringSlot3153());

            Row headerRow = table.AddRow();
            headerRow.Shading.Color = _colorPrimario;
            headerRow.HeadingFormat = true;

            // The header order must match the cell indexes used by AgregarFilaResumen: 0 code, 1
            // description, 2 unit, 3 quantity, 4 unit price, 5 partial.
            string[] headers = new[] { "Item", "Descripcion", StringTable.GetString2706(), StringTable.GetString2707(), StringTable.GetStringSlot3154(), "Parcial" };
            for (int i = 0; i < headers.Length; i++)
            {
                headerRow.Cells[i].AddParagraph(headers[i]).Style = "TableHeader";
            }

            // Only the top level is sorted by Orden; subtitles inside AgregarFilaResumen keep
            // their collection order.
            foreach (Titulo titulo1 in presupuesto.Titulos.OrderBy(t => t.Orden))
            {
                AgregarFilaResumen(table, titulo1, 0);
            }

            AgregarResumenEconomico(table, presupuesto);
        }

        /// <summary>
        /// Writes one shaded row for the title, then its subtitles recursively, then its own
        /// partidas, so each subtree appears directly under its title. The level sets both the
        /// shading and the indentation.
        /// </summary>
        private void AgregarFilaResumen(Table table, Titulo titulo, int nivel)
        {
            // A title with no positive subtotal is skipped together with its whole subtree,
            // because the return comes before the recursion and before its partidas.
            if (titulo.Subtotal <= 0) return;

            Row row = table.AddRow();
            // Top-level titles get the darker blue shading; every deeper level shares the lighter
            // one.
            row.Shading.Color = nivel == 0 ? new Color(230, 240, 255) : new Color(245, 250, 255);

            row.Cells[0].AddParagraph(titulo.Codigo).Format.Font.Bold = true;

            // Indentation is made of spaces, two per level: a level-0 title has none and its
            // partidas two, while a level-1 subtitle has two and its partidas four.
            string prefijo = new string(' ', nivel * 2);
            row.Cells[1].AddParagraph(prefijo + titulo.Descripcion).Format.Font.Bold = true;
            // MergeRight = 3 joins cells 1 to 4, so the title description spans the unit, quantity
            // and price columns and the subtotal sits alone in cell 5.
            row.Cells[1].MergeRight = 3;

            row.Cells[5].AddParagraph(string.Format(StringTable.GetStringSlot3144(), titulo.Subtotal));
            row.Cells[5].Format.Alignment = ParagraphAlignment.Right;
            row.Cells[5].Format.Font.Bold = true;

            foreach (Titulo subtitulo in titulo.SubTitulos)
            {
                AgregarFilaResumen(table, subtitulo, nivel + 1);
            }

            // Partidas are sorted by Codigo as a string, so "10" sorts before "9"; partidas with
            // zero or negative quantity are left out.
            foreach (Partida partida in titulo.Partidas.OrderBy(p => p.Codigo).Where(pr => pr.Metrado > 0))
            {
                Row prow = table.AddRow();
                prow.Cells[0].AddParagraph(partida.Codigo).Style = "Concepto";

                string kp = new string(' ', (nivel + 1) * 2) + partida.Descripcion;
                prow.Cells[1].AddParagraph(kp).Style = "Concepto";

                prow.Cells[2].AddParagraph(partida.Unidad).Style = "Concepto";
                prow.Cells[2].Format.Alignment = ParagraphAlignment.Center;

                // Estimated quantities use the StringTable.GetStringSlot3156 format instead of the
                // normal one and are set in the warning color and italic, so they stand apart from
                // measured values.
                Paragraph metrado = prow.Cells[3].AddParagraph(partida.MetradoEstimado
                    ? string.Format(StringTable.GetStringSlot3156(), partida.Metrado)
                    : string.Format(StringTable.GetStringSlot3144(), partida.Metrado));
                metrado.Style = "Concepto";
                metrado.Format.Alignment = ParagraphAlignment.Right;
                if (partida.MetradoEstimado)
                {
                    metrado.Format.Font.Color = _colorAviso;
                    metrado.Format.Font.Italic = true;
                }

                // PrecioUnitarioEfectivo and Total are read from the partida as they are; this
                // table does not multiply quantity by price itself.
                prow.Cells[4].AddParagraph(string.Format(StringTable.GetStringSlot3144(), partida.PrecioUnitarioEfectivo)).Style = "Concepto";
                prow.Cells[4].Format.Alignment = ParagraphAlignment.Right;

                prow.Cells[5].AddParagraph(string.Format(StringTable.GetStringSlot3144(), partida.Total)).Style = "Concepto";
                prow.Cells[5].Format.Alignment = ParagraphAlignment.Right;
            }
        }

        /// <summary>
        /// Closes the detailed budget table with a primary-color row showing CostoDirecto from the
        /// budget, not a sum of the rows printed above.
        /// </summary>
        private void AgregarResumenEconomico(Table table, Presupuesto presupuesto)
        {
            Row row1 = table.AddRow();
            row1.Shading.Color = _colorPrimario;
            
            Cell cell = row1.Cells[0];
            // MergeRight = 4 spans cells 0 to 4 of the six columns, leaving cell 5 for the amount.
            cell.MergeRight = 4;

            Paragraph label = cell.AddParagraph("COSTO DIRECTO");
            label.Format.Font.Bold = true;
            label.Format.Font.Size = 10;
            label.Format.Font.Color = Colors.White;
            label.Format.Alignment = ParagraphAlignment.Right;

            Paragraph valor = row1.Cells[5].AddParagraph(string.Format(StringTable.GetStringSlot3144(), presupuesto.CostoDirecto));
            valor.Format.Font.Bold = true;
            valor.Format.Font.Size = 10;
            valor.Format.Font.Color = Colors.White;
            valor.Format.Alignment = ParagraphAlignment.Right;
        }

        /// <summary>
        /// Returns false without writing anything when no partida has an analysis with resources,
        /// so the caller adds no page break for an empty block.
        /// </summary>
        private bool AgregarAnalisisPrecios(Section section, Presupuesto presupuesto)
        {
            // Partidas elegibles para APU: las que tienen analisis con al menos un recurso.
            List<Partida> partidasConAPU = BudgetBuilder.EnumeratePartidas(presupuesto.Titulos)
                .Where(p => p.APU != null && p.APU.Recursos.Count > 0)
                .OrderBy(p => p.Codigo)
                .ToList();

            if (partidasConAPU.Count == 0) return false;

            Paragraph titulo = section.AddParagraph(StringTable.GetString2712());
            titulo.Style = "Title";
            titulo.Format.Alignment = ParagraphAlignment.Left;
            titulo.Format.Font.Size = 18;

            foreach (Partida partida in partidasConAPU)
            {
                AgregarAPUPartida(section, partida);
            }

            return true;
        }

        /// <summary>
        /// One APU block per partida: a shaded heading with code and description, a line with unit,
        /// yield and working hours, and a six-column resource table grouped by resource type,
        /// ending with the unit price.
        /// </summary>
        private void AgregarAPUPartida(Section section, Partida partida)
        {
            AnalisisPrecioUnitario apu = partida.APU;

            Paragraph titulo = section.AddParagraph(partida.Codigo + "  ·  " + partida.Descripcion);
            titulo.Format.Font.Size = 10;
            titulo.Format.Font.Bold = true;
            titulo.Format.Font.Color = Colors.White;
            titulo.Format.Shading.Color = _colorPrimario;
            titulo.Format.SpaceBefore = StringTable.GetStringSlot3145();
            titulo.Format.LeftIndent = StringTable.GetStringSlot3123();

            // The "0.###################" format shows the yield without trailing zeros, such as
            // 25.5 → "25.5" and 8 → "8"; "0.##" prints a working day of 8 hours as "8 h".
            Paragraph resumen = section.AddParagraph(
                "Und: " + partida.Unidad +
                "       Rendimiento: " + string.Format("{0:0.###################} {1}", apu.Rendimiento, apu.UnidadRendimiento) +
                string.Format("       Jornada: {0:0.##} h", apu.JornadaHoras));
            resumen.Format.Font.Size = 8;
            resumen.Format.Shading.Color = _colorFondoSuave;
            resumen.Format.LeftIndent = StringTable.GetStringSlot3123();
            resumen.Format.SpaceAfter = StringTable.GetStringSlot3122();

            Table table = section.AddTable();
            table.Borders.Width = 0.5;
            table.Borders.Color = _colorLinea;

            table.AddColumn(StringTable.GetStringSlot3161());   // Código
            table.AddColumn(Unit.FromCentimeter(9));            // Descripción
            table.AddColumn(StringTable.GetStringSlot3152());   // Und
            table.AddColumn(StringTable.CachedText3163());      // Cuadrilla
            table.AddColumn(Unit.FromCentimeter(2.6));          // Cantidad
            table.AddColumn(StringTable.GetStringSlot3153());   // Parcial

            Row headerRow = table.AddRow();
            headerRow.Shading.Color = _colorPrimario;
            headerRow.HeadingFormat = true;

            string[] headers = new[] { "Código", "Descripción", StringTable.GetString2706(), "Cuadrilla", StringTable.GetString2721(), StringTable.GetString2709() + CurrencyService.Codigo + ")" };
            for (int i = 0; i < headers.Length; i++)
            {
                headerRow.Cells[i].AddParagraph(headers[i]).Style = "TableHeader";
            }

            // Groups are written in this fixed order, and AgregarSeccionRecursosAPU skips any
            // group with no resources, so a partida with labor and materials only shows just those
            // two groups.
            AgregarSeccionRecursosAPU(table, "MANO DE OBRA", apu.ManoObra, apu.TotalManoObra);
            AgregarSeccionRecursosAPU(table, "MATERIALES", apu.Materiales, apu.TotalMateriales);
            AgregarSeccionRecursosAPU(table, "EQUIPOS Y HERRAMIENTAS", apu.Equipos, apu.TotalEquipos);
            AgregarSeccionRecursosAPU(table, "SUBCONTRATOS", apu.Subcontratos, apu.TotalSubcontratos);

            // Precio Unitario
            Row precioRow = table.AddRow();
            precioRow.Shading.Color = _colorPrimario;

            // The unit-price row spans cells 0 to 4 for its label and shows
            // apu.PrecioUnitarioTotal in cell 5; the value comes from the analysis and is not the
            // sum of the group totals printed above it.
            Cell cell = precioRow.Cells[0];
            cell.MergeRight = 4;

            Paragraph label = cell.AddParagraph("PRECIO UNITARIO /" + partida.Unidad);
            label.Format.Font.Bold = true;
            label.Format.Font.Size = 9;
            label.Format.Font.Color = Colors.White;
            label.Format.Alignment = ParagraphAlignment.Right;

            Paragraph valor = precioRow.Cells[5].AddParagraph(string.Format(StringTable.GetStringSlot3144(), apu.PrecioUnitarioTotal));
            valor.Format.Font.Bold = true;
            valor.Format.Font.Size = 9;
            valor.Format.Font.Color = Colors.White;
            valor.Format.Alignment = ParagraphAlignment.Right;
        }

        /// <summary>
        /// Writes one resource group of an APU table: a title row spanning all six columns, one row
        /// per resource, and a subtotal row that shows the total passed in by the caller rather
        /// than a sum of these rows.
        /// </summary>
        private void AgregarSeccionRecursosAPU(Table table, string titulo, List<RecursoAPU> recursos, decimal total)
        {
            // Empty groups add no rows at all, not even their title.
            if (recursos.Count == 0) return;

            Row seccionRow = table.AddRow();
            seccionRow.Shading.Color = _colorFondo;

            Cell cell = seccionRow.Cells[0];
            // MergeRight = 5 spans all six columns so the group title runs across the whole table.
            cell.MergeRight = 5;

            Paragraph tituloSeccion = cell.AddParagraph(titulo);
            tituloSeccion.Format.Font.Bold = true;
            tituloSeccion.Format.Font.Size = 8.5;
            tituloSeccion.Format.Font.Color = _colorPrimario;

            foreach (RecursoAPU recurso in recursos)
            {
                Row recursoRow = table.AddRow();
                recursoRow.Cells[0].AddParagraph(recurso.Codigo).Style = "Concepto";
                recursoRow.Cells[1].AddParagraph(recurso.Descripcion).Style = "Concepto";
                recursoRow.Cells[2].AddParagraph(recurso.Unidad).Style = "Concepto";
                recursoRow.Cells[2].Format.Alignment = ParagraphAlignment.Center;

                recursoRow.Cells[3].AddParagraph(string.Format(StringTable.GetStringSlot3144(), recurso.Cuadrilla)).Style = "Concepto";
                recursoRow.Cells[3].Format.Alignment = ParagraphAlignment.Right;

                // Quantity uses StringTable.CachedText3165 while the money columns use
                // StringTable.GetStringSlot3144, so quantities and amounts can be shown with
                // different precision.
                recursoRow.Cells[4].AddParagraph(string.Format(StringTable.CachedText3165(), recurso.Cantidad)).Style = "Concepto";
                recursoRow.Cells[4].Format.Alignment = ParagraphAlignment.Right;

                recursoRow.Cells[5].AddParagraph(string.Format(StringTable.GetStringSlot3144(), recurso.Parcial)).Style = "Concepto";
                recursoRow.Cells[5].Format.Alignment = ParagraphAlignment.Right;
            }

            Row totalRow = table.AddRow();
            Cell cellTotal = totalRow.Cells[0];
            cellTotal.MergeRight = 4;

            Paragraph labelTotal = cellTotal.AddParagraph(StringTable.GetString433());
            labelTotal.Format.Font.Bold = true;
            labelTotal.Format.Font.Size = 8.5;
            labelTotal.Format.Alignment = ParagraphAlignment.Right;

            Paragraph valorTotal = totalRow.Cells[5].AddParagraph(string.Format(StringTable.GetStringSlot3144(), total));
            valorTotal.Format.Font.Bold = true;
            valorTotal.Format.Font.Size = 8.5;
            valorTotal.Format.Alignment = ParagraphAlignment.Right;
        }

        /// <summary>
        /// Consolidated resource list: all resources of all valued partidas merged by code, grouped
        /// by type, with a grand total. Returns false when nothing can be consolidated.
        /// </summary>
        private bool AgregarListaInsumos(Section section, Presupuesto presupuesto)
        {
            List<ResourceSummaryLine> insumos = ConsolidarInsumos(presupuesto);
            if (insumos.Count == 0) return false;

            Paragraph titulo = section.AddParagraph("LISTA DE INSUMOS +  CANTIDADES REQUERIDAS");
            titulo.Style = "Title";
            titulo.Format.Alignment = ParagraphAlignment.Left;
            titulo.Format.Font.Size = 18;

            Table table = section.AddTable();
            table.Borders.Width = 0.5;
            table.Borders.Color = _colorLinea;
            table.AddColumn(Unit.FromCentimeter(3));            // Código
            table.AddColumn(Unit.FromCentimeter(9.5));          // Descripción
            table.AddColumn(StringTable.GetStringSlot3152());   // Und
            table.AddColumn(StringTable.GetStringSlot3153());   // Cantidad
            table.AddColumn(Unit.FromCentimeter(2.6));          // P. Unit
            table.AddColumn(StringTable.CachedText3163());      // Parcial

            Row headerRow = table.AddRow();
            headerRow.Shading.Color = _colorPrimario;
            headerRow.HeadingFormat = true;

            string[] headers = new[] { "Código", "Descripción", StringTable.GetString2706(), StringTable.GetString2721(), StringTable.GetString2729() + CurrencyService.Codigo + ")", "Parcial" };
            for (int i = 0; i < headers.Length; i++)
            {
                headerRow.Cells[i].AddParagraph(headers[i]).Style = "TableHeader";
            }

            // A group header row is written each time Tipo differs from the previous line's;
            // ConsolidarInsumos sorts by type rank first, so each type forms one block with one
            // header.
            string tipoActual = string.Empty;
            foreach (ResourceSummaryLine insumo in insumos)
            {
                if (insumo.Tipo != tipoActual)
                {
                    tipoActual = insumo.Tipo;
                    Row seccionRow = table.AddRow();
                    seccionRow.Shading.Color = _colorFondo;

                    Cell cell = seccionRow.Cells[0];
                    cell.MergeRight = 5;

                    Paragraph tituloSeccion = cell.AddParagraph(tipoActual.ToUpperInvariant());
                    tituloSeccion.Format.Font.Bold = true;
                    tituloSeccion.Format.Font.Size = 8.5;
                    tituloSeccion.Format.Font.Color = _colorPrimario;
                }

                Row row = table.AddRow();
                row.Cells[0].AddParagraph(insumo.Codigo).Style = "Concepto";
                row.Cells[1].AddParagraph(insumo.Descripcion).Style = "Concepto";
                row.Cells[2].AddParagraph(insumo.Unidad).Style = "Concepto";
                row.Cells[2].Format.Alignment = ParagraphAlignment.Center;

                row.Cells[3].AddParagraph(string.Format(StringTable.CachedText3165(), insumo.Cantidad)).Style = "Concepto";
                row.Cells[3].Format.Alignment = ParagraphAlignment.Right;

                row.Cells[4].AddParagraph(string.Format(StringTable.GetStringSlot3144(), insumo.PrecioUnitario)).Style = "Concepto";
                row.Cells[4].Format.Alignment = ParagraphAlignment.Right;

                row.Cells[5].AddParagraph(string.Format(StringTable.GetStringSlot3144(), insumo.Parcial)).Style = "Concepto";
                row.Cells[5].Format.Alignment = ParagraphAlignment.Right;
            }

            // The closing row spans cells 0 to 4 for its label and puts the total in cell 5.
            Row totalRow = table.AddRow();
            totalRow.Shading.Color = _colorPrimario;

            Cell cellTotal = totalRow.Cells[0];
            cellTotal.MergeRight = 4;

            Paragraph labelTotal = cellTotal.AddParagraph("TOTAL GENERAL DE INSUMOS");
            labelTotal.Format.Font.Bold = true;
            labelTotal.Format.Font.Size = 9;
            labelTotal.Format.Font.Color = Colors.White;
            labelTotal.Format.Alignment = ParagraphAlignment.Right;

            // The grand total is the sum of the Parcial values shown above, each being quantity
            // times unit price, so it matches the printed rows.
            Paragraph valorTotal = totalRow.Cells[5].AddParagraph(string.Format(StringTable.GetStringSlot3144(), insumos.Sum(i => i.Parcial)));
            valorTotal.Format.Font.Bold = true;
            valorTotal.Format.Font.Size = 9;
            valorTotal.Format.Font.Color = Colors.White;
            valorTotal.Format.Alignment = ParagraphAlignment.Right;
            
            return true;
        }

        /// <summary>
        /// Merges company data field by field: a non-blank value from options.Empresa wins and is
        /// trimmed, otherwise the configured value is used.
        /// </summary>
        private CompanyInfo GetEmpresaConfig(ReportOptions options)
        {
            CompanyInfo configurada = _configService.GetConfig().Empresa;
            CompanyInfo deOpciones = options.Empresa ?? new CompanyInfo();

            // Web and Eslogan always come from the configuration, and the logo comes from
            // options.LogoPath, not options.Empresa.LogoPath. For example, options with Nombre
            // "ABC" and blank RUC against a configuration with Nombre "XYZ" and RUC "123" give
            // Nombre "ABC" and RUC "123".
            return new CompanyInfo
            {
                Nombre = FirstNonBlank(deOpciones.Nombre, configurada.Nombre),
                RUC = FirstNonBlank(deOpciones.RUC, configurada.RUC),
                Direccion = FirstNonBlank(deOpciones.Direccion, configurada.Direccion),
                Telefono = FirstNonBlank(deOpciones.Telefono, configurada.Telefono),
                Email = FirstNonBlank(deOpciones.Email, configurada.Email),
                Web = configurada.Web,
                Eslogan = configurada.Eslogan,
                LogoPath = FirstNonBlank(options.LogoPath, configurada.LogoPath)
            };
        }

        /// <summary>
        /// Shared heading for the chart, schedule and formula blocks: "Title" style, left-aligned,
        /// 18 pt.
        /// </summary>
        private void AgregarSeccionSimple(Section section, string titulo)
        {
            Paragraph p = section.AddParagraph(titulo);
            p.Style = "Title";
            p.Format.Alignment = ParagraphAlignment.Left;
            p.Format.Font.Size = 18;
        }

        /// <summary>
        /// Bar chart with one bar per top-level title that has a positive subtotal, in Orden order.
        /// Returns false without a heading when no title qualifies.
        /// </summary>
        private bool AgregarGraficos(Section section, Presupuesto presupuesto)
        {
            List<Titulo> titulosAgregados = presupuesto.Titulos
                .Where(t => t.Subtotal > 0)
                .OrderBy(t => t.Orden)
                .ToList();

            if (titulosAgregados.Count == 0) return false;

            AgregarSeccionSimple(section, "INDICADORES GRAFICOS");

            Chart chart = section.AddChart(ChartType.Bar2D);
            chart.Width = Unit.FromCentimeter(17);
            // Height grows by 1.1 cm per bar with a 6 cm minimum: 3 titles give 3.3 cm and are
            // raised to 6 cm, while 10 titles give 11 cm.
            chart.Height = Unit.FromCentimeter(Math.Max(6, titulosAgregados.Count * 1.1));

            Series serie = chart.SeriesCollection.AddSeries();
            // Subtotals are converted from decimal to double because MigraDoc series take doubles;
            // the x labels are added in the same order, so each bar keeps its title.
            serie.Add(titulosAgregados.Select(t => (double)t.Subtotal).ToArray());
            serie.FillFormat.Color = _colorPrimario;

            chart.XValues.AddXSeries().Add(titulosAgregados.Select(t => t.Codigo + " " + t.Descripcion).ToArray());

            chart.XAxis.MajorTickMark = TickMarkType.Outside;
            chart.YAxis.MajorTickMark = TickMarkType.Outside;
            chart.YAxis.HasMajorGridlines = true;
            chart.DataLabel.Type = DataLabelType.Value;
            chart.DataLabel.Position = DataLabelPosition.OutsideEnd;
            chart.DataLabel.Format = "#,##0.00";
            
            return true;
        }

        /// <summary>
        /// Valued schedule: builds the schedule and its monthly progress from the budget, then
        /// writes a month-by-month table followed by a cumulative-progress line chart.
        /// </summary>
        private bool AgregarCronogramaValorizado(Section section, Presupuesto presupuesto)
        {
            BudgetReportExporter cronogramaService = new BudgetReportExporter();
            CronogramaValorizado cronograma = cronogramaService.CreateSchedule(presupuesto);
            List<AvanceMensual> meses = cronogramaService.BuildMonthlyProgress(presupuesto, cronograma);

            // Skips the block when there are no months or when the monthly costs add up to zero or
            // less, so an unscheduled budget produces no empty table.
            if (meses.Count == 0 || meses.Sum(m => m.CostoMensual) <= 0) return false;

            AgregarSeccionSimple(section, "CRONOGRAMA VALORIZADO");

            Paragraph sub = section.AddParagraph(
                $"Periodo: {cronograma.FechaInicio:dd/MM/yyyy} al {cronograma.FechaFin:dd/MM/yyyy}  +  Plazo: {presupuesto.PlazoMeses} meses.  El plazo se distribuye " +
                "uniformemente desde el inicio del proyecto (puede editarse en cronogramas avanzados de MS Project).");
            sub.Style = "Concepto";

            Table table = section.AddTable();
            table.Borders.Width = 0.5;
            table.Borders.Color = _colorLinea;

            // Six column widths in header order: month, period, monthly amount, cumulative amount,
            // monthly percent and cumulative percent.
            foreach (Unit w in new Unit[]
            {
                Unit.FromCentimeter(1.6), Unit.FromCentimeter(2.6), Unit.FromCentimeter(3),
                Unit.FromCentimeter(3), StringTable.GetStringSlot3161(), StringTable.GetStringSlot3153()
            }) table.AddColumn(w);

            Row headerRow = table.AddRow();
            headerRow.Shading.Color = _colorPrimario;
            headerRow.HeadingFormat = true;

            string[] headers = new[]
            {
                "Mes", "Periodo", "Monto Mensual (" + CurrencyService.Codigo + ")", "Monto Acumulado (" + CurrencyService.Codigo + ")", "% Mensual", "% Acumulado"
            };
            for (int i = 0; i < headers.Length; i++) headerRow.Cells[i].AddParagraph(headers[i]).Style = "TableHeader";

            foreach (AvanceMensual fila in meses)
            {
                Row row = table.AddRow();
                string[] data = new[]
                {
                    fila.Mes.ToString(), fila.Etiqueta,
                    string.Format(StringTable.GetStringSlot3144(), fila.CostoMensual),
                    string.Format(StringTable.GetStringSlot3144(), fila.CostoAcumulado),
                    $"{fila.PorcentajeMensual:N2}%", $"{fila.PorcentajeAcumulado:N2}%"
                };
                for (int i = 0; i < data.Length; i++)
                {
                    row.Cells[i].AddParagraph(data[i]).Style = "Concepto";
                    // The month number and period label are centered; the money and percentage
                    // columns (index 2 and up) are right-aligned.
                    row.Cells[i].Format.Alignment = i >= 2 ? ParagraphAlignment.Right : ParagraphAlignment.Center;
                }
            }

            section.AddParagraph().Format.SpaceBefore = Unit.FromCentimeter(0.4);

            // Plots PorcentajeAcumulado per month against the same Etiqueta labels as the table.
            Chart curva = section.AddChart(ChartType.Line);
            curva.Width = Unit.FromCentimeter(17);
            curva.Height = Unit.FromCentimeter(6);

            Series serie = curva.SeriesCollection.AddSeries();
            serie.Name = "% Avance Programado Acumulado";
            serie.Add(meses.Select(m => (double)m.PorcentajeAcumulado).ToArray());
            serie.LineFormat.Color = _colorPrimario;
            serie.LineFormat.Width = 1.5;

            curva.XValues.AddXSeries().Add(meses.Select(m => m.Etiqueta).ToArray());
            // The y axis stops at 100 because the values are cumulative percentages.
            curva.YAxis.MaximumScale = 100;
            curva.YAxis.HasMajorGridlines = true;
            curva.YAxis.MajorTickMark = TickMarkType.Outside;
            curva.XAxis.MajorTickMark = TickMarkType.Outside;

            return true;
        }

        /// <summary>
        /// Price-adjustment formula: lists each monomial with its symbol, description, coefficient
        /// and index code, then a coefficient-sum row and the formula written as text. Returns
        /// false when the formula has no monomials.
        /// </summary>
        private bool AgregarFormulaPolinomica(Section section, Presupuesto presupuesto)
        {
            PriceEscalator fpService = new PriceEscalator();
            // indicesTipicos reports whether the formula was built from typical indices; it only
            // selects which introductory sentence is printed.
            FormulaPolinomica formula = fpService.BuildFormulaFromBudget(presupuesto, out bool indicesTipicos);

            if (formula.Monomios.Count == 0) return false;

            AgregarSeccionSimple(section, "FORMULA POLINOMICA DE REAJUSTE");

            string valor = indicesTipicos
                ? "Formula tipica orientativa segun incidencia de insumos en el presupuesto (valide con la APN)."
                : "Generada a partir de la incidencia real de mano de obra, materiales, equipos y subcontratos.";
            Paragraph intro = section.AddParagraph(valor);
            intro.Style = "Concepto";

            Table table = section.AddTable();
            table.Borders.Width = 0.5;
            table.Borders.Color = _colorLinea;

            foreach (Unit w in new Unit[]
            {
                StringTable.CachedText3181(), StringTable.GetStringSlot3117(),
                StringTable.GetStringSlot3129(), StringTable.GetStringSlot3129()
            }) table.AddColumn(w);

            Row headerRow = table.AddRow();
            headerRow.Shading.Color = _colorPrimario;
            headerRow.HeadingFormat = true;

            string[] headers = new[] { "Simbolo", "Descripcion", "Incidencia (K)", "Indice" };
            for (int i = 0; i < headers.Length; i++) headerRow.Cells[i].AddParagraph(headers[i]).Style = "TableHeader";

            foreach (MonomioPolinomico m in formula.Monomios)
            {
                Row row = table.AddRow();
                string[] data = new[] { m.Simbolo, m.Descripcion, $"{m.Coeficiente:0.0000}", m.IndiceCodigo };
                for (int i = 0; i < data.Length; i++)
                {
                    row.Cells[i].AddParagraph(data[i]).Style = "Concepto";
                    // Only the description column is left-aligned; symbol, coefficient and index
                    // code are centered.
                    row.Cells[i].Format.Alignment = i == 1 ? ParagraphAlignment.Left : ParagraphAlignment.Center;
                }
            }

            // Only cells 1 and 2 are filled, and the whole row is shaded, so the sum lines up
            // under the coefficient column.
            Row row2 = table.AddRow();
            row2.Cells[1].AddParagraph("Suma de coeficientes (debe ser 1.00)").Style = "TableHeader";
            row2.Cells[2].AddParagraph($"{formula.SumaCoeficientes:0.0000}").Style = "TableHeader";
            row2.Shading.Color = _colorPrimario;

            // Each monomial becomes "coefficient x (symbol/symbol0)", joined with " + ":
            // coefficients 0.4 and 0.6 for symbols A and B give "0.4000 x (A/A0) + 0.6000 x
            // (B/B0)".
            string formulaTexto = string.Join(" + ", formula.Monomios.Select(m => $"{m.Coeficiente:0.0000} x ({m.Simbolo}/{m.Simbolo}0)"));
            section.AddParagraph(StringTable.CachedText3188() + formulaTexto)
                .Format.SpaceBefore = Unit.FromCentimeter(0.3);

            return true;
        }

        /// <summary>
        /// Quantity takeoff: every partida with a positive quantity across the whole tree, sorted
        /// by code, with its unit, quantity, element count and quantity source. Returns false when
        /// there are none.
        /// </summary>
        private bool AgregarResumenMetrados(Section section, Presupuesto presupuesto)
        {
            List<Partida> partidas = BudgetBuilder.EnumeratePartidas(presupuesto.Titulos)
                .Where(p => p.Metrado > 0)
                .OrderBy(p => p.Codigo)
                .ToList();

            if (partidas.Count == 0) return false;

            Paragraph titulo = section.AddParagraph("RESUMEN DE METRADOS");
            titulo.Style = "Title";
            titulo.Format.Alignment = ParagraphAlignment.Left;
            titulo.Format.Font.Size = 18;

            Table table = section.AddTable();
            table.Borders.Width = 0.5;
            table.Borders.Color = _colorLinea;

            table.AddColumn(StringTable.GetStringSlot3161());
            table.AddColumn(Unit.FromCentimeter(8));
            table.AddColumn(StringTable.GetStringSlot3152());
            table.AddColumn(StringTable.GetStringSlot3153());
            table.AddColumn(Unit.FromCentimeter(3));
            table.AddColumn(Unit.FromCentimeter(3));

            Row headerRow = table.AddRow();
            headerRow.Shading.Color = _colorPrimario;
            headerRow.HeadingFormat = true;

            string[] headers = new[] { "Codigo", "Descripcion", StringTable.GetString2706(), StringTable.GetString2721(), "Cant. elem. (Revit)", "Fuente" };
            for (int i = 0; i < headers.Length; i++)
            {
                headerRow.Cells[i].AddParagraph(headers[i]).Style = "TableHeader";
            }

            foreach (Partida partida in partidas)
            {
                Row row = table.AddRow();
                row.Cells[0].AddParagraph(partida.Codigo).Style = "Concepto";
                row.Cells[1].AddParagraph(partida.Descripcion).Style = "Concepto";
                row.Cells[2].AddParagraph(partida.Unidad).Style = "Concepto";
                row.Cells[2].Format.Alignment = ParagraphAlignment.Center;

                row.Cells[3].AddParagraph(string.Format(StringTable.GetStringSlot3144(), partida.Metrado)).Style = "Concepto";
                row.Cells[3].Format.Alignment = ParagraphAlignment.Right;

                // Shows how many element ids are linked to the partida, formatted with thousands
                // separators and no decimals.
                row.Cells[4].AddParagraph($"{partida.RevitElementIds.Count:N0}").Style = "Concepto";
                row.Cells[4].Format.Alignment = ParagraphAlignment.Right;

                // A blank source is shown as "-", and estimated quantities have their source set
                // in the warning color.
                Paragraph fuente = row.Cells[5].AddParagraph(string.IsNullOrWhiteSpace(partida.FuenteMetrado) ? "-" : partida.FuenteMetrado);
                fuente.Style = "Concepto";
                if (partida.MetradoEstimado) fuente.Format.Font.Color = _colorAviso;
            }

            return true;
        }

        /// <summary>
        /// Merges the resources of every partida into one line per resource, with the total
        /// quantity summed across partidas, then sorts the lines by type rank and by descending
        /// partial.
        /// </summary>
        private static List<ResourceSummaryLine> ConsolidarInsumos(Presupuesto presupuesto)
        {
            // Keys are compared case-insensitively, so "mat-01" and "MAT-01" end up on the same
            // line.
            Dictionary<string, ResourceSummaryLine> insumos = new Dictionary<string, ResourceSummaryLine>(StringComparer.OrdinalIgnoreCase);

            foreach (Partida partida in BudgetBuilder.EnumeratePartidas(presupuesto.Titulos))
            {
                // Partidas without an analysis or without a positive quantity add nothing, so the
                // list covers only resources that are actually consumed.
                if (partida.APU == null || partida.Metrado <= 0) continue;

                foreach (RecursoAPU recurso in partida.APU.Recursos)
                {
                    // The code is the key; a resource with a blank code is keyed by its
                    // description instead.
                    string clave = string.IsNullOrWhiteSpace(recurso.Codigo) ? recurso.Descripcion : recurso.Codigo;
                    // The resource quantity is per unit of the partida, so it is scaled by the
                    // partida quantity: 0.5 per m² over 20 m² adds 10.
                    decimal cantidadTotal = recurso.Cantidad * partida.Metrado;

                    // A repeated resource only adds quantity: with 10 from one partida and 4 from
                    // another the line holds 14. The description, unit, type and unit price of the
                    // first occurrence are kept.
                    if (insumos.TryGetValue(clave, out ResourceSummaryLine? existente))
                    {
                        existente.Cantidad += cantidadTotal;
                    }
                    else
                    {
                        // The type label comes from the same StringTable entries that the sort
                        // below compares against; unknown types get
                        // StringTable.ResourceString2229.
                        insumos[clave] = new ResourceSummaryLine
                        {
                            Codigo = recurso.Codigo,
                            Descripcion = recurso.Descripcion,
                            Unidad = recurso.Unidad,
                            Tipo = recurso.Tipo switch
                            {
                                TipoInsumo.ManoObra => StringTable.GetCachedString1098(),
                                TipoInsumo.Material => StringTable.GetString2732(),
                                TipoInsumo.Equipo => StringTable.GetString2733(),
                                TipoInsumo.Subcontrato => StringTable.GetString2734(),
                                _ => StringTable.ResourceString2229()
                            },
                            Cantidad = cantidadTotal,
                            PrecioUnitario = recurso.PrecioUnitario
                        };
                    }
                }
            }

            // Rank 0 to 3 follows the four known type labels and everything else gets 4; inside a
            // type, larger Parcial values come first. AgregarListaInsumos relies on this order to
            // write one header per type.
            return insumos.Values
                .OrderBy(i => i.Tipo == StringTable.GetCachedString1098() ? 0
                    : i.Tipo == StringTable.GetString2732() ? 1
                    : i.Tipo == StringTable.GetString2733() ? 2
                    : i.Tipo == StringTable.GetString2734() ? 3
                    : 4)
                .ThenByDescending(i => i.Parcial)
                .ToList();
        }

        /// <summary>
        /// Closing page, always added: a cost-buildup table from direct cost to grand total, a note
        /// on the price basis, an optional warning about estimated quantities, and two signature
        /// columns.
        /// </summary>
        private void GenerarSustentoPrecios(Section section, Presupuesto presupuesto)
        {
            Paragraph titulo = section.AddParagraph(StringTable.CachedText3193());
            titulo.Style = "Title";
            titulo.Format.Alignment = ParagraphAlignment.Left;
            titulo.Format.Font.Size = 18;

            Table table = section.AddTable();
            table.Borders.Width = 0.5;
            table.Borders.Color = Colors.LightGray;
            table.AddColumn(Unit.FromCentimeter(10));
            table.AddColumn(StringTable.CachedText3194());

            (string Concepto, decimal Monto, bool Resaltar)[] filas = new (string, decimal, bool)[]
            {
                ("COSTO DIRECTO", presupuesto.CostoDirecto, false),
                (string.Format(StringTable.CachedText3195(), presupuesto.GastosGenerales), presupuesto.MontoGastosGenerales, false),
                (string.Format(StringTable.CachedText3196(), presupuesto.Utilidad), presupuesto.MontoUtilidad, false),
                (StringTable.DecodedString195(), 0m, false),
                (StringTable.GetString2696(), presupuesto.Subtotal, true),
                (string.Format(StringTable.CachedText3197(), TaxLabels.TaxLabelFor(presupuesto), presupuesto.IGV), presupuesto.MontoIGV, false),
                (StringTable.DecodedString195(), 0m, false),
                ("PRESUPUESTO TOTAL", presupuesto.Total, true)
            };

            // Each tuple gives the label, the amount and whether the row is highlighted; the order
            // of the array is the order of the rows.
            foreach ((string concepto, decimal monto, bool resaltar) in filas)
            {
                // A null or empty label turns the row into a spacer of fixed height with no text
                // or amount.
                if (string.IsNullOrEmpty(concepto))
                {
                    Row separador = table.AddRow();
                    separador.Height = StringTable.GetStringSlot3149();
                }
                else
                {
                    Row row = table.AddRow();
                    if (resaltar)
                    {
                        row.Shading.Color = _colorFondo;
                    }

                    Paragraph label = row.Cells[0].AddParagraph(concepto);
                    label.Format.Font.Bold = resaltar;
                    label.Format.Alignment = ParagraphAlignment.Right;

                    Paragraph valor = row.Cells[1].AddParagraph(CurrencyService.FormatAmount(monto));
                    valor.Format.Font.Bold = resaltar;
                    valor.Format.Alignment = ParagraphAlignment.Right;

                    // The special size and colors depend on this exact label text, so a change to
                    // the "PRESUPUESTO TOTAL" entry in filas must be made here as well.
                    if (concepto == "PRESUPUESTO TOTAL")
                    {
                        label.Format.Font.Size = 12;
                        label.Format.Font.Color = _colorPrimario;
                        valor.Format.Font.Size = 12;
                        valor.Format.Font.Color = _colorSecundario;
                    }
                }
            }

            section.AddParagraph().Format.SpaceBefore = StringTable.CachedText3198();

            // Same fallback as on the cover page, so both pages name the same price list.
            string procedencia = string.IsNullOrWhiteSpace(presupuesto.ProcedenciaPrecios)
                ? PriceSource.ProcedenciaPrecios
                : presupuesto.ProcedenciaPrecios;
            Paragraph sustento = section.AddParagraph(
                StringTable.CachedText3199() + presupuesto.RevitProjectName +
                StringTable.CachedText3200() + string.Format(StringTable.CachedText3201(), presupuesto.FechaModificacion) +
                StringTable.CachedText3202() + procedencia + StringTable.GetCachedString1038());
            sustento.Format.Font.Size = 8;
            sustento.Format.Font.Italic = true;
            sustento.Format.Font.Color = _colorGris;
            sustento.Format.Alignment = ParagraphAlignment.Justify;

            // Uses the same rule as the cover count, positive quantity and MetradoEstimado, so the
            // number in the warning matches the cover page.
            List<Partida> estimadas = BudgetBuilder.EnumeratePartidas(presupuesto.Titulos)
                .Where(p => p.Metrado > 0 && p.MetradoEstimado)
                .ToList();
            if (estimadas.Count > 0)
            {
                Paragraph aviso = section.AddParagraph(string.Format(StringTable.CachedText3203(), estimadas.Count) + StringTable.CachedText3204());
                aviso.Format.Font.Size = 8;
                aviso.Format.Font.Bold = true;
                aviso.Format.Font.Color = _colorAviso;
                aviso.Format.Alignment = ParagraphAlignment.Justify;
                aviso.Format.SpaceBefore = StringTable.CachedText3205();
            }

            section.AddParagraph().Format.SpaceBefore = Unit.FromCentimeter(2);

            // Two equal columns: a line for each signature on the first row and the role labels
            // under them on the second.
            Table firmas = section.AddTable();
            firmas.Borders.Width = 0;
            firmas.AddColumn(StringTable.CachedText3206());
            firmas.AddColumn(StringTable.CachedText3206());

            Row lineas = firmas.AddRow();
            lineas.Cells[0].AddParagraph(StringTable.CachedText3207());
            lineas.Cells[0].Format.Alignment = ParagraphAlignment.Center;
            lineas.Cells[1].AddParagraph(StringTable.CachedText3207());
            lineas.Cells[1].Format.Alignment = ParagraphAlignment.Center;

            Row cargos = firmas.AddRow();
            cargos.Cells[0].AddParagraph(StringTable.GetString1582()).Format.Alignment = ParagraphAlignment.Center;
            cargos.Cells[1].AddParagraph(StringTable.CachedText3208()).Format.Alignment = ParagraphAlignment.Center;
        }

        /// <summary>
        /// Returns the first value trimmed when it has any non-blank character, otherwise the
        /// second value untrimmed, or StringTable.DecodedString195 when that is null: (" ABC ",
        /// "X") gives "ABC", ("  ", "X") gives "X".
        /// </summary>
        internal static string FirstNonBlank(string? valor, string? alternativo)
        {
            return !string.IsNullOrWhiteSpace(valor) ? valor!.Trim() : alternativo ?? StringTable.DecodedString195();
        }

        /// <summary>
        /// One consolidated resource line for the resource list; Cantidad grows while
        /// ConsolidarInsumos merges repeated resources.
        /// </summary>
        private sealed class ResourceSummaryLine
        {
            public string Codigo { get; set; } = StringTable.DecodedString195();
            public string Descripcion { get; set; } = StringTable.DecodedString195();
            public string Unidad { get; set; } = StringTable.DecodedString195();
            public string Tipo { get; set; } = StringTable.DecodedString195();
            public decimal Cantidad { get; set; }
            public decimal PrecioUnitario { get; set; }
            /// <summary>
            /// Computed on every read rather than stored, so adding to Cantidad updates the
            /// partial: 14 units at 2.50 give 35.
            /// </summary>
            public decimal Parcial => Cantidad * PrecioUnitario;
        }
    }
}
