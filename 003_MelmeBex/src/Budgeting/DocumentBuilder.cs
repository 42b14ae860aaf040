/*
 * Builds the shared parts of Word reports with the Open XML SDK: document-wide defaults, page
 * headers and footers, the revision-control table, signature cells and scaled inline images.
 * Document-level setup goes through AddDefaultStyles and EnableFieldUpdateOnOpen.
 * AddPageHeadersAndFooters then creates header and footer parts from a TitleBlockSettings value
 * and ends the body with the section properties that point to them. Text formatting always goes
 * through CreateRunProperties and CreateRun, and any image goes through BuildImageDrawing, which
 * embeds the file into the part that will hold the drawing. Font sizes are in half-points;
 * spacing, tab stops and page measures are in twentieths of a point.
 */
using System;
using DocumentFormat.OpenXml.Packaging;
using System.IO;
using System.Linq;

namespace Budgeting
{
    /// <summary>Herramientas comunes de los informes Word: formato de texto y cabecera, pie y tabla de control de revisiones corporativos.</summary>
    public static class DocumentBuilder
    {
        /// <summary>
        /// Hex RGB colour with no leading '#', the form that the Open XML Color value takes; used
        /// for the label in signature cells.
        /// </summary>
        public const string Gris = "6B6B6B";
        public const string Fuente = "Calibri";

        /// <summary>
        /// Builds a fresh rPr for each run, because an element can belong to only one parent.
        /// Children are appended in schema order: fonts, bold, caps, colour, size. Keep that order
        /// when adding properties. ptos is in half-points, so 24 gives 12 pt and 15 gives 7.5 pt. A
        /// null or empty colour and a null size leave those properties to the style defaults.
        /// </summary>
        public static DocumentFormat.OpenXml.Wordprocessing.RunProperties CreateRunProperties(bool negrita = false, string? color = null, int? ptos = null,
            string fuente = "Calibri", bool mayusculas = false)
        {
            var rp = new DocumentFormat.OpenXml.Wordprocessing.RunProperties();
            rp.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.RunFonts { Ascii = fuente, HighAnsi = fuente, ComplexScript = fuente });
            if (negrita) rp.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Bold());
            if (mayusculas) rp.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Caps());
            if (!string.IsNullOrEmpty(color)) rp.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Color { Val = color });
            if (ptos.HasValue)
                rp.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.FontSize { Val = ptos.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) });
            return rp;
        }

        /// <summary>
        /// Space=Preserve keeps leading and trailing blanks, so pieces such as " de " keep their
        /// spacing when a line is built from several runs. A null text gives an empty run, not an
        /// exception.
        /// </summary>
        public static DocumentFormat.OpenXml.Wordprocessing.Run CreateRun(string texto, DocumentFormat.OpenXml.Wordprocessing.RunProperties rp) =>
            new(rp, new DocumentFormat.OpenXml.Wordprocessing.Text(texto ?? "") { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve });

        /// <summary>Valores por defecto del documento (Calibri 10, es-ES) y estilo "Normal" si no existe.</summary>
        public static void AddDefaultStyles(DocumentFormat.OpenXml.Wordprocessing.Styles styles)
        {
            // DocDefaults is prepended because the schema requires it to come before any style.
            // FontSize 20 half-points gives 10 pt text; spacing after 160 is 8 pt; a line value of
            // 259 with the Auto rule is in 240ths of a line, about 1.08 lines.
            styles.PrependChild(new DocumentFormat.OpenXml.Wordprocessing.DocDefaults(
                new DocumentFormat.OpenXml.Wordprocessing.RunPropertiesDefault(new DocumentFormat.OpenXml.Wordprocessing.RunPropertiesBaseStyle(
                    new DocumentFormat.OpenXml.Wordprocessing.RunFonts { Ascii = "Calibri", HighAnsi = "Calibri", ComplexScript = "Calibri", EastAsia = "Calibri" },
                    new DocumentFormat.OpenXml.Wordprocessing.FontSize { Val = "20" }, new DocumentFormat.OpenXml.Wordprocessing.FontSizeComplexScript { Val = "20" },
                    new DocumentFormat.OpenXml.Wordprocessing.Languages { Val = "es-ES" })),
                new DocumentFormat.OpenXml.Wordprocessing.ParagraphPropertiesDefault(new DocumentFormat.OpenXml.Wordprocessing.ParagraphPropertiesBaseStyle(
                    new DocumentFormat.OpenXml.Wordprocessing.SpacingBetweenLines { After = "160", Line = "259", LineRule = DocumentFormat.OpenXml.Wordprocessing.LineSpacingRuleValues.Auto }))));
            // Adds the default paragraph style only when no style with id Normal exists, so styles
            // already in the part are kept and no duplicate id is created.
            if (!styles.Elements<DocumentFormat.OpenXml.Wordprocessing.Style>().Any(s => (string?)s.StyleId == "Normal"))
                styles.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Style(new DocumentFormat.OpenXml.Wordprocessing.StyleName { Val = "Normal" },
                    new DocumentFormat.OpenXml.Wordprocessing.PrimaryStyle()) { Type = DocumentFormat.OpenXml.Wordprocessing.StyleValues.Paragraph, StyleId = "Normal", Default = true });
        }

        /// <summary>Configura el documento para que se recalculen los campos (sumario, paginación) al abrirlo en Word.</summary>
        public static void EnableFieldUpdateOnOpen(DocumentFormat.OpenXml.Packaging.MainDocumentPart mainPart)
        {
            // Reuses the existing settings part if there is one and creates the part and its root
            // element only when missing.
            var settingsPart = mainPart.DocumentSettingsPart ?? mainPart.AddNewPart<DocumentFormat.OpenXml.Packaging.DocumentSettingsPart>();
            settingsPart.Settings ??= new DocumentFormat.OpenXml.Wordprocessing.Settings();
            // Clears any earlier flag first so the settings hold one UpdateFieldsOnOpen element
            // even if this runs more than once. The flag makes Word fill the PAGE and NUMPAGES
            // fields written by AppendFieldCode.
            settingsPart.Settings.RemoveAllChildren<DocumentFormat.OpenXml.Wordprocessing.UpdateFieldsOnOpen>();
            settingsPart.Settings.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.UpdateFieldsOnOpen { Val = true });
            settingsPart.Settings.Save();
        }

        /// <summary>Añade la cabecera (con logo) y el pie (con datos de emisión) por defecto y, con portada personalizada, los de la primera página; los apunta a la sección (A4, márgenes corporativos).</summary>
        public static void AddPageHeadersAndFooters(DocumentFormat.OpenXml.Packaging.MainDocumentPart mainPart, DocumentFormat.OpenXml.Wordprocessing.Body body, TitleBlockSettings cabecera, bool conPortadaPersonalizada)
        {
            // Each part is created and saved before GetIdOfPart is called, because the
            // relationship id used in the section references exists only once the part has been
            // added to the main part.
            var headerDefault = mainPart.AddNewPart<DocumentFormat.OpenXml.Packaging.HeaderPart>();
            headerDefault.Header = CreateHeader(headerDefault, cabecera);
            headerDefault.Header.Save();
            var footerDefault = mainPart.AddNewPart<DocumentFormat.OpenXml.Packaging.FooterPart>();
            footerDefault.Footer = CreateFooter(cabecera);
            footerDefault.Footer.Save();

            // Inside sectPr the header and footer references must come before page size, margins
            // and titlePg, so the appends below follow that order.
            var sectionProps = new DocumentFormat.OpenXml.Wordprocessing.SectionProperties();
            sectionProps.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.HeaderReference { Type = DocumentFormat.OpenXml.Wordprocessing.HeaderFooterValues.Default, Id = mainPart.GetIdOfPart(headerDefault) });
            sectionProps.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.FooterReference { Type = DocumentFormat.OpenXml.Wordprocessing.HeaderFooterValues.Default, Id = mainPart.GetIdOfPart(footerDefault) });

            // The first-page header is a single empty paragraph because a header needs at least
            // one block element. The first-page footer carries only the company line from
            // CreateFooterSimple.
            if (conPortadaPersonalizada)
            {
                var headerFirst = mainPart.AddNewPart<DocumentFormat.OpenXml.Packaging.HeaderPart>();
                headerFirst.Header = new DocumentFormat.OpenXml.Wordprocessing.Header(new DocumentFormat.OpenXml.Wordprocessing.Paragraph());
                headerFirst.Header.Save();
                var footerFirst = mainPart.AddNewPart<DocumentFormat.OpenXml.Packaging.FooterPart>();
                footerFirst.Footer = CreateFooterSimple(cabecera);
                footerFirst.Footer.Save();
                sectionProps.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.HeaderReference { Type = DocumentFormat.OpenXml.Wordprocessing.HeaderFooterValues.First, Id = mainPart.GetIdOfPart(headerFirst) });
                sectionProps.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.FooterReference { Type = DocumentFormat.OpenXml.Wordprocessing.HeaderFooterValues.First, Id = mainPart.GetIdOfPart(footerFirst) });
            }

            // A4 in twentieths of a point: 11906 x 16838 is 210 x 297 mm. Left and right margins
            // 1559 and 1134 leave a 9213-wide text area, which is where the header and footer tab
            // stops sit.
            sectionProps.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.PageSize { Width = 11906U, Height = 16838U });
            sectionProps.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.PageMargin { Top = 2155, Right = 1134U, Bottom = 1418, Left = 1559U, Header = 567U, Footer = 510U, Gutter = 0U });
            // TitlePg is what makes Word use the First header and footer on page one. It is
            // written only when those references were added.
            if (conPortadaPersonalizada)
                sectionProps.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.TitlePage());
            // The section properties are appended to the end of the body, so this call belongs
            // after the report content has been added; content appended later would land after
            // sectPr.
            body.AppendChild(sectionProps);
        }

        /// <summary>
        /// Lays out a one-row borderless table, with an optional logo cell on the left and the
        /// right-aligned company details on the right. Below it comes a paragraph whose top border
        /// draws the separator line and that holds the document title, with the code pushed to the
        /// right margin.
        /// </summary>
        private static DocumentFormat.OpenXml.Wordprocessing.Header CreateHeader(DocumentFormat.OpenXml.Packaging.HeaderPart headerPart, TitleBlockSettings cabecera)
        {
            var header = new DocumentFormat.OpenXml.Wordprocessing.Header();
            var t = BuildDefaultTable();
            // CantSplit keeps the header row from breaking across pages.
            var fila = new DocumentFormat.OpenXml.Wordprocessing.TableRow(new DocumentFormat.OpenXml.Wordprocessing.TableRowProperties(new DocumentFormat.OpenXml.Wordprocessing.CantSplit()));

            // The logo cell is added only when the path is non-blank and the file exists. The data
            // cell width depends on this flag, so the two cells add up to 9000 either way,
            // matching the table width from BuildDefaultTable.
            bool logoAdded = !string.IsNullOrWhiteSpace(cabecera.LogoPath) && System.IO.File.Exists(cabecera.LogoPath);
            if (logoAdded)
            {
                var celdaLogo = new DocumentFormat.OpenXml.Wordprocessing.TableCell(new DocumentFormat.OpenXml.Wordprocessing.TableCellProperties(
                    new DocumentFormat.OpenXml.Wordprocessing.TableCellWidth { Width = "3100", Type = DocumentFormat.OpenXml.Wordprocessing.TableWidthUnitValues.Pct },
                    new DocumentFormat.OpenXml.Wordprocessing.TableCellVerticalAlignment { Val = DocumentFormat.OpenXml.Wordprocessing.TableVerticalAlignmentValues.Center }));
                var pLogo = new DocumentFormat.OpenXml.Wordprocessing.Paragraph(new DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties(new DocumentFormat.OpenXml.Wordprocessing.SpacingBetweenLines { After = "0" }));
                // The image part is added to the header part, not the main part, because the
                // drawing's relationship id must resolve within the part that contains it. The
                // logo fits within 3.6 x 1.5 cm and uses drawing id 101.
                var drawing = BuildImageDrawing(headerPart, cabecera.LogoPath!, 3.6, 1.5, 101U);
                // If the image cannot be embedded, the cell keeps an empty paragraph, which a
                // table cell needs anyway.
                if (drawing != null) pLogo.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Run(drawing));
                celdaLogo.AppendChild(pLogo);
                fila.AppendChild(celdaLogo);
            }

            var celdaDatos = new DocumentFormat.OpenXml.Wordprocessing.TableCell(new DocumentFormat.OpenXml.Wordprocessing.TableCellProperties(
                new DocumentFormat.OpenXml.Wordprocessing.TableCellWidth { Width = logoAdded ? "5900" : "9000", Type = DocumentFormat.OpenXml.Wordprocessing.TableWidthUnitValues.Pct },
                new DocumentFormat.OpenXml.Wordprocessing.TableCellVerticalAlignment { Val = DocumentFormat.OpenXml.Wordprocessing.TableVerticalAlignmentValues.Center }));
            // The company name prints bold, in capitals, at 12 pt in the accent colour; "Nueva
            // Empresa" is printed when no name is set.
            celdaDatos.AppendChild(Paragraph(DocumentFormat.OpenXml.Wordprocessing.JustificationValues.Right,
                CreateRun(!string.IsNullOrWhiteSpace(cabecera.Empresa) ? cabecera.Empresa : "Nueva Empresa", CreateRunProperties(true, cabecera.Acento, 24, mayusculas: true))));
            // Texto drops blank parts, so the tax-id label appears only when an id exists. When
            // every part is blank the result is empty and the line is skipped.
            var datosLineas = Texto(" · ", cabecera.IdFiscal.Length > 0 ? cabecera.EtiquetaIdFiscal + ": " + cabecera.IdFiscal : "", cabecera.Direccion);
            if (datosLineas.Length > 0)
                celdaDatos.AppendChild(Paragraph(DocumentFormat.OpenXml.Wordprocessing.JustificationValues.Right, CreateRun(datosLineas, CreateRunProperties(false, "595959", 15))));
            // Phone, email and web share one smaller grey line, built the same way; the phone
            // label is added only when a number is present.
            var datosLineas2 = Texto(" · ", cabecera.Telefono.Length > 0 ? "Tfno.: " + cabecera.Telefono : "", cabecera.Email, cabecera.Web);
            if (datosLineas2.Length > 0)
                celdaDatos.AppendChild(Paragraph(DocumentFormat.OpenXml.Wordprocessing.JustificationValues.Right, CreateRun(datosLineas2, CreateRunProperties(false, "595959", 15))));
            if (cabecera.Eslogan.Length > 0)
                celdaDatos.AppendChild(Paragraph(DocumentFormat.OpenXml.Wordprocessing.JustificationValues.Right, CreateRun(cabecera.Eslogan, CreateRunProperties(false, cabecera.Acento, 14))));
            fila.AppendChild(celdaDatos);
            t.AppendChild(fila);
            header.AppendChild(t);

            // Línea separadora bajo la cabecera + título del documento
            var PPrBorde = new DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties(
                new DocumentFormat.OpenXml.Wordprocessing.ParagraphBorders(
                    new DocumentFormat.OpenXml.Wordprocessing.TopBorder { Val = DocumentFormat.OpenXml.Wordprocessing.BorderValues.Single, Size = 18, Color = cabecera.Acento, Space = 3 }),
                new DocumentFormat.OpenXml.Wordprocessing.Tabs(new DocumentFormat.OpenXml.Wordprocessing.TabStop { Val = DocumentFormat.OpenXml.Wordprocessing.TabStopValues.Right, Position = 9213 }),
                new DocumentFormat.OpenXml.Wordprocessing.SpacingBetweenLines { Before = "120", After = "0" });
            // Size 18 on the top border is in eighths of a point (2.25 pt), with Space 3 pt
            // between line and text. Before 120 is 6 pt.
            var pTitulo = new DocumentFormat.OpenXml.Wordprocessing.Paragraph(PPrBorde);
            // Title and project are joined with " - "; if either is blank only the other is shown,
            // with no dangling separator.
            pTitulo.AppendChild(CreateRun(Texto(" - ", cabecera.TituloDocumento, cabecera.Proyecto), CreateRunProperties(true, "404040", 15, mayusculas: true)));
            // The tab jumps to the right tab stop at 9213, the right edge of the text area, so the
            // code sits at the right margin.
            if (cabecera.Codigo.Length > 0)
            {
                pTitulo.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Run(new DocumentFormat.OpenXml.Wordprocessing.TabChar()));
                pTitulo.AppendChild(CreateRun(cabecera.Codigo, CreateRunProperties(false, "595959", 15)));
            }
            header.AppendChild(pTitulo);

            return header;
        }

        /// <summary>
        /// Builds one footer line: code and revision at the left, "page X of Y" at the centre tab
        /// (4606, half of 9213) and the date at the right tab (9213). Each segment is preceded by a
        /// tab character in that order.
        /// </summary>
        private static DocumentFormat.OpenXml.Wordprocessing.Footer CreateFooter(TitleBlockSettings cabecera)
        {
            var PPr = new DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties(
                new DocumentFormat.OpenXml.Wordprocessing.ParagraphBorders(
                    new DocumentFormat.OpenXml.Wordprocessing.TopBorder { Val = DocumentFormat.OpenXml.Wordprocessing.BorderValues.Single, Size = 6, Color = cabecera.Acento, Space = 4 }),
                new DocumentFormat.OpenXml.Wordprocessing.Tabs(new DocumentFormat.OpenXml.Wordprocessing.TabStop { Val = DocumentFormat.OpenXml.Wordprocessing.TabStopValues.Center, Position = 4606 },
                    new DocumentFormat.OpenXml.Wordprocessing.TabStop { Val = DocumentFormat.OpenXml.Wordprocessing.TabStopValues.Right, Position = 9213 }),
                new DocumentFormat.OpenXml.Wordprocessing.SpacingBetweenLines { After = "0" });

            // A factory, not one shared RunProperties instance, because each of the several runs
            // below needs its own rPr element.
            System.Func<DocumentFormat.OpenXml.Wordprocessing.RunProperties> rpr = () => CreateRunProperties(false, "595959", 15);
            // The revision part always has its label, so this segment is never empty even when the
            // revision value is; the code part appears only when a code is set.
            var footer = new DocumentFormat.OpenXml.Wordprocessing.Footer(new DocumentFormat.OpenXml.Wordprocessing.Paragraph(PPr,
                CreateRun(Texto(" · ", cabecera.Codigo.Length > 0 ? cabecera.LblCodigo + ": " + cabecera.Codigo : "", cabecera.LblRevision + ": " + cabecera.Revision), rpr())));
            footer.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().First().AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Run(new DocumentFormat.OpenXml.Wordprocessing.TabChar()));
            footer.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().First().AppendChild(CreateRun(cabecera.LblPagina + ": ", rpr()));
            // The page number and page count are fields that Word computes, not text fixed when
            // the file is written.
            AppendFieldCode(footer.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().First(), " PAGE ", rpr);
            footer.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().First().AppendChild(CreateRun(" " + cabecera.LblDe + " ", rpr()));
            AppendFieldCode(footer.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().First(), " NUMPAGES ", rpr);
            footer.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().First().AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Run(new DocumentFormat.OpenXml.Wordprocessing.TabChar()));
            footer.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().First().AppendChild(CreateRun(cabecera.Fecha, rpr()));
            return footer;
        }

        /// <summary>
        /// Single centred line for the first page with company, tax id and web; blank parts are
        /// dropped by Texto.
        /// </summary>
        private static DocumentFormat.OpenXml.Wordprocessing.Footer CreateFooterSimple(TitleBlockSettings cabecera)
        {
            var PPr = new DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties(
                new DocumentFormat.OpenXml.Wordprocessing.Justification { Val = DocumentFormat.OpenXml.Wordprocessing.JustificationValues.Center },
                new DocumentFormat.OpenXml.Wordprocessing.SpacingBetweenLines { After = "0" });
            var p = new DocumentFormat.OpenXml.Wordprocessing.Paragraph(PPr,
                CreateRun(Texto(" · ", cabecera.Empresa, cabecera.IdFiscal.Length > 0 ? cabecera.EtiquetaIdFiscal + ": " + cabecera.IdFiscal : "", cabecera.Web), CreateRunProperties(false, "595959", 15)));
            return new DocumentFormat.OpenXml.Wordprocessing.Footer(p);
        }

        /// <summary>
        /// Writes a complex field as five runs in the order Word needs: begin marker, instruction,
        /// separate marker, cached result, end marker. The cached result is a single space until
        /// Word updates the field, for example on open when EnableFieldUpdateOnOpen has been
        /// applied.
        /// </summary>
        private static void AppendFieldCode(DocumentFormat.OpenXml.Wordprocessing.Paragraph paragraph, string code, System.Func<DocumentFormat.OpenXml.Wordprocessing.RunProperties> rprFactory)
        {
            paragraph.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Run(rprFactory(), new DocumentFormat.OpenXml.Wordprocessing.FieldChar { FieldCharType = DocumentFormat.OpenXml.Wordprocessing.FieldCharValues.Begin }));
            paragraph.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Run(rprFactory(), new DocumentFormat.OpenXml.Wordprocessing.FieldCode(code) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve }));
            paragraph.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Run(rprFactory(), new DocumentFormat.OpenXml.Wordprocessing.FieldChar { FieldCharType = DocumentFormat.OpenXml.Wordprocessing.FieldCharValues.Separate }));
            paragraph.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Run(rprFactory(), new DocumentFormat.OpenXml.Wordprocessing.Text(" ")));
            paragraph.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Run(rprFactory(), new DocumentFormat.OpenXml.Wordprocessing.FieldChar { FieldCharType = DocumentFormat.OpenXml.Wordprocessing.FieldCharValues.End }));
        }

        /// <summary>Tabla de control de revisiones: fila de títulos y fila con revisión, fecha, descripción, quién elaboró y quién revisó.</summary>
        public static DocumentFormat.OpenXml.Wordprocessing.Table BuildPartiesTable(TitleBlockSettings c,
            string elaboroNombre, string revisoNombre, string tituloRevision, string tituloFecha,
            string tituloDescripcion, string tituloElaboro, string tituloReviso, string descripcion)
        {
            // Row one is the title row, filled with the accent colour and with white bold text;
            // row two holds the values with no fill.
            var tabla = TablaControlRevisiones(c.Acento);
            // TableHeader makes Word repeat the title row at the top of each page if the table
            // breaks across pages.
            tabla.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.TableRow(
                new DocumentFormat.OpenXml.Wordprocessing.TableRowProperties(new DocumentFormat.OpenXml.Wordprocessing.TableHeader()),
                Celda(tituloRevision, true, c.Acento, "FFFFFF", 600),
                Celda(tituloFecha, true, c.Acento, "FFFFFF", 900),
                Celda(tituloDescripcion, true, c.Acento, "FFFFFF", 1700),
                Celda(tituloElaboro, true, c.Acento, "FFFFFF", 900),
                Celda(tituloReviso, true, c.Acento, "FFFFFF", 900)));
            // Revision and date come from the settings; the names go through PrimeraPalabra, which
            // returns them unchanged and turns blank or "—" into an empty cell.
            tabla.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.TableRow(
                Celda(c.Revision, false, null, null, 600),
                Celda(c.Fecha, false, null, null, 900),
                Celda(descripcion, false, null, null, 1700),
                Celda(PrimeraPalabra(elaboroNombre), false, null, null, 900),
                Celda(PrimeraPalabra(revisoNombre), false, null, null, 900)));
            return tabla;
        }

        /// <summary>Celda de firma: imagen (si la hay) + etiqueta + nombre + cargo + empresa + rol.</summary>
        public static DocumentFormat.OpenXml.Wordprocessing.TableCell BuildSignatureCell(DocumentFormat.OpenXml.Packaging.MainDocumentPart mainPart,
            string rol, string nombre, string cargo, string empresa, string? firmaPath, string colorRol, int cargoAncho, uint firmaDocId)
        {
            // cargoAncho is the cell width, written with the invariant culture in the same
            // percentage units as the other cells.
            var celda = new DocumentFormat.OpenXml.Wordprocessing.TableCell(new DocumentFormat.OpenXml.Wordprocessing.TableCellProperties(
                new DocumentFormat.OpenXml.Wordprocessing.TableCellWidth { Width = cargoAncho.ToString(System.Globalization.CultureInfo.InvariantCulture), Type = DocumentFormat.OpenXml.Wordprocessing.TableWidthUnitValues.Pct }));
            // With an existing file, the signature is scaled to fit 4.0 x 1.6 cm. firmaDocId
            // becomes the drawing id, which needs to differ from the ids of other drawings in the
            // document, such as 101 used for the logo.
            if (!string.IsNullOrWhiteSpace(firmaPath) && File.Exists(firmaPath))
            {
                var drawing = BuildImageDrawing(mainPart, firmaPath!, 4.0, 1.6, firmaDocId);
                // An embed that fails still leaves an empty centred paragraph, so the label lines
                // below keep their place.
                celda.AppendChild(drawing != null ? BuildCenteredParagraph(new DocumentFormat.OpenXml.Wordprocessing.Run(drawing)) : BuildCenteredParagraph());
            }
            else
            {
                // Without a signature image, a spacer paragraph with 10 pt before takes its place.
                // KeepNext holds it on the same page as the label that follows.
                celda.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Paragraph(
                    new DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties(new DocumentFormat.OpenXml.Wordprocessing.SpacingBetweenLines { Before = "200", After = "0" }, new DocumentFormat.OpenXml.Wordprocessing.KeepNext())));
            }
            // The label line is always written, grey at 10 pt; the lines below appear only for
            // non-blank values, in the order name, position, company and role.
            celda.AppendChild(BuildCenteredParagraph(CreateRun(App.Resources.StringTable.GetString2476(), CreateRunProperties(false, Gris, 20))));
            if (!string.IsNullOrWhiteSpace(nombre))
                celda.AppendChild(BuildCenteredParagraph(CreateRun(nombre, CreateRunProperties(true, null, 19))));
            if (!string.IsNullOrWhiteSpace(cargo))
                celda.AppendChild(BuildCenteredParagraph(CreateRun(cargo, CreateRunProperties(false, "595959", 17))));
            if (!string.IsNullOrWhiteSpace(empresa))
                celda.AppendChild(BuildCenteredParagraph(CreateRun(empresa, CreateRunProperties(false, "595959", 17))));
            // The role prints last, bold, in capitals and in the colour passed in.
            if (!string.IsNullOrWhiteSpace(rol))
                celda.AppendChild(BuildCenteredParagraph(CreateRun(rol, CreateRunProperties(true, colorRol, 16, mayusculas: true))));
            return celda;
        }

        /// <summary>Tabla sin bordes a todo el ancho, con disposición fija y sin márgenes verticales de celda.</summary>
        public static DocumentFormat.OpenXml.Wordprocessing.Table BuildDefaultTable()
        {
            // Fixed layout makes Word keep the set cell widths instead of fitting columns to
            // content. The zero top and bottom cell margins keep the header table tight.
            var tabla = new DocumentFormat.OpenXml.Wordprocessing.Table();
            tabla.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.TableProperties(
                new DocumentFormat.OpenXml.Wordprocessing.TableWidth { Width = "9000", Type = DocumentFormat.OpenXml.Wordprocessing.TableWidthUnitValues.Pct },
                new DocumentFormat.OpenXml.Wordprocessing.TableLayout { Type = DocumentFormat.OpenXml.Wordprocessing.TableLayoutValues.Fixed },
                new DocumentFormat.OpenXml.Wordprocessing.TableBorders(
                    new DocumentFormat.OpenXml.Wordprocessing.TopBorder { Val = DocumentFormat.OpenXml.Wordprocessing.BorderValues.None },
                    new DocumentFormat.OpenXml.Wordprocessing.BottomBorder { Val = DocumentFormat.OpenXml.Wordprocessing.BorderValues.None },
                    new DocumentFormat.OpenXml.Wordprocessing.LeftBorder { Val = DocumentFormat.OpenXml.Wordprocessing.BorderValues.None },
                    new DocumentFormat.OpenXml.Wordprocessing.RightBorder { Val = DocumentFormat.OpenXml.Wordprocessing.BorderValues.None },
                    new DocumentFormat.OpenXml.Wordprocessing.InsideHorizontalBorder { Val = DocumentFormat.OpenXml.Wordprocessing.BorderValues.None },
                    new DocumentFormat.OpenXml.Wordprocessing.InsideVerticalBorder { Val = DocumentFormat.OpenXml.Wordprocessing.BorderValues.None }),
                new DocumentFormat.OpenXml.Wordprocessing.TableCellMarginDefault(
                    new DocumentFormat.OpenXml.Wordprocessing.TopMargin { Width = "0", Type = DocumentFormat.OpenXml.Wordprocessing.TableWidthUnitValues.Dxa },
                    new DocumentFormat.OpenXml.Wordprocessing.BottomMargin { Width = "0", Type = DocumentFormat.OpenXml.Wordprocessing.TableWidthUnitValues.Dxa })));
            return tabla;
        }

        /// <summary>
        /// Outer borders use the accent colour at 0.5 pt (Size 4 in eighths of a point). Inside
        /// borders use a colour from the string table.
        /// </summary>
        private static DocumentFormat.OpenXml.Wordprocessing.Table TablaControlRevisiones(string acento)
        {
            var tabla = new DocumentFormat.OpenXml.Wordprocessing.Table();
            tabla.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.TableProperties(
                new DocumentFormat.OpenXml.Wordprocessing.TableWidth { Width = "9000", Type = DocumentFormat.OpenXml.Wordprocessing.TableWidthUnitValues.Pct },
                new DocumentFormat.OpenXml.Wordprocessing.TableBorders(
                    new DocumentFormat.OpenXml.Wordprocessing.TopBorder { Val = DocumentFormat.OpenXml.Wordprocessing.BorderValues.Single, Size = 4, Color = acento },
                    new DocumentFormat.OpenXml.Wordprocessing.BottomBorder { Val = DocumentFormat.OpenXml.Wordprocessing.BorderValues.Single, Size = 4, Color = acento },
                    new DocumentFormat.OpenXml.Wordprocessing.LeftBorder { Val = DocumentFormat.OpenXml.Wordprocessing.BorderValues.Single, Size = 4, Color = acento },
                    new DocumentFormat.OpenXml.Wordprocessing.RightBorder { Val = DocumentFormat.OpenXml.Wordprocessing.BorderValues.Single, Size = 4, Color = acento },
                    new DocumentFormat.OpenXml.Wordprocessing.InsideHorizontalBorder { Val = DocumentFormat.OpenXml.Wordprocessing.BorderValues.Single, Size = 4, Color = App.Resources.StringTable.GetString2478() },
                    new DocumentFormat.OpenXml.Wordprocessing.InsideVerticalBorder { Val = DocumentFormat.OpenXml.Wordprocessing.BorderValues.Single, Size = 4, Color = App.Resources.StringTable.GetString2478() })));
            return tabla;
        }

        /// <summary>
        /// Builds one revision-table cell with centred text at 8.5 pt (17 half-points), vertically
        /// centred. Shading is added only when a fill colour is given, and a null text colour
        /// leaves the run with the default colour.
        /// </summary>
        private static DocumentFormat.OpenXml.Wordprocessing.TableCell Celda(string texto, bool negrita, string? fondo, string? colorTexto, int ancho)
        {
            var tcPr = new DocumentFormat.OpenXml.Wordprocessing.TableCellProperties(
                new DocumentFormat.OpenXml.Wordprocessing.TableCellWidth { Width = ancho.ToString(System.Globalization.CultureInfo.InvariantCulture), Type = DocumentFormat.OpenXml.Wordprocessing.TableWidthUnitValues.Pct });
            // Shading must come before vertical alignment in tcPr, so it is appended first.
            if (fondo != null)
                tcPr.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Shading { Val = DocumentFormat.OpenXml.Wordprocessing.ShadingPatternValues.Clear, Fill = fondo });
            tcPr.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.TableCellVerticalAlignment { Val = DocumentFormat.OpenXml.Wordprocessing.TableVerticalAlignmentValues.Center });
            var p = new DocumentFormat.OpenXml.Wordprocessing.Paragraph(
                new DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties(
                    new DocumentFormat.OpenXml.Wordprocessing.Justification { Val = DocumentFormat.OpenXml.Wordprocessing.JustificationValues.Center },
                    new DocumentFormat.OpenXml.Wordprocessing.SpacingBetweenLines { Before = App.Resources.StringTable.GetString2479(), After = App.Resources.StringTable.GetString2479() }),
                CreateRun(texto, CreateRunProperties(negrita, colorTexto, 17)));
            return new DocumentFormat.OpenXml.Wordprocessing.TableCell(tcPr, p);
        }

        /// <summary>
        /// Paragraph with the given alignment, no spacing after, and line spacing taken from the
        /// string table using the Auto rule, in 240ths of a line.
        /// </summary>
        private static DocumentFormat.OpenXml.Wordprocessing.Paragraph Paragraph(DocumentFormat.OpenXml.Wordprocessing.JustificationValues alineacion, DocumentFormat.OpenXml.Wordprocessing.Run run) =>
            new(new DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties(
                    new DocumentFormat.OpenXml.Wordprocessing.Justification { Val = alineacion },
                    new DocumentFormat.OpenXml.Wordprocessing.SpacingBetweenLines { After = "0", Line = App.Resources.StringTable.GetString1605(), LineRule = DocumentFormat.OpenXml.Wordprocessing.LineSpacingRuleValues.Auto }),
                run);

        /// <summary>
        /// Joins only the parts that are not null, blank or an em dash "—", after trimming each
        /// one. For example, Texto(" · ", "A ", "", "—", "B") gives "A · B", and all-blank parts
        /// give an empty string.
        /// </summary>
        private static string Texto(string sep, params string?[] partes) => string.Join(sep, partes.Where(p => !string.IsNullOrWhiteSpace(p) && p != "—").Select(p => p!.Trim()));
        /// <summary>
        /// Returns the whole string unchanged; null, blank or a lone "—" become empty.
        /// </summary>
        private static string PrimeraPalabra(string? nombre) => string.IsNullOrWhiteSpace(nombre) || nombre == "—" ? "" : nombre!;

        /// <summary>
        /// Embeds the file as an image part of the given part and returns an inline drawing that
        /// refers to it by that part's relationship id. The drawing is only valid inside that same
        /// part. Any failure is logged and yields null, so callers must handle a missing drawing.
        /// </summary>
        public static DocumentFormat.OpenXml.Wordprocessing.Drawing? BuildImageDrawing(DocumentFormat.OpenXml.Packaging.OpenXmlPart part, string imagePath, double maxWidthCm, double maxHeightCm, uint docId)
        {
            try
            {
                // The type comes from the file extension only; any extension not listed is stored
                // as PNG.
                var imagePartType = Path.GetExtension(imagePath).ToLowerInvariant() switch
                {
                    ".jpg" or ".jpeg" => DocumentFormat.OpenXml.Packaging.ImagePartType.Jpeg,
                    ".bmp" => DocumentFormat.OpenXml.Packaging.ImagePartType.Bmp,
                    ".gif" => DocumentFormat.OpenXml.Packaging.ImagePartType.Gif,
                    _ => DocumentFormat.OpenXml.Packaging.ImagePartType.Png
                };

                // Only header, footer and main document parts are accepted; any other part throws,
                // which the outer catch turns into a logged null.
                DocumentFormat.OpenXml.Packaging.ImagePart imagePart = part switch
                {
                    DocumentFormat.OpenXml.Packaging.HeaderPart hp => hp.AddImagePart(imagePartType),
                    DocumentFormat.OpenXml.Packaging.FooterPart fp => fp.AddImagePart(imagePartType),
                    DocumentFormat.OpenXml.Packaging.MainDocumentPart mp => mp.AddImagePart(imagePartType),
                    _ => throw new NotSupportedException()
                };

                using (var stream = File.OpenRead(imagePath))
                    imagePart.FeedData(stream);

                string relationshipId = part.GetIdOfPart(imagePart);

                // The aspect ratio is height over width. If System.Drawing cannot read the file,
                // the failure is logged and the image is sized as three times wider than tall.
                double ratio = 1.0 / 3.0;
                try { using var img = System.Drawing.Image.FromFile(imagePath); ratio = (double)img.Height / img.Width; }
                catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("WordReportHelper.AddImageToPart", "No se pudo incrustar la imagen", ex); }

                // The image is fitted into the box: full width first, then height and width shrink
                // together if the height would overflow. For a 400 x 200 px logo in 3.6 x 1.5 cm:
                // cy = 3.6 x 0.5 = 1.8 > 1.5, so cy = 1.5 and cx = 3.0 cm.
                double cx = maxWidthCm;
                double cy = cx * ratio;
                if (cy > maxHeightCm) { cy = maxHeightCm; cx = cy / ratio; }
                // EMU per centimetre is 360000, so 3.0 x 1.5 cm becomes 1,080,000 x 540,000 EMU.
                // The same size is written to both the inline extent and the picture transform.
                long widthEmu = (long)(cx * 360000d);
                long heightEmu = (long)(cy * 360000d);

                return new DocumentFormat.OpenXml.Wordprocessing.Drawing(
                    new DocumentFormat.OpenXml.Drawing.Wordprocessing.Inline(
                        new DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent { Cx = widthEmu, Cy = heightEmu },
                        new DocumentFormat.OpenXml.Drawing.Wordprocessing.EffectExtent { LeftEdge = 0L, TopEdge = 0L, RightEdge = 0L, BottomEdge = 0L },
                        new DocumentFormat.OpenXml.Drawing.Wordprocessing.DocProperties { Id = docId, Name = "Imagen " + docId.ToString() },
                        new DocumentFormat.OpenXml.Drawing.Wordprocessing.NonVisualGraphicFrameDrawingProperties(new DocumentFormat.OpenXml.Drawing.GraphicFrameLocks { NoChangeAspect = true }),
                        new DocumentFormat.OpenXml.Drawing.Graphic(
                            new DocumentFormat.OpenXml.Drawing.GraphicData(
                                new DocumentFormat.OpenXml.Drawing.Pictures.Picture(
                                    new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualPictureProperties(
                                        new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualDrawingProperties { Id = 0U, Name = "Imagen " + docId.ToString() },
                                        new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualPictureDrawingProperties()),
                                    new DocumentFormat.OpenXml.Drawing.Pictures.BlipFill(
                                        new DocumentFormat.OpenXml.Drawing.Blip { Embed = relationshipId },
                                        new DocumentFormat.OpenXml.Drawing.Stretch(new DocumentFormat.OpenXml.Drawing.FillRectangle())),
                                    new DocumentFormat.OpenXml.Drawing.Pictures.ShapeProperties(
                                        new DocumentFormat.OpenXml.Drawing.Transform2D(
                                            new DocumentFormat.OpenXml.Drawing.Offset { X = 0L, Y = 0L },
                                            new DocumentFormat.OpenXml.Drawing.Extents { Cx = widthEmu, Cy = heightEmu }),
                                        new DocumentFormat.OpenXml.Drawing.PresetGeometry(new DocumentFormat.OpenXml.Drawing.AdjustValueList()) { Preset = DocumentFormat.OpenXml.Drawing.ShapeTypeValues.Rectangle })))
                    { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }))
                    {
                        // Zero distances and an empty effect extent keep the inline image flush
                        // with the surrounding text, so the cell or paragraph height is set only
                        // by the image itself.
                        DistanceFromTop = 0U,
                        DistanceFromBottom = 0U,
                        DistanceFromLeft = 0U,
                        DistanceFromRight = 0U
                    });
            }
            catch (Exception ex)
            {
                // Logs the failure and returns null instead of throwing, so a bad image file does
                // not stop the report from being built.
                Diagnostics2.ErrorLogger.LogException("WordReportHelper.AddImageToPart", "No se pudo incrustar la imagen", ex);
                return null;
            }
        }

        /// <summary>
        /// Centred paragraph with 5 pt after and KeepNext, so stacked lines such as those in a
        /// signature cell stay on one page. The children are appended in the order given.
        /// </summary>
        internal static DocumentFormat.OpenXml.Wordprocessing.Paragraph BuildCenteredParagraph(params DocumentFormat.OpenXml.OpenXmlElement[] hijos)
        {
            var p = new DocumentFormat.OpenXml.Wordprocessing.Paragraph(new DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties(
                new DocumentFormat.OpenXml.Wordprocessing.Justification { Val = DocumentFormat.OpenXml.Wordprocessing.JustificationValues.Center },
                new DocumentFormat.OpenXml.Wordprocessing.SpacingBetweenLines { After = "100" },
                new DocumentFormat.OpenXml.Wordprocessing.KeepNext()));
            foreach (var h in hijos) p.AppendChild(h);
            return p;
        }
    }
}
