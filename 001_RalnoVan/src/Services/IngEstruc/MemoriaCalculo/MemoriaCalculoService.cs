/*
 * Lays out a multi-page A4 structural calculation report with PdfSharp from a StructuralModel and
 * an EmpresaInfo, and saves it to the given path. Generate creates the document and one DS
 * page-state object, then calls one Draw method per numbered section in a fixed order. Each
 * section writes through shared helpers (Banner, SubTitle, Para, Table, SimpleTable) that read and
 * advance ds.Y and start a new page through ds.Check or ds.NewPage when the next block would pass
 * the content bottom. DS owns the current page and its XGraphics, counts pages and draws the
 * header and footer frame on every body page. Fonts come from a resolver registered in the static
 * constructor before any document is opened, and section numbers after 6 depend on whether the
 * model has been analysed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using RalnoVan.Models.IngEstruc;
using RalnoVan.Helpers;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;

namespace RalnoVan.Services.IngEstruc.MemoriaCalculo
{
    public static partial class MemoriaCalculoService
    {
        // ── Page geometry ────────────────────────────────────────────────────────
        private const double PW   = 595.28;   // A4 width  pt
        /// <summary>
        /// Page size and margins are in PDF points (1/72 inch). Every position below is an absolute
        /// coordinate measured from the top-left corner of the page.
        /// </summary>
        private const double PH   = 841.89;   // A4 height pt
        private const double ML   = 56.7;     // left margin  (2 cm)
        private const double MR   = 42.5;     // right margin (1.5 cm)
        private const double MT   = 50.0;     // top margin
        private const double MB   = 45.0;     // bottom margin
        /// <summary>
        /// 595.28 − 56.7 − 42.5 = 496.08 pt. Banners, tables and paragraphs span this width, and
        /// column arrays written as "CW − n" make their last column take whatever is left.
        /// </summary>
        private const double CW   = PW - ML - MR;   // content width
        private const double HH   = 40.0;     // header height
        private const double FH   = 22.0;     // footer height
        /// <summary>
        /// 50 + 40 + 6 = 96 pt: the y where the content of every body page starts, just under the
        /// header band drawn by DrawPageFrame.
        /// </summary>
        private const double CTOP = MT + HH + 6;    // content top
        /// <summary>
        /// 841.89 − 45 − 22 − 6 = 768.89 pt: no block may extend past this y. DS.Check, the row
        /// loop in Table and DrawForceBar all compare against it before drawing.
        /// </summary>
        private const double CBOT = PH - MB - FH - 6;   // content bottom limit

        // ── Colour palette ───────────────────────────────────────────────────────
        private static readonly XColor cBlue    = XColor.FromArgb(21, 101, 192);
        private static readonly XColor cBlueMd  = XColor.FromArgb(30, 136, 229);
        private static readonly XColor cBlueLt  = XColor.FromArgb(227, 242, 253);
        private static readonly XColor cDark    = XColor.FromArgb(33, 33, 33);
        private static readonly XColor cGray    = XColor.FromArgb(97, 97, 97);
        private static readonly XColor cGrayLt  = XColor.FromArgb(245, 245, 245);
        private static readonly XColor cBorder  = XColor.FromArgb(200, 200, 200);
        private static readonly XColor cWhite   = XColors.White;
        /// <summary>
        /// cRed and cGreen colour the text of failing and passing rows in Table. The matching pale
        /// row backgrounds are built inline there.
        /// </summary>
        private static readonly XColor cRed     = XColor.FromArgb(198, 40, 40);
        private static readonly XColor cGreen   = XColor.FromArgb(27, 94, 32);

        // Nombre y versión del programa, tomados de la versión del ensamblado.
        private static readonly string Programa = ProgramaConVersion();

        /// <summary>
        /// Runs once, to initialise Programa. The version parts are joined in invariant culture, so
        /// the separators are always dots whatever the machine's regional settings. When the
        /// assembly reports no version, only the bare program name is returned.
        /// </summary>
        private static string ProgramaConVersion()
        {
            Version v = typeof(MemoriaCalculoService).Assembly.GetName().Version;
            return v == null
                ? "RalnoVan"
                : string.Format(CultureInfo.InvariantCulture, "RalnoVan {0}.{1}.{2}.{3}",
                    v.Major, v.Minor, v.Build, v.Revision);
        }

        // Resolver de fuentes que lee los TTF de la carpeta Fonts de Windows.
        // Se registra antes del primer documento.
        private sealed class WinFontResolver : PdfSharp.Fonts.IFontResolver
        {
            /// <summary>
            /// Resolved once per process from the Windows folder. Font files are looked up only
            /// here, never on a PdfSharp search path.
            /// </summary>
            private static readonly string _fontsDir =
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts");

            /// <summary>
            /// Keys are a family name plus "#b", "#i" or "#bi" for the style. The same keys are the
            /// face names handed back to GetFont, so both methods must agree on them. The comparer
            /// ignores case, so "arial#B" also matches.
            /// </summary>
            private static readonly Dictionary<string, string> _map =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["Arial"]            = "arial.ttf",
                    ["Arial#b"]          = "arialbd.ttf",
                    ["Arial#i"]          = "ariali.ttf",
                    ["Arial#bi"]         = "arialbi.ttf",
                    ["Times New Roman"]  = "times.ttf",
                    ["Times New Roman#b"]= "timesbd.ttf",
                    ["Courier New"]      = "cour.ttf",
                    ["Courier New#b"]    = "courbd.ttf",
                };

            public PdfSharp.Fonts.FontResolverInfo? ResolveTypeface(
                string familyName, bool bold, bool italic)
            {
                // Builds the style-specific key. For example, Arial bold-italic gives "Arial#bi",
                // and Times New Roman italic gives "Times New Roman#i".
                string key = familyName
                    + (bold && italic ? "#bi" : bold ? "#b" : italic ? "#i" : "");
                // Fallback order is exact style, then the family's regular face, then Arial. For
                // example, "Times New Roman#i" is not mapped, so it resolves to the upright "Times
                // New Roman" face. Any unmapped family ends up drawn in Arial.
                if (_map.ContainsKey(key))        return new PdfSharp.Fonts.FontResolverInfo(key);
                if (_map.ContainsKey(familyName)) return new PdfSharp.Fonts.FontResolverInfo(familyName);
                return new PdfSharp.Fonts.FontResolverInfo("Arial");
            }

            public byte[]? GetFont(string faceName)
            {
                // faceName is one of the keys returned by ResolveTypeface, so a lookup hit names a
                // TTF file. Its bytes are read from disk on every call.
                if (_map.TryGetValue(faceName, out string? file))
                {
                    string fp = Path.Combine(_fontsDir, file);
                    if (File.Exists(fp)) return File.ReadAllBytes(fp);
                }
                // Null is returned both for an unknown face name and for a mapped file that does
                // not exist in the Fonts folder.
                return null;
            }
        }

        /// <summary>
        /// Runs before the first static member of the class is used, so the resolver is in place
        /// before Generate builds any PdfDocument. A failure here is only logged, and text drawing
        /// then depends on whatever resolver PdfSharp has.
        /// </summary>
        static MemoriaCalculoService()
        {
            // Se registra el resolver de fuentes de Windows antes de que PdfSharp
            // abra su primer documento. Idempotente: si ya hay uno activo, no se
            // toca.
            try
            {
                if (PdfSharp.Fonts.GlobalFontSettings.FontResolver == null)
                    PdfSharp.Fonts.GlobalFontSettings.FontResolver = new WinFontResolver();
            }
            catch (Exception ex) { Log.Debug($"{nameof(MemoriaCalculoService)}.{nameof(MemoriaCalculoService)}: {ex.GetType().Name}: {ex.Message}"); }
        }

        // ── Public entry point ───────────────────────────────────────────────────

        public static string Generate(
            StructuralModel model,
            EmpresaInfo empresa,
            string outputPath,
            Stream?  modelImageStream    = null,
            Stream?  deformedImageStream = null,
            bool modelImageRequested = false,
            bool deformedImageRequested = false,
            Stream?  diagramImageStream  = null,
            string? diagramCaption = null,
            bool incluirVerificacion = true)
        {
            // These Info fields become the PDF's document properties. Only the title and author
            // change per report.
            var doc = new PdfDocument();
            doc.Info.Title   = "Memoria de Cálculo — " + empresa.NombreProyecto;
            doc.Info.Subject = "Análisis Estructural por el Método de la Rigidez Directa (FEM)";
            doc.Info.Author  = empresa.NombreIngeniero;
            doc.Info.Creator = Programa + " — Módulo Ing-Estruc";

            // Every section shares this single DS, so the order of the calls below is also their
            // order on the pages. Each call continues at the y left by the previous one.
            var ds = new DS(doc, empresa, model);

            // Cover page
            DrawCover(ds, modelImageStream, modelImageRequested);

            // Body pages – new page for each major section
            ds.NewPage();

            Banner(ds, "1", "DATOS GENERALES DEL PROYECTO");
            DrawDatosGenerales(ds);

            // Moves section 2 to a new page when less than 220 pt remain, so its banner does not
            // sit at the page bottom with little of its content. Sections 1–3 otherwise flow one
            // after another on the same page.
            ds.Check(220);
            Banner(ds, "2", "MATERIALES Y PROPIEDADES MECÁNICAS");
            DrawMateriales(ds);

            ds.Check(220);
            Banner(ds, "3", "SECCIONES TRANSVERSALES");
            DrawSecciones(ds);

            // Sections 4 and 5 always start on a new page, while section 6 only breaks when fewer
            // than 280 pt remain.
            ds.NewPage();
            Banner(ds, "4", "GEOMETRÍA DEL MODELO ANALÍTICO");
            DrawGeometria(ds);

            ds.NewPage();
            Banner(ds, "5", "CARGAS Y COMBINACIONES (E.020 · E.030 · E.060)");
            DrawCargas(ds);

            ds.Check(280);
            Banner(ds, "6", "ANÁLISIS ESTRUCTURAL — MÉTODO DE RIGIDEZ DIRECTA");
            DrawAnalisis(ds);

            // The result sections 7–12 are only produced for an analysed model. Otherwise section
            // 7 becomes "OBSERVACIONES" and DrawConclusiones prints the steps still pending, so
            // the numbering differs between the two kinds of report.
            if (model.IsAnalyzed)
            {
                ds.NewPage();
                Banner(ds, "7", "RESULTADOS — DESPLAZAMIENTOS Y DERIVAS");
                DrawDesplazamientos(ds);

                ds.NewPage();
                Banner(ds, "8", "RESULTADOS — FUERZAS INTERNAS EN ELEMENTOS");
                DrawFuerzasInternas(ds);

                ds.Check(200);
                Banner(ds, "9", "REACCIONES EN APOYOS");
                DrawReacciones(ds);

                // Leaving out the member check shifts no later number: the diagrams stay section
                // 11 and the conclusions section 12.
                if (incluirVerificacion)
                {
                    ds.NewPage();
                    Banner(ds, "10", "VERIFICACIÓN DE ELEMENTOS (ACI 318-19)");
                    DrawVerificacion(ds);
                }

                // A supplied deformed-shape image gets section 11 with the picture and the bar
                // charts. When it was requested but not produced, section 11 holds a placeholder
                // box instead. When it was neither requested nor supplied, no section 11 is
                // printed.
                if (deformedImageStream != null)
                {
                    ds.NewPage();
                    Banner(ds, "11", "DIAGRAMAS DE RESULTADOS");
                    DrawDiagramas(ds, deformedImageStream);
                }
                else if (deformedImageRequested)
                {
                    ds.NewPage();
                    Banner(ds, "11", "DIAGRAMAS DE RESULTADOS");
                    DrawImagePlaceholder(ds, "Render 3D no disponible",
                        "No se pudo capturar la imagen de la forma deformada. Abra la pestaña Render 3D antes de exportar para incluirla.");
                }

                // The element diagram is drawn after whatever section 11 content exists, with no
                // banner of its own here. It is drawn even when section 11 was left out.
                if (diagramImageStream != null)
                    DrawDiagramaElemento(ds, diagramImageStream, diagramCaption);

                // Reserves 300 pt so the conclusions banner, text and signature block are less
                // likely to split across pages.
                ds.Check(300);
                Banner(ds, "12", "CONCLUSIONES Y CUMPLIMIENTO NORMATIVO");
            }
            else
            {
                ds.Check(300);
                Banner(ds, "7", "OBSERVACIONES");
            }
            // Runs for both branches. Its own IsAnalyzed test chooses between the conclusions and
            // the list of pending steps.
            DrawConclusiones(ds);

            // The document is written only here, after every page is complete. The returned path
            // is the caller's argument, unchanged.
            doc.Save(outputPath);
            return outputPath;
        }

        // ── Cover page ───────────────────────────────────────────────────────────

        private static void DrawCover(DS ds, Stream? logoImg, bool modelImageRequested = false)
        {
            // The cover page has no header or footer frame, and its y starts at MT. Every element
            // on the cover is placed at fixed coordinates, not through ds.Y.
            XGraphics g = ds.NewPage(cover: true);

            // Full-bleed header bar
            g.DrawRectangle(Br(cBlue), 0, 0, PW, 180);

            // Logo placeholder / image
            double yLogo = 0;
            // A logo is first limited to 160 pt wide, converting pixels to points with 72 / dpi,
            // and then to 100 pt tall, keeping its aspect ratio. For example, 600×300 px at 96 dpi
            // gives 450 pt, capped to 160 × 80. yLogo then becomes 30 + 80 + 10 = 120.
            if (ds.Emp.HasLogo)
            {
                try
                {
                    using var ms = new MemoryStream(ds.Emp.LogoBytes);
                    var img = XImage.FromStream(ms);
                    double lw = Math.Min(160, img.PixelWidth * 72.0 / img.HorizontalResolution);
                    double lh = lw * img.PixelHeight / img.PixelWidth;
                    if (lh > 100) { lh = 100; lw = lh * img.PixelWidth / img.PixelHeight; }
                    double lx = ML, ly = 30;
                    g.DrawImage(img, lx, ly, lw, lh);
                    yLogo = ly + lh + 10;
                }
                catch { yLogo = 40; }
            }
            else
            {
                yLogo = 40;
            }

            // Company name
            g.DrawString(ds.Emp.NombreEmpresa.ToUpper(), F(18, true),
                Br(cWhite), new XRect(ML, yLogo > 130 ? 130 : yLogo, CW, 28),
                XStringFormats.TopLeft);

            // Company address
            string compLine = string.Join("  ·  ", new[] { ds.Emp.Direccion, ds.Emp.Ciudad, ds.Emp.Telefono }
                .Where(s => !string.IsNullOrWhiteSpace(s)));
            // Blank address, city and phone entries are dropped before joining, so no stray
            // separators appear. With yLogo = 120, the line goes at 146. Once yLogo exceeds 145,
            // it is pinned at 155.
            if (compLine.Length > 0)
                g.DrawString(compLine, F(10), Br(XColor.FromArgb(187, 222, 251)),
                    new XRect(ML, yLogo > 145 ? 155 : yLogo + 26, CW, 18),
                    XStringFormats.TopLeft);

            // Accent bar
            g.DrawRectangle(Br(XColor.FromArgb(13, 71, 161)), 0, 180, PW, 3);

            // Document title
            double yT = 200;
            g.DrawString("MEMORIA DE CÁLCULO ESTRUCTURAL", F(24, true),
                Br(cBlue), new XRect(ML, yT, CW, 34), XStringFormats.TopLeft);
            g.DrawLine(new XPen(cBlue, 2.5), ML, yT + 36, ML + 280, yT + 36);

            g.DrawString("Análisis Estructural — Método de la Rigidez Directa (FEM)", F(11, false, true),
                Br(cGray), new XRect(ML, yT + 44, CW, 18), XStringFormats.TopLeft);

            // Project info box
            double bx = ML, by = 270, bw = CW, bh = 190;
            // The box has a fixed 190 pt height. Seven filled rows use 28 + 7 × 18 = 154 pt, so
            // they fit without measuring.
            g.DrawRectangle(Pen(cBorder, 0.8), Br(XColor.FromArgb(250, 250, 250)), bx, by, bw, bh);
            g.DrawRectangle(Br(cBlueLt), bx, by, bw, FH);
            g.DrawString("DATOS DEL PROYECTO", F(8, true), Br(cBlue),
                new XRect(bx + 10, by + 5, bw - 20, 14), XStringFormats.TopLeft);

            var projRows = new[]
            {
                ("Proyecto:",         ds.Emp.NombreProyecto),
                ("N° Proyecto:",      ds.Emp.NumeroProyecto),
                ("Ubicación:",        ds.Emp.UbicacionProyecto),
                ("Cliente:",          ds.Emp.Cliente),
                ("Norma de diseño:",  ds.Emp.NormaDiseno),
                ("Revisión:",         ds.Emp.Revision),
                ("Fecha:",            ds.Emp.Fecha.ToString("dd 'de' MMMM 'de' yyyy", new CultureInfo("es-MX"))),
            };
            // Rows with an empty value are skipped and advance only 2 pt. The labels stay aligned
            // in the fixed 110 pt label column.
            double ry = by + 28;
            foreach (var (lbl, val) in projRows)
            {
                if (string.IsNullOrWhiteSpace(val)) { ry += 2; continue; }
                g.DrawString(lbl, F(9, true), Br(cGray),
                    new XRect(bx + 14, ry, 110, 14), XStringFormats.TopLeft);
                g.DrawString(val, F(9), Br(cDark),
                    new XRect(bx + 128, ry, bw - 142, 14), XStringFormats.TopLeft);
                ry += 18;
            }

            // Professional box
            double bx2 = ML, by2 = 490, bw2 = CW, bh2 = 120;
            // The lower box repeats the layout of the project box, with a wider 130 pt label
            // column for the longer labels.
            g.DrawRectangle(Pen(cBorder, 0.8), Br(XColor.FromArgb(250, 250, 250)), bx2, by2, bw2, bh2);
            g.DrawRectangle(Br(XColor.FromArgb(232, 245, 233)), bx2, by2, bw2, FH);
            g.DrawString("RESPONSABLE TÉCNICO", F(8, true), Br(cGreen),
                new XRect(bx2 + 10, by2 + 5, bw2 - 20, 14), XStringFormats.TopLeft);

            var profRows = new[]
            {
                ("Ingeniero responsable:", ds.Emp.NombreIngeniero),
                ("Título:",                ds.Emp.TituloIngeniero),
                ("N° Licencia / Cédula:",  ds.Emp.NumeroLicencia),
                ("Correo electrónico:",    ds.Emp.Email),
            };
            double ry2 = by2 + 28;
            foreach (var (lbl, val) in profRows)
            {
                // Blank professional fields are skipped without any spacing, so the rows that
                // remain close up.
                if (string.IsNullOrWhiteSpace(val)) continue;
                g.DrawString(lbl, F(9, true), Br(cGray),
                    new XRect(bx2 + 14, ry2, 130, 14), XStringFormats.TopLeft);
                g.DrawString(val, F(9), Br(cDark),
                    new XRect(bx2 + 148, ry2, bw2 - 162, 14), XStringFormats.TopLeft);
                ry2 += 18;
            }

            // Signature image
            if (ds.Emp.HasFirma)
            {
                try
                {
                    using var ms = new MemoryStream(ds.Emp.FirmaBytes);
                    var img = XImage.FromStream(ms);
                    // The signature is drawn at a fixed 100×80 pt at the right of the professional
                    // box, without keeping the image's aspect ratio.
                    g.DrawImage(img, ML + CW - 120, by2 + 26, 100, 80);
                }
                catch (Exception ex) { Log.Debug($"{nameof(MemoriaCalculoService)}.{nameof(DrawCover)}: {ex.GetType().Name}: {ex.Message}"); }
            }

            // Structural model image
            if (logoImg != null)
            {
                try
                {
                    // Rewinds the stream first, so a stream that was just written and left at its
                    // end is still read from its start.
                    logoImg.Position = 0;
                    var img = XImage.FromStream(logoImg);
                    // The model image is at most 380 pt wide and 180 pt tall, and never so tall
                    // that it or its caption reaches the bottom strip, with aspect kept. For
                    // example, 1200×900 px gives 380 × 285, capped to about 204 × 153, and it is
                    // centred across CW at y 635.
                    double maxW = Math.Min(CW, 380);
                    double iw = maxW;
                    double ih = iw * img.PixelHeight / img.PixelWidth;
                    double maxH = Math.Min(180, PH - 36 - 635 - 18);
                    if (ih > maxH) { ih = maxH; iw = ih * img.PixelWidth / img.PixelHeight; }
                    double ix = ML + (CW - iw) / 2;
                    double iy = 635;
                    g.DrawRectangle(Pen(cBorder, 0.5), Br(cGrayLt), ix - 4, iy - 4, iw + 8, ih + 8);
                    g.DrawImage(img, ix, iy, iw, ih);
                    g.DrawString("Modelo analítico estructural", F(8, false, true), Br(cGray),
                        new XRect(ix, iy + ih + 4, iw, 14), XStringFormats.TopLeft);
                }
                catch (Exception ex) { Log.Debug($"{nameof(MemoriaCalculoService)}.{nameof(DrawCover)}: {ex.GetType().Name}: {ex.Message}"); }
            }
            else if (modelImageRequested)
            {
                // The 3D model was requested for the cover but no image was
                // produced. Say so instead of leaving a blank space that looks
                // like a missing section.
                double iw = 380, ih = 120;
                // The placeholder box is centred like the image it replaces, starting at y 655,
                // with its two lines centred inside it.
                double ix = ML + (CW - iw) / 2, iy = 655;
                g.DrawRectangle(Pen(cBorder, 0.8), Br(cGrayLt), ix, iy, iw, ih);
                g.DrawString("Render 3D no disponible", F(11, true), Br(cGray),
                    new XRect(ix, iy + ih / 2 - 16, iw, 16), XStringFormats.TopCenter);
                g.DrawString("Abra la pestaña Render 3D antes de exportar para incluir la imagen.",
                    F(8, false, true), Br(cGray),
                    new XRect(ix, iy + ih / 2 + 4, iw, 14), XStringFormats.TopCenter);
            }

            // Bottom strip
            g.DrawRectangle(Br(cBlue), 0, PH - 36, PW, 36);
            // Both strip texts share one rectangle. One is left-aligned and the other
            // right-aligned, so they sit at opposite ends of the same line. The right one uses the
            // clock time when the report is generated.
            g.DrawString($"Documento confidencial  ·  {ds.Emp.NombreEmpresa}  ·  {ds.Emp.Fecha:yyyy}",
                F(8), Br(XColor.FromArgb(187, 222, 251)),
                new XRect(ML, PH - 24, CW, 14), XStringFormats.TopLeft);
            g.DrawString($"Generado por {Programa}  ·  {DateTime.Now:yyyy-MM-dd HH:mm}",
                F(8), Br(XColor.FromArgb(187, 222, 251)),
                new XRect(ML, PH - 24, CW, 14), XStringFormats.TopRight);
        }

        // ── Page frame ───────────────────────────────────────────────────────────

        private static void DrawPageFrame(DS ds, XGraphics g)
        {
            // Header
            g.DrawRectangle(Br(cBlue), ML, MT, CW, 3);
            // The company name is limited to 55 % of CW on the left. The project title is
            // right-aligned across the full width on the same baseline.
            g.DrawString(ds.Emp.NombreEmpresa, F(8.5, true),
                Br(cBlue), new XRect(ML, MT + 6, CW * 0.55, 14), XStringFormats.TopLeft);
            g.DrawString("Memoria de Cálculo  —  " + ds.Emp.NombreProyecto, F(7.5),
                Br(cGray), new XRect(ML, MT + 6, CW, 14), XStringFormats.TopRight);
            // PageNum already includes the cover, so numbering on body pages starts at 2. The date
            // is the report date from EmpresaInfo, not the generation time.
            g.DrawString($"Pág. {ds.PageNum}  |  Rev.: {ds.Emp.Revision}  |  {ds.Emp.Fecha:dd/MM/yyyy}", F(7),
                Br(cGray), new XRect(ML, MT + 20, CW, 12), XStringFormats.TopRight);
            // The rule is drawn 2 pt above the end of the header band. Content starts at CTOP, 8
            // pt below the rule.
            g.DrawLine(Pen(cBlueMd, 0.5), ML, MT + HH - 2, ML + CW, MT + HH - 2);

            // Footer
            double fy = PH - MB - FH;
            // The footer starts at PH − MB − FH, which is 28 pt below CBOT, so content that
            // respects CBOT never touches it.
            g.DrawLine(Pen(cBorder, 0.5), ML, fy, ML + CW, fy);
            g.DrawString(ds.Model.NormCode, F(7), Br(cGray),
                new XRect(ML, fy + 5, CW * 0.65, 14), XStringFormats.TopLeft);
            g.DrawString($"© {ds.Emp.NombreEmpresa} — Uso exclusivo para el proyecto indicado", F(7),
                Br(cGray), new XRect(ML, fy + 5, CW, 14), XStringFormats.TopRight);
        }

        // ── Layout helpers ───────────────────────────────────────────────────────

        private static void Banner(DS ds, string num, string title)
        {
            // Reserving 48 pt lets the 26 pt bar and its 4 pt gap move to a new page together with
            // at least one line of what follows.
            ds.Check(48);
            XGraphics g = ds.G;
            double y = ds.Y;
            g.DrawRectangle(Br(cBlue), ML, y, CW, 26);
            g.DrawString("  " + num + ". " + title, F(10, true),
                Br(cWhite), new XRect(ML, y + 5, CW, 18), XStringFormats.TopLeft);
            // The next block starts 4 pt below the 26 pt bar.
            ds.Y = y + 30;
        }

        private static void SubTitle(DS ds, string text)
        {
            // Moves to a new page unless the 19 pt band plus one line fits. Content continues 5 pt
            // below the band.
            ds.Check(28);
            XGraphics g = ds.G;
            double y = ds.Y;
            g.DrawRectangle(Br(cBlueLt), ML, y, CW, 19);
            g.DrawLine(Pen(cBlue, 2.5), ML, y, ML, y + 19);
            g.DrawString("   " + text, F(9, true),
                Br(cBlue), new XRect(ML, y + 3, CW, 14), XStringFormats.TopLeft);
            ds.Y = y + 24;
        }

        private static void Para(DS ds, string text, double indent = 0)
        {
            int lines = Math.Max(1, (int)Math.Ceiling(text.Length / 85.0));
            ds.Check(Math.Max(22, lines * 13 + 4));
            XGraphics g = ds.G;
            double y = ds.Y;
            // XTextFormatter wraps the text inside CW − indent, in a box up to 200 pt tall. The
            // height it used is not returned, so ds.Y is advanced by an estimate instead.
            var fmt = new XTextFormatter(g);
            fmt.DrawString(text, F(9), Br(cDark), new XRect(ML + indent, y, CW - indent, 200));
            // The estimate assumes about 85 characters per line at 13 pt per line. For example,
            // 200 characters give ceil(2.35) = 3 lines, and y advances 3 × 13 + 4 = 43 pt. Empty
            // text still counts as one line.
            ds.Y = y + lines * 13 + 4;
        }

        private static void Sp(DS ds, double h = 8) => ds.Y += h;

        /// <summary>
        /// NaN and infinities print as a dash. Values of one million or more switch to one-decimal
        /// scientific notation, so 2 345 000 prints as "2.3e+6". Smaller values use the caller's
        /// format.
        /// </summary>
        private static string Num(double v, string fmt) =>
            double.IsNaN(v) || double.IsInfinity(v) ? "—" :
            Math.Abs(v) >= 1e6 ? v.ToString("0.0e+0") : v.ToString(fmt);

        private static void DrawImagePlaceholder(DS ds, string title, string detail)
        {
            // Reserves the 100 pt box plus spacing, then leaves 10 pt below it for the next block.
            ds.Check(120);
            XGraphics g = ds.G;
            double y = ds.Y;
            double h = 100;
            g.DrawRectangle(Pen(cBorder, 0.8), Br(cGrayLt), ML, y, CW, h);
            g.DrawString(title, F(11, true), Br(cGray),
                new XRect(ML, y + h / 2 - 18, CW, 16), XStringFormats.TopCenter);
            g.DrawString(detail, F(8, false, true), Br(cGray),
                new XRect(ML + 20, y + h / 2 + 2, CW - 40, 28), XStringFormats.TopCenter);
            ds.Y = y + h + 10;
        }

        private static void Table(DS ds, string[] headers, double[] cols,
            IEnumerable<(string[] cells, bool? ok)> rows)
        {
            // The table width is the sum of the column widths, not CW. headers must have no more
            // entries than cols, because each header reads cols[i].
            double totalW = cols.Sum();
            double x0 = ML;
            const double rowH  = 15;
            const double headH = 18;

            // Checks for the header plus about two rows before starting. This avoids a header left
            // alone at the page bottom.
            ds.Check(48);

            double y = ds.Y;

            // Header row
            void DrawHeader()
            {
                // The local function draws at the captured y and advances it. After a page break
                // it is called again, so every page of a long table repeats its header.
                ds.G.DrawRectangle(Br(cBlue), x0, y, totalW, headH);
                double x = x0;
                for (int i = 0; i < headers.Length; i++)
                {
                    ds.G.DrawString(headers[i], F(7.5, true), Br(cWhite),
                        new XRect(x + 4, y + 3, cols[i] - 6, 14), XStringFormats.TopLeft);
                    if (i < headers.Length - 1)
                        ds.G.DrawLine(Pen(XColor.FromArgb(66, 140, 212), 0.5), x + cols[i], y, x + cols[i], y + headH);
                    x += cols[i];
                }
                y += headH;
            }

            DrawHeader();

            bool alt = false;
            foreach (var (cells, ok) in rows)
            {
                // A row that would pass CBOT moves to a new page. ds.Y is written back before
                // NewPage, which resets ds.Y to CTOP, and the local y takes that value before the
                // header is redrawn.
                if (y + rowH > CBOT)
                {
                    ds.Y = y;
                    ds.NewPage();
                    y = ds.Y;
                    DrawHeader();
                }

                // ok = true gives a green background, false a red one, and null alternates grey
                // and white. alt toggles on every row, so the stripe pattern continues past
                // coloured rows.
                XColor bg = ok == true  ? XColor.FromArgb(232, 245, 233) :
                            ok == false ? XColor.FromArgb(255, 235, 238) :
                                          alt ? cGrayLt : cWhite;

                ds.G.DrawRectangle(Br(bg), x0, y, totalW, rowH);
                ds.G.DrawRectangle(Pen(cBorder, 0.3), x0, y, totalW, rowH);

                double x2 = x0;
                // Extra cells beyond the column count are ignored. A short row simply leaves its
                // last columns blank.
                for (int c = 0; c < Math.Min(cells.Length, cols.Length); c++)
                {
                    // Cells starting with a digit, '-' or '+' are right-aligned as numbers. A cell
                    // starting with "—" or "−", which are different characters, stays
                    // left-aligned. For example, "-3.20" is right-aligned while "—" is not.
                    var alignR = cells[c].Length > 0 && (char.IsDigit(cells[c][0]) || cells[c][0] == '-' || cells[c][0] == '+');
                    ds.G.DrawString(cells[c], F(7.5), Br(ok == true ? cGreen : ok == false ? cRed : cDark),
                        new XRect(x2 + 3, y + 2, cols[c] - 7, rowH - 3),
                        alignR ? XStringFormats.TopRight : XStringFormats.TopLeft);

                    if (c < cols.Length - 1)
                        ds.G.DrawLine(Pen(cBorder, 0.3), x2 + cols[c], y, x2 + cols[c], y + rowH);
                    x2 += cols[c];
                }
                y += rowH;
                alt = !alt;
            }

            // Bottom border + left/right outer border
            ds.G.DrawRectangle(Pen(cBorder, 0.6), x0, ds.Y + headH, totalW, y - ds.Y - headH);
            // The next block starts 8 pt below the last row.
            ds.Y = y + 8;
        }

        private static void SimpleTable(DS ds, string[] headers, double[] cols,
            IEnumerable<string[]> rows, int maxRows = 40)
        {
            // The rows are materialised once, so both the count and the rows come from a single
            // enumeration.
            var list = rows.ToList();
            // Long lists are cut to maxRows, and a note gives the number left out. For example, 57
            // rows with the default 40 print 40 rows and the note "… y 17 fila(s) adicional(es)".
            if (list.Count > maxRows)
            {
                // SimpleTable rows carry no pass or fail flag, so they always get the neutral
                // alternating background.
                Table(ds, headers, cols, list.Take(maxRows).Select(r => (r, (bool?)null)));
                Sp(ds, 2);
                Para(ds, $"… y {list.Count - maxRows} fila(s) adicional(es) omitidas por brevedad; " +
                          "el detalle completo se conserva en el modelo analítico.");
            }
            else
            {
                Table(ds, headers, cols, list.Select(r => (r, (bool?)null)));
            }
        }

        // ── Section: Datos generales ──────────────────────────────────────────

        private static void DrawDatosGenerales(DS ds)
        {
            // The date uses the es-MX culture, so the month is spelled out in Spanish regardless
            // of the machine's settings. The blank entries of the address and contact lines are
            // filtered out before joining.
            SubTitle(ds, "Identificación del Proyecto");
            SimpleTable(ds,
                new[] { "Campo", "Valor" },
                new[] { 160.0, CW - 160 },
                new[]
                {
                    new[] { "Nombre del proyecto",      ds.Emp.NombreProyecto },
                    new[] { "Número de proyecto",       ds.Emp.NumeroProyecto },
                    new[] { "Ubicación / Dirección",    ds.Emp.UbicacionProyecto },
                    new[] { "Cliente / Propietario",    ds.Emp.Cliente },
                    new[] { "Fecha de elaboración",     ds.Emp.Fecha.ToString("dd 'de' MMMM 'de' yyyy", new CultureInfo("es-MX")) },
                    new[] { "Revisión",                 ds.Emp.Revision },
                    new[] { "Código de diseño",         ds.Emp.NormaDiseno },
                    new[] { "Software de análisis",     Programa + " — Módulo Ing-Estruc" },
                    new[] { "Método de análisis",       "Rigidez Directa (Elementos Finitos, 3D)" },
                    new[] { "Ingeniero responsable",    ds.Emp.NombreIngeniero + " — " + ds.Emp.TituloIngeniero },
                    new[] { "N° Licencia profesional",  ds.Emp.NumeroLicencia },
                    new[] { "Empresa elaboradora",      ds.Emp.NombreEmpresa },
                    new[] { "Dirección de la empresa",  string.Join(", ", new[] { ds.Emp.Direccion, ds.Emp.Ciudad }.Where(s => !string.IsNullOrWhiteSpace(s))) },
                    new[] { "Teléfono / correo",        string.Join("  ·  ", new[] { ds.Emp.Telefono, ds.Emp.Email }.Where(s => !string.IsNullOrWhiteSpace(s))) },
                });

            Sp(ds, 10);
            SubTitle(ds, "Resumen del Modelo Estructural");
            // The node and element counts come from the model's own properties. The fixed and
            // pinned counts are recomputed here from the node flags.
            SimpleTable(ds,
                new[] { "Parámetro", "Valor" },
                new[] { 200.0, CW - 200 },
                new[]
                {
                    new[] { "Número de nodos",           ds.Model.NodeCount.ToString() },
                    new[] { "Número de elementos",       ds.Model.ElementCount.ToString() },
                    new[] { "Grados de libertad (DOF totales)", ds.Model.DOFCount.ToString() },
                    new[] { "Nodos con apoyo fijo",      ds.Model.Nodes.Count(n => n.IsFixed).ToString() },
                    new[] { "Nodos articulados",         ds.Model.Nodes.Count(n => n.IsPinned).ToString() },
                    new[] { "Columnas",                  ds.Model.Elements.Count(e => e.Type == ElementType.Column).ToString() },
                    new[] { "Vigas",                     ds.Model.Elements.Count(e => e.Type == ElementType.Beam).ToString() },
                    new[] { "Estado del análisis",       ds.Model.IsAnalyzed ? "Analizado" : "Pendiente de análisis" },
                    new[] { "Integridad del modelo",     ds.Model.EsIncompleto
                        ? $"INCOMPLETO — {ds.Model.Descartados.Count} elemento(s) del modelo analítico no pudieron leerse y quedaron fuera del análisis"
                        : "Completo — todos los elementos estructurales del modelo se incorporaron al análisis" },
                });

            // An incomplete model puts a warning into the report, followed by one line per element
            // that was left out. This keeps it visible in the signed document as well as on
            // screen.
            if (ds.Model.EsIncompleto)
            {
                Sp(ds, 8);
                Para(ds, "ADVERTENCIA: el modelo analítico empleado en esta memoria está incompleto. Los " +
                         "elementos que se listan a continuación no pudieron leerse del modelo de Revit y " +
                         "quedaron fuera del análisis, por lo que las derivas, el cortante basal y las " +
                         "solicitaciones de diseño que figuran en este documento corresponden a una " +
                         "estructura distinta de la modelada. Debe corregirse el modelo y repetirse el " +
                         "análisis antes de firmar esta memoria.");
                Sp(ds, 8);
                foreach (var e in ds.Model.Descartados)
                    Para(ds, $"· {e}");
            }

            // Model-reading notices are printed one paragraph each. Every Para checks the page
            // again, so a long list continues onto new pages.
            if (ds.Model.Avisos.Count > 0)
            {
                Sp(ds, 8);
                Para(ds, "Observaciones de la lectura del modelo de Revit, que el responsable debe revisar:");
                foreach (var a in ds.Model.Avisos)
                    Para(ds, $"· {a}");
            }
        }

        // ── Section: Materiales ───────────────────────────────────────────────

        private static void DrawMateriales(DS ds)
        {
            Para(ds, "Las propiedades mecánicas de los materiales se leen del recurso estructural de cada " +
                      "material en Revit y son las que se emplean en el análisis y en el diseño:");
            Sp(ds, 8);
            // Columns that have no value for a material, a zero or negative f'c or fy, print as a
            // dash instead of 0.
            SimpleTable(ds,
                new[] { "ID", "Material", "Tipo", "E (MPa)", "G (MPa)", "ν", "γ (kN/m³)", "f'c (MPa)", "fy (MPa)" },
                new[] { 28.0, 115, 58, 54, 54, 30, 55, 55, 55 },
                ds.Model.Materials.Select(m => new[]
                {
                    m.Id.ToString(), m.Name, m.Type.ToString(),
                    m.E.ToString("N0"), m.G.ToString("N0"), m.Nu.ToString("F2"),
                    m.UnitWeight.ToString("F1"),
                    m.Fc > 0 ? m.Fc.ToString("F0") : "—",
                    m.Fy > 0 ? m.Fy.ToString("F0") : "—",
                }));
            Sp(ds, 8);
            // The note describes the rule used for E and G. This method only prints the values
            // already on each material.
            Para(ds, "Nota: cuando el recurso del material no define el módulo de elasticidad del concreto " +
                      "se toma Ec = 4700√f'c (MPa), equivalente a 15 000√f'c en kg/cm² (E.060). " +
                      "El módulo de cortante es G = E / [2(1+ν)]. " +
                      "El peso unitario se obtiene de la densidad del recurso.");
        }

        // ── Section: Secciones ────────────────────────────────────────────────

        private static void DrawSecciones(DS ds)
        {
            Para(ds, "Las secciones transversales asignadas a los elementos estructurales son:");
            Sp(ds, 8);
            // The inertias and J are divided by 10⁶ to match the "×10⁶" in the headers. For
            // example, Ix = 2.5·10⁹ mm⁴ prints as "2500.00".
            SimpleTable(ds,
                new[] { "ID", "Nombre", "Forma", "b (mm)", "h (mm)",
                        "A (mm²)", "Ix (mm⁴)×10⁶", "Iy (mm⁴)×10⁶", "J (mm⁴)×10⁶" },
                new[] { 26.0, 74, 62, 44, 44, 60, 62, 62, 62 },
                ds.Model.Sections.Select(s => new[]
                {
                    s.Id.ToString(), s.Name, s.Shape.ToString(),
                    s.B.ToString("F0"), s.H.ToString("F0"),
                    s.Area.ToString("N0"),
                    (s.Ix / 1e6).ToString("F2"),
                    (s.Iy / 1e6).ToString("F2"),
                    (s.J  / 1e6).ToString("F2"),
                }));
            Sp(ds, 8);
            Para(ds, "Las propiedades de sección se calculan analíticamente. Para secciones rectangulares: " +
                      "A = b·h; Ix = b·h³/12; Iy = h·b³/12. La torsión J se calcula por la fórmula de Saint-Venant.");
        }

        // ── Section: Geometría ────────────────────────────────────────────────

        private static void DrawGeometria(DS ds)
        {
            SubTitle(ds, "Coordenadas Nodales");
            Para(ds, "Sistema de referencia: X (longitudinal), Y (transversal), Z (vertical). Coordenadas en metros.");
            Sp(ds, 8);
            // Node coordinates are divided by 1000 so the table is in metres, as its header says.
            // The support label checks IsFixed first, then IsPinned, then any fixed translation. A
            // node with only rotations fixed is labelled "Libre" here but appears as "Parcial" in
            // the restraint table below.
            SimpleTable(ds,
                new[] { "ID", "X (m)", "Y (m)", "Z (m)", "Apoyo" },
                new[] { 34.0, 66, 66, 66, CW - 232 },
                ds.Model.Nodes.Select(n => new[]
                {
                    "N" + n.Id,
                    (n.X / 1000).ToString("F3"),
                    (n.Y / 1000).ToString("F3"),
                    (n.Z / 1000).ToString("F3"),
                    n.IsFixed   ? "Empotramiento" :
                    n.IsPinned  ? "Articulación"  :
                    (n.FixUx || n.FixUy || n.FixUz) ? "Parcial" : "Libre",
                }));

            Sp(ds, 10);
            SubTitle(ds, "Definición de Elementos");
            Para(ds, "Elementos tipo Marco 3D de Euler-Bernoulli (12 GDL/elemento). Longitudes en metros.");
            Sp(ds, 8);
            // Element lengths are divided by 1000 to print in metres. The section and material
            // columns use the names of the objects each element references.
            SimpleTable(ds,
                new[] { "ID", "Tipo", "Nodo I", "Nodo J", "L (m)", "Sección", "Material" },
                new[] { 34.0, 54, 46, 46, 46, 104, CW - 330 },
                ds.Model.Elements.Select(e => new[]
                {
                    e.Label,
                    e.Type.ToString(),
                    "N" + e.NodeI.Id,
                    "N" + e.NodeJ.Id,
                    (e.Length / 1000).ToString("F3"),
                    e.Section.Name,
                    e.Material.Name,
                }));

            Sp(ds, 10);
            SubTitle(ds, "Condiciones de Apoyo (Grados de Libertad Restringidos)");
            Sp(ds, 8);
            // Only nodes with at least one fixed degree of freedom are listed, so a model with no
            // supports prints just the header row.
            var restrNodes = ds.Model.Nodes
                .Where(n => n.FixUx || n.FixUy || n.FixUz || n.FixRx || n.FixRy || n.FixRz)
                .ToList();
            SimpleTable(ds,
                new[] { "Nodo", "Fix Ux", "Fix Uy", "Fix Uz", "Fix Rx", "Fix Ry", "Fix Rz", "Tipo" },
                new[] { 44.0, 48, 48, 48, 48, 48, 48, CW - 332 },
                restrNodes.Select(n => new[]
                {
                    "N" + n.Id,
                    n.FixUx ? "X" : "—",
                    n.FixUy ? "X" : "—",
                    n.FixUz ? "X" : "—",
                    n.FixRx ? "X" : "—",
                    n.FixRy ? "X" : "—",
                    n.FixRz ? "X" : "—",
                    n.IsFixed ? "Empotramiento" : n.IsPinned ? "Articulación" : "Parcial",
                }));
        }

        // ── Section: Cargas ───────────────────────────────────────────────────

        private static void DrawCargas(DS ds)
        {
            SubTitle(ds, "Casos de Carga");
            Para(ds, "Carga muerta (CM): peso propio de vigas y columnas, más el peso de losas y muros " +
                      "leído del modelo y repartido sobre las vigas de cada piso. Carga viva (CV) por piso " +
                      "según la E.020. Sismo (Sx, Sy) por el método estático de la E.030 y viento (Wx, Wy) " +
                      "según la E.020.");
            Sp(ds, 8);
            // The load case list is printed as stored. Each combination below refers to these
            // cases by Id.
            SimpleTable(ds,
                new[] { "ID", "Nombre", "Tipo", "Símbolo" },
                new[] { 30.0, 160, 100, CW - 290 },
                ds.Model.LoadCases.Select(c => new[]
                {
                    c.Id.ToString(), c.Name, c.Type.ToString(), c.Symbol,
                }));

            Sp(ds, 10);
            SubTitle(ds, "Combinaciones de Carga — E.060");
            Para(ds, "Se aplican las combinaciones de resistencia de la E.060: 1,4CM + 1,7CV; " +
                      "1,25(CM + CV) ± S; 0,9CM ± S, y sus equivalentes con viento:");
            Sp(ds, 8);
            SimpleTable(ds,
                new[] { "ID", "Nombre", "Tipo", "Factores" },
                new[] { 30.0, 140, 55, CW - 225 },
                ds.Model.Combinations.Select(c => new[]
                {
                    c.Id.ToString(), c.Name, c.Type.ToString(),
                    string.Concat(c.Factors.Select((f, i) =>
                    {
                        // El signo se escribe aparte y el factor en valor absoluto:
                        // en las filas ±S el signo es lo que distingue la combinación.
                        var lc = ds.Model.LoadCases.FirstOrDefault(l => l.Id == f.Key);
                        // The sign is written as its own token, with the absolute value after it.
                        // For example, factors CM 1.25, CV 1.25 and Sx −1 give "1.25·CM + 1.25·CV
                        // − 1.00·Sx". A negative first factor gets a bare "−" with no leading
                        // space.
                        string signo = f.Value < 0 ? (i == 0 ? "−" : " − ")
                                                   : (i == 0 ? ""  : " + ");
                        // When a combination refers to a load case Id not in LoadCases, the raw
                        // key is printed in place of the symbol.
                        return string.Format("{0}{1:F2}·{2}", signo, Math.Abs(f.Value), lc?.Symbol ?? f.Key.ToString());
                    })),
                }));

            Sp(ds, 10);
            Para(ds, "NOTA: las combinaciones de tipo LRFD son de resistencia; la de servicio (CM + CV) " +
                      "usa las cargas sin factorar. Las derivas de entrepiso se verifican con los casos de " +
                      "sismo, no con la envolvente.");

            // The seismic subsection is part of section 5, and it adds nothing when no static
            // seismic result exists.
            DrawSismo(ds);
        }

        // Método estático de la E.030 — Tabla "Factores para determinar la fuerza
        // cortante en la base (modelo de comportamiento elástico)". Se muestra con la
        // memoria de cálculo de cada parámetro, en lugar de un número que el revisor
        // no puede comprobar.
        private static void DrawSismo(DS ds)
        {
            var s = ds.Model.LastSeismic;
            // Without a seismic result, or with a base shear V ≤ 0, the whole subsection is left
            // out.
            if (s == null || s.V <= 0) return;

            Sp(ds, 10);
            SubTitle(ds, "Análisis Sísmico Estático — E.030 (2018)");
            // FraccionViva is a fraction, so 0.25 prints as "25". The 25 % for the roof is fixed
            // text.
            Para(ds, "Fuerza cortante en la base V = (Z·U·C·S / R)·P, con C/R ≥ 0,11. El período " +
                      "fundamental se estima como T = hn / CT y la fuerza se distribuye en altura con el " +
                      "exponente k. El peso sísmico P " +
                      $"suma la carga muerta y el {s.FraccionViva * 100:F0} % de la carga viva (25 % en la azotea).");
            Sp(ds, 8);

            // Each parameter is printed with the precision of its table row, so the reader can
            // retrace V = (Z·U·C·S / R)·P from the printed values.
            SimpleTable(ds,
                new[] { "Parámetro", "Valor" },
                new[] { 260.0, CW - 260 },
                new[]
                {
                    new[] { "Factor de zona Z",
                        s.Z.ToString("F2") },
                    new[] { "Factor de uso U",
                        s.U.ToString("F2") },
                    new[] { "Factor de suelo S  ·  Tp  ·  TL",
                        $"{s.S:F2}  ·  {s.Tp:F2} s  ·  {s.TL:F2} s" },
                    new[] { "Altura hn  ·  CT",
                        $"{s.HnM:F2} m  ·  {s.CT:F0}" },
                    new[] { "Período T = hn / CT",
                        $"{s.T:F3} s" },
                    new[] { "Factor de amplificación sísmica C",
                        s.C.ToString("F3") },
                    new[] { "R = R0 · Ia · Ip",
                        $"{s.R0:F1} · {s.Ia:F2} · {s.Ip:F2} = {s.R:F2}  ({ClasifIrregularidad(s)})" },
                    new[] { "Coeficiente ZUCS/R",
                        s.ZUCS_R.ToString("F4") },
                    new[] { "Exponente k",
                        s.K.ToString("F2") },
                    new[] { "Peso sísmico P (kN)",
                        s.P.ToString("N1") },
                    new[] { "Fuerza cortante en la base V (kN)",
                        s.V.ToString("N1") },
                });

            Sp(ds, 6);
            // Stories are listed from the highest Index down, so the top floor comes first as in
            // an elevation.
            SimpleTable(ds,
                new[] { "Piso", "Altura (m)", "Peso Pi (kN)", "Fuerza Fi (kN)" },
                new[] { 70.0, 110, 140, CW - 320 },
                s.Stories.OrderByDescending(p => p.Index).Select(p => new[]
                {
                    p.Index.ToString(),
                    p.HeightM.ToString("F2"),
                    p.WeightKN.ToString("N1"),
                    p.ForceKN.ToString("N1"),
                }));

            Sp(ds, 6);
            Para(ds, "Las fuerzas de cada piso se reparten entre sus nudos en proporción al peso que " +
                      "reciben y se aplican por separado en X (Sx) y en Y (Sy). Este análisis no incluye la " +
                      "excentricidad accidental (5 % de la dimensión en planta); debe considerarse al " +
                      "verificar la torsión.");

            if (s.Warnings.Count > 0)
            {
                Sp(ds, 8);
                foreach (var w in s.Warnings) Para(ds, "· " + w);
            }

            // The structure is "regular" only when both Ia and Ip equal 1 within 1e-9. Any
            // reduction factor makes it "irregular".
            string ClasifIrregularidad(SeismicResult r) =>
                (Math.Abs(r.Ia - 1.0) < 1e-9 && Math.Abs(r.Ip - 1.0) < 1e-9) ? "regular" : "irregular";
        }

        // ── Section: Análisis ─────────────────────────────────────────────────

        private static void DrawAnalisis(DS ds)
        {
            SubTitle(ds, "Método de la Rigidez Directa (Stiffness Method / FEM)");
            Para(ds, "Se emplea el Método de la Rigidez Directa, también conocido como Método de Elementos Finitos " +
                      "(FEM) para estructuras de marcos espaciales. Cada elemento se modela como un elemento de marco " +
                      "tridimensional de Euler-Bernoulli con 6 grados de libertad (GDL) por nodo (3 traslaciones + " +
                      "3 rotaciones), totalizando 12 GDL por elemento.");
            Sp(ds, 8);
            Para(ds, "La formulación sigue la teoría elástica lineal. La matriz de rigidez global [K] se ensambla " +
                      "mediante la superposición directa de las matrices de rigidez elementales transformadas al " +
                      "sistema de coordenadas globales mediante la matriz de transformación [T]. " +
                      "El sistema K·u = F se resuelve con una factorización directa LDLᵀ en perfil (skyline), una " +
                      "sola vez para todos los casos de carga; en modelos de perfil muy grande se usa el gradiente " +
                      "conjugado precondicionado (Jacobi). Las combinaciones se obtienen por superposición de los casos.");
            Sp(ds, 8);

            SubTitle(ds, "Formulación Matemática");
            Para(ds, "Ecuación gobernante del sistema estructural:");
            Sp(ds, 4);

            // Formula box
            ds.Check(80);
            double fx = ML + 20, fy = ds.Y;
            ds.G.DrawRectangle(Br(cBlueLt), fx, fy, CW - 40, 62);
            ds.G.DrawLine(Pen(cBlue, 2.5), fx, fy, fx, fy + 62);
            ds.G.DrawString("[K]·{u} = {F}", F(12, true), Br(cBlue),
                new XRect(fx + 12, fy + 8, CW - 64, 20), XStringFormats.TopLeft);
            ds.G.DrawString("Donde:  [K] = Matriz de rigidez global ensamblada (libre×libre)", F(8.5),
                Br(cDark), new XRect(fx + 12, fy + 30, CW - 64, 14), XStringFormats.TopLeft);
            ds.G.DrawString("        {u} = Vector de desplazamientos nodales libres  |  {F} = Vector de fuerzas nodales externas", F(8.5),
                Br(cDark), new XRect(fx + 12, fy + 44, CW - 64, 14), XStringFormats.TopLeft);
            ds.Y = fy + 70;

            Sp(ds, 8);
            Para(ds, "La matriz de rigidez elemental en coordenadas locales [ke] (12×12) corresponde al " +
                      "elemento de marco 3D de Euler-Bernoulli. La transformación a coordenadas globales se " +
                      "realiza mediante: [Ke] = [T]ᵀ·[ke]·[T].");
            Sp(ds, 8);

            SubTitle(ds, "Parámetros del Modelo de Análisis");
            Sp(ds, 8);
            // Free degrees of freedom are counted as six per node minus its fixed flags. For
            // example, a fully fixed node adds 0, and a node with only its three translations
            // fixed adds 3.
            int gdlLibres = ds.Model.Nodes.Sum(n =>
                6 - (n.FixUx ? 1 : 0) - (n.FixUy ? 1 : 0) - (n.FixUz ? 1 : 0)
                  - (n.FixRx ? 1 : 0) - (n.FixRy ? 1 : 0) - (n.FixRz ? 1 : 0));
            // The restrained count is whatever remains of DOFCount, so it equals the number of
            // fixed flags only when DOFCount counts six per node.
            int gdlRestr = ds.Model.DOFCount - gdlLibres;
            // When no result set is marked active, the label falls back to the name of the first
            // Dead load case, or to a fixed label when there is none.
            SimpleTable(ds, new[] { "Parámetro", "Valor" }, new[] { 240.0, CW - 240 },
                new[]
                {
                    new[] { "Total de GDL del sistema",           ds.Model.DOFCount.ToString() },
                    new[] { "GDL libres (incógnitas)",            gdlLibres.ToString() },
                    new[] { "GDL restringidos (apoyos)",          gdlRestr.ToString() },
                    new[] { "Tipo de análisis",                   "Estático lineal, primer orden" },
                    new[] { "Hipótesis de material",              "Elástico lineal (Hooke)" },
                    new[] { "Hipótesis de pequeñas deformaciones","Sí" },
                    new[] { "Método de solución",
                        string.IsNullOrEmpty(ds.Model.MetodoSolucion) ? "—" : ds.Model.MetodoSolucion },
                    new[] { "Resultados activos",
                        string.IsNullOrEmpty(ds.Model.ActiveResultSet)
                            ? (ds.Model.LoadCases.FirstOrDefault(l => l.Type == LoadCaseType.Dead)?.Name ?? "Carga Muerta (D)")
                            : ds.Model.ActiveResultSet },
                });

            // Analysis notices are listed only for an analysed model. One Para per notice, so each
            // one can move to a new page on its own.
            if (ds.Model.IsAnalyzed && ds.Model.AvisosAnalisis.Count > 0)
            {
                Sp(ds, 8);
                Para(ds, "Avisos del análisis, que el responsable debe revisar antes de firmar:");
                foreach (var a in ds.Model.AvisosAnalisis)
                    Para(ds, "· " + a);
            }
        }

        // Tabla propia de derivas de entrepiso bajo la norma vigente (E.030, R vigente).
        // Se imprime la columna de mayor deriva de cada entrepiso, identificada, y el
        // cociente contra el límite — para que el revisor corrija el factor y la
        // dirección, no un único número optimista.
        private static void DibujarDerivasE030(DS ds)
        {
            // Directions with no storey rows are dropped. When none remain, nothing is printed,
            // not even the subtitle.
            var derivas = ds.Model.Derivas.Where(d => d.Entrepisos.Count > 0).ToList();
            if (derivas.Count == 0) return;

            // The first remaining direction supplies the code name, regularity, factor and limit
            // used in the paragraph. The table itself prints each row's own limit.
            var basal = derivas[0];
            Sp(ds, 8);
            SubTitle(ds, "Verificación de Derivas de Entrepiso — " + basal.Norma);
            Para(ds, "Los desplazamientos elásticos de los casos de sismo Sx y Sy se multiplican por " +
                     $"{(basal.EsRegular ? "0,75·R" : "0,85·R")} = {basal.Factor:F2} por tratarse de una " +
                     $"estructura {(basal.EsRegular ? "regular" : "irregular")}. Límite de distorsión: " +
                     $"{basal.Limite:F3} (Tabla N°11). En cada entrepiso manda la columna de mayor deriva: " +
                     "la del centro de masas promedia y puede esconder la torsión o un piso blando.");
            Sp(ds, 8);

            // Rows from all directions go into one table. Each row passes e.Cumple as the flag, so
            // passing storeys are green and exceeding ones red. The inelastic displacement is
            // multiplied by 1000 to print in millimetres.
            Table(ds,
                new[] { "Dir.", "Entrepiso", "Columna", "h (m)", "Δ inel. (mm)", "Deriva", "Límite", "Relación", "Estado" },
                new[] { 34.0, 58, 62, 46, 66, 58, 50, 54, CW - 428 },
                derivas.SelectMany(d => d.Entrepisos.Select(e => (new[]
                {
                    d.Direccion,
                    $"Piso {e.Piso}",
                    e.Elemento,
                    Num(e.AlturaM, "F2"),
                    Num(e.DeltaInelasticoM * 1000.0, "F2"),
                    e.Deriva.ToString("F5"),
                    e.Limite.ToString("F3"),
                    e.Ratio.ToString("F2"),
                    e.Cumple ? "CUMPLE" : "EXCEDE",
                }, (bool?)e.Cumple))));

            // A direction without a critical storey is skipped. Otherwise Ratio × 100 gives the
            // share of the limit used, so 0.82 prints as "82 %".
            foreach (var d in derivas)
            {
                var critico = d.Critico;
                if (critico == null) continue;
                Sp(ds, 4);
                Para(ds, d.Cumple
                    ? $"Dirección {d.Direccion}: todos los entrepisos cumplen. El más comprometido es el " +
                      $"piso {critico.Piso} ({critico.Elemento}), con {critico.Ratio * 100:F0} % del límite admisible."
                    : $"Dirección {d.Direccion}: el piso {critico.Piso} ({critico.Elemento}) excede el límite " +
                      $"({critico.Deriva:F5} frente a {critico.Limite:F3}). Debe rigidizarse antes de emitir el proyecto.");
            }
        }

        // ── Section: Desplazamientos ──────────────────────────────────────────

        private static void DrawDesplazamientos(DS ds)
        {
            // This section is drawn only for analysed models, and the maxima use absolute values.
            // The "Resultante máxima" row is the largest single component among Ux, Uy and Uz, not
            // a vector sum.
            var nd = ds.Model.Nodes;
            double maxUx = nd.Max(n => Math.Abs(n.DispUx));
            double maxUy = nd.Max(n => Math.Abs(n.DispUy));
            double maxUz = nd.Max(n => Math.Abs(n.DispUz));
            double maxR  = Math.Max(maxUx, Math.Max(maxUy, maxUz));

            SubTitle(ds, "Resumen de Desplazamientos Máximos");
            SimpleTable(ds,
                new[] { "Dirección", "Desplazamiento máx. (mm)", "Nodo crítico" },
                new[] { 120.0, 180, CW - 300 },
                new[]
                {
                    new[] { "Ux (Longitudinal)", Num(maxUx, "F4"), "N" + nd.OrderByDescending(n => Math.Abs(n.DispUx)).First().Id },
                    new[] { "Uy (Transversal)",  Num(maxUy, "F4"), "N" + nd.OrderByDescending(n => Math.Abs(n.DispUy)).First().Id },
                    new[] { "Uz (Vertical)",     Num(maxUz, "F4"), "N" + nd.OrderByDescending(n => Math.Abs(n.DispUz)).First().Id },
                    new[] { "Resultante máxima",  Num(maxR,  "F4"), "—" },
                });

            // The drift check comes right after the summary, inside section 7. It is left out when
            // the model has no drift results.
            DibujarDerivasE030(ds);

            Sp(ds, 10);
            SubTitle(ds, "Nodos con Mayor Desplazamiento");
            Para(ds, "Desplazamientos en mm, rotaciones en rad. Ordenados de mayor a menor desplazamiento.");
            Sp(ds, 8);
            // Nodes are ranked by squared translation magnitude, with no square root, which gives
            // the same order. SimpleTable keeps only the first 40, so this lists the most
            // displaced nodes.
            SimpleTable(ds,
                new[] { "Nodo", "Ux (mm)", "Uy (mm)", "Uz (mm)", "Rx (rad)", "Ry (rad)", "Rz (rad)" },
                new[] { 38.0, 72, 72, 72, 72, 72, CW - 398 },
                nd.OrderByDescending(n => n.DispUx*n.DispUx + n.DispUy*n.DispUy + n.DispUz*n.DispUz)
                  .Select(n => new[]
                  {
                      "N" + n.Id,
                      Num(n.DispUx, "F4"), Num(n.DispUy, "F4"), Num(n.DispUz, "F4"),
                      Num(n.RotRx, "F6"), Num(n.RotRy, "F6"), Num(n.RotRz, "F6"),
                  }));
        }

        // ── Section: Fuerzas internas ─────────────────────────────────────────

        private static void DrawFuerzasInternas(DS ds)
        {
            Para(ds, "Fuerzas internas obtenidas por el método de rigidez directa. " +
                      "N: fuerza axial; Vy, Vz: cortantes; My_I, My_J: momentos de flexión en Y en nodos I y J; " +
                      "Mz_I, Mz_J: momentos en Z; T: torsión. Valores en kN y kN·m.");
            Sp(ds, 8);
            SimpleTable(ds,
                new[] { "Elem.", "Tipo", "N (kN)", "Vy (kN)", "Vz (kN)",
                        "Mz_I (kN·m)", "Mz_J (kN·m)", "T (kN·m)", "D/C" },
                new[] { 36.0, 50, 52, 52, 52, 60, 60, 55, CW - 417 },
                ds.Model.Elements.Select(el => new[]
                {
                    el.Label,
                    el.Type == ElementType.Column ? "Col." : "Viga",
                    Num(el.AxialForce, "F2"),
                    Num(el.ShearY, "F2"),
                    Num(el.ShearZ, "F2"),
                    Num(el.FlexionEnEjeY ? el.MomentY_I : el.MomentZ_I, "F2"),
                    Num(el.FlexionEnEjeY ? el.MomentY_J : el.MomentZ_J, "F2"),
                    Num(el.MomentX, "F2"),
                    el.UtilizationRatio.ToString("P0"),
                }));

            Sp(ds, 8);
            SubTitle(ds, "Envolvente de Fuerzas Internas");
            var els = ds.Model.Elements;
            // Axial force is ranked by absolute value. Shear and moment use ShearMax and MomentMax
            // exactly as stored.
            var maxN = els.Max(e => Math.Abs(e.AxialForce));
            var maxV = els.Max(e => e.ShearMax);
            var maxM = els.Max(e => e.MomentMax);
            SimpleTable(ds,
                new[] { "Fuerza", "Máximo absoluto", "Elemento crítico" },
                new[] { 140.0, 160, CW - 300 },
                new[]
                {
                    new[] { "Fuerza axial N (kN)", maxN.ToString("F2"),
                             els.OrderByDescending(e => Math.Abs(e.AxialForce)).First().Label },
                    new[] { "Cortante máximo (kN)", maxV.ToString("F2"),
                             els.OrderByDescending(e => e.ShearMax).First().Label },
                    new[] { "Momento máximo (kN·m)", maxM.ToString("F2"),
                             els.OrderByDescending(e => e.MomentMax).First().Label },
                });
        }

        // ── Section: Reacciones ───────────────────────────────────────────────

        private static void DrawReacciones(DS ds)
        {
            Para(ds, "Las reacciones en los apoyos se obtienen por recuperación de las fuerzas de extremo de " +
                      "los elementos que concurren a cada nodo restringido, transformadas a coordenadas globales: " +
                      "R = Σ [T]ᵀ·(kL·uL − rL) − cargas nodales aplicadas. " +
                      "La suma de reacciones verticales (ΣFz) equilibra la carga gravitacional total del modelo.");
            Sp(ds, 8);
            // Only restrained nodes that have a computed reaction are listed. If none qualify, a
            // paragraph replaces both tables.
            var restrNodes = ds.Model.Nodes
                .Where(n => n.HasReaction && (n.FixUx || n.FixUy || n.FixUz || n.FixRx || n.FixRy || n.FixRz))
                .ToList();
            if (!restrNodes.Any())
            {
                Para(ds, "No se calcularon reacciones (el modelo no tiene apoyos o no fue analizado).");
            }
            else
            {
                SimpleTable(ds,
                    new[] { "Nodo", "Fx (kN)", "Fy (kN)", "Fz (kN)", "Mx (kN·m)", "My (kN·m)", "Mz (kN·m)" },
                    new[] { 44.0, 68, 68, 68, 72, 72, CW - 392 },
                    restrNodes.Select(n => new[]
                    {
                        "N" + n.Id,
                        n.ReacFx.ToString("F2"),
                        n.ReacFy.ToString("F2"),
                        n.ReacFz.ToString("F2"),
                        n.ReacMx.ToString("F2"),
                        n.ReacMy.ToString("F2"),
                        n.ReacMz.ToString("F2"),
                    }));

                // The sums include every listed support, so they reflect global equilibrium only
                // for the load set whose results are currently stored.
                double totalFx = restrNodes.Sum(n => n.ReacFx);
                double totalFy = restrNodes.Sum(n => n.ReacFy);
                double totalFz = restrNodes.Sum(n => n.ReacFz);

                Sp(ds, 8);
                SimpleTable(ds,
                    new[] { "Verificación de equilibrio global", "ΣFx (kN)", "ΣFy (kN)", "ΣFz (kN)" },
                    new[] { 200.0, 90, 90, CW - 380 },
                    new[]
                    {
                        new[] { "Suma de reacciones en apoyos",
                                 totalFx.ToString("F2"), totalFy.ToString("F2"), totalFz.ToString("F2") },
                    });

                Sp(ds, 6);
                Para(ds, $"ΣFz = {totalFz:F2} kN corresponde a la resultante vertical de las reacciones; bajo " +
                          "el caso de gravedad debe igualar (con signo opuesto) la carga descendente total. " +
                          "Las componentes horizontales ΣFx y ΣFy ≈ 0 cuando no actúan cargas laterales.");
            }
        }

        // ── Section: Verificación ACI 318-19 ─────────────────────────────────

        private static void DrawVerificacion(DS ds)
        {
            Para(ds, "La verificación de resistencia de los elementos estructurales se realiza conforme a " +
                      "ACI 318-19. La relación de utilización D/C (Demanda/Capacidad) debe ser ≤ 1.00 para " +
                      "cumplimiento. El factor de reducción φ aplicado es φ = 0.90 (flexión), φ = 0.75 (cortante). " +
                      "La capacidad a flexión se evalúa con el ACERO REQUERIDO por la demanda (As_req según " +
                      "ACI §22.2, acotado por As_mín y As_máx), no con un mínimo fijo; la capacidad a cortante " +
                      "incluye el aporte de los estribos: Vn = Vc + Vs (§22.5).");
            Sp(ds, 8);

            // El detalle se ordena por D/C: justo las filas críticas son las que
            // se imprimen, en lugar de listar todos los tramos y portar sólo el
            // máximo del diseño.
            DesignService.EnsureDesigned(ds.Model);
            // Elements are ranked by the larger of the flexure and shear D/C. Passing the top 40
            // through Table, not SimpleTable, keeps the green or red row flag that SimpleTable
            // drops.
            var ordenados = ds.Model.Elements
                .Select(el => (el, el.Design))
                .OrderByDescending(x => Math.Max(x.Design.DcFlex, x.Design.DcShear))
                .ToList();

            SubTitle(ds, "Verificación de Flexión y Cortante (ACI 318-19 §9.5 y §22.5)");
            Sp(ds, 8);

            Table(ds,
                new[] { "Elem.", "Tipo", "Mn (kN·m)", "φMn (kN·m)", "Mu (kN·m)",
                        "Vn (kN)", "φVn (kN)", "Vu (kN)", "D/C", "Estado" },
                new[] { 34.0, 38, 54, 54, 54, 48, 48, 48, 52, CW - 430 },
                ordenados.Take(40).Select(x =>
                {
                    var (el, d) = x;
                    // An element passes only when both flexure and shear pass. The D/C printed is
                    // the larger of the two ratios.
                    bool ok = d.OkFlex && d.OkShear;
                    double dcMax = Math.Max(d.DcFlex, d.DcShear);
                    return (new[]
                    {
                        el.Label,
                        el.Type == ElementType.Column ? "Col." : "Viga",
                        d.Mn.ToString("F1"),
                        d.PhiMn.ToString("F1"),
                        d.Mu.ToString("F1"),
                        d.Vn.ToString("F1"),
                        d.PhiVn.ToString("F1"),
                        d.Vu.ToString("F1"),
                        dcMax.ToString("F2"),
                        ok ? "CUMPLE" : "REVISE",
                    }, (bool?)ok);
                }));

            // The note gives the number of elements not shown. Because of the ranking, all of them
            // have a lower D/C than the last row printed.
            if (ordenados.Count > 40)
            {
                Sp(ds, 2);
                Para(ds, $"Se listan los {40} elementos más solicitados (mayor D/C). " +
                          $"Los {ordenados.Count - 40} elemento(s) restante(s) presentan una relación D/C menor.");
            }

            Sp(ds, 10);
            SubTitle(ds, "Resumen de Relaciones D/C");
            // The summary counts use UtilizationRatio, not the design D/C that ordered the table
            // above. With no elements, DefaultIfEmpty makes the maximum 0, and the label falls
            // back to "-".
            int total   = ds.Model.ElementCount;
            int okCount = ds.Model.Elements.Count(e => e.UtilizationRatio <= 1.0);
            double maxDC = ds.Model.Elements.Select(e => e.UtilizationRatio).DefaultIfEmpty(0).Max();
            var maxElem  = ds.Model.Elements.OrderByDescending(e => e.UtilizationRatio).FirstOrDefault();

            SimpleTable(ds,
                new[] { "Parámetro", "Valor" },
                new[] { 220.0, CW - 220 },
                new[]
                {
                    new[] { "Total de elementos verificados",  total.ToString() },
                    new[] { "Elementos que cumplen (D/C ≤ 1)", okCount.ToString() },
                    new[] { "Elementos que exceden (D/C > 1)", (total - okCount).ToString() },
                    new[] { "Máxima relación D/C",             maxDC.ToString("F3") },
                    new[] { "Elemento más solicitado",         maxElem?.Label ?? "-" },
                    new[] { "Veredicto global",                okCount == total ? "TODOS LOS ELEMENTOS CUMPLEN"
                                                               : $"{total - okCount} ELEMENTO(S) REQUIEREN REVISIÓN" },
                });
        }

        // ── Element diagram: the picture the caller supplies, across the column, with its caption ──

        private static void DrawDiagramaElemento(DS ds, Stream imgStream, string caption)
        {
            try
            {
                imgStream.Position = 0;
                var img = XImage.FromStream(imgStream);
                double w = CW, h = w * img.PixelHeight / img.PixelWidth;
                if (h > 300) { w *= 300 / h; h = 300; }
                ds.Check(h + 24);
                ds.G.DrawImage(img, ML + (CW - w) / 2, ds.Y, w, h);
                ds.Y += h + 4;
                if (!string.IsNullOrEmpty(caption)) Para(ds, caption);
            }
            catch { Para(ds, "[Diagrama del elemento no disponible]"); }
            Sp(ds, 10);
        }

        // ── Section: Diagramas ────────────────────────────────────────────────

        private static void DrawDiagramas(DS ds, Stream imgStream)
        {
            Para(ds, "Vista deformada de la estructura, con los desplazamientos amplificados para visualizarlos. " +
                      "Los desplazamientos reales son los indicados en la tabla de la Sección 7.");
            Sp(ds, 8);

            try
            {
                // Rewinds the stream before decoding, because the caller may have left it at its
                // end.
                imgStream.Position = 0;
                var img = XImage.FromStream(imgStream);
                // The image is at most 420 pt wide and 320 pt tall, with aspect kept. For example,
                // 1600×900 px gives 420 × 236.25 pt. The page check is made only after the final
                // height is known, so the image and its caption stay together.
                double iw = Math.Min(CW, 420);
                double ih = iw * img.PixelHeight / img.PixelWidth;
                if (ih > 320) { ih = 320; iw = ih * img.PixelWidth / img.PixelHeight; }
                ds.Check(ih + 30);
                double ix = ML + (CW - iw) / 2;
                double iy = ds.Y;
                ds.G.DrawRectangle(Pen(cBorder, 0.8), Br(cGrayLt), ix - 6, iy - 6, iw + 12, ih + 12);
                ds.G.DrawImage(img, ix, iy, iw, ih);
                ds.G.DrawString("Figura: Render 3D del modelo analítico / Forma deformada (amplificada)",
                    F(8, false, true), Br(cGray), new XRect(ix, iy + ih + 6, iw, 14), XStringFormats.TopLeft);
                ds.Y = iy + ih + 26;
            }
            catch { Para(ds, "[Imagen de forma deformada no disponible]"); }

            Sp(ds, 10);

            // Bar chart for axial force, shear and moment per element
            if (ds.Model.Elements.Any(e => Math.Abs(e.AxialForce) > 0.01))
            {
                SubTitle(ds, "Diagrama esquemático de Fuerza Axial (N)");
                DrawForceBar(ds, "N (kN)", ds.Model.Elements.Select(e => (e.Label, e.AxialForce)).ToList());
                Sp(ds, 6);
                SubTitle(ds, "Diagrama esquemático de Cortante (Vy)");
                DrawForceBar(ds, "V (kN)", ds.Model.Elements.Select(e => (e.Label, e.ShearMax)).ToList());
                Sp(ds, 6);
                SubTitle(ds, "Diagrama esquemático de Momento Flector (Mz)");
                DrawForceBar(ds, "M (kN·m)", ds.Model.Elements.Select(e => (e.Label, e.MomentMax)).ToList());
            }
        }

        private static void DrawForceBar(DS ds, string unit, List<(string label, double val)> data)
        {
            if (!data.Any()) return;
            // Bars are scaled to 402.08 pt so that the 44 pt label gap, the bar and the 50 pt
            // value text fit inside CW.
            double barW = CW - 94;
            double maxVal = data.Max(d => Math.Abs(d.val));
            // An all-zero series would divide by zero, so the scale becomes 1 and every bar has
            // zero length.
            if (maxVal < 1e-9) maxVal = 1;

            // Asks for the whole chart height, capped at one full content page. For example, 60
            // rows need 60 × 14 + 31 = 871 pt, capped to 672.89, so the chart starts on a fresh
            // page and needs only one break inside its row loop.
            ds.Check(Math.Min(data.Count * 14 + 31, CBOT - CTOP));
            double y = ds.Y;
            ds.G.DrawString(unit, F(7.0, true), Br(cGray), new XRect(ML + 44, y, 120, 10), XStringFormats.TopLeft);
            y += 11;

            foreach (var (label, val) in data)
            {
                // A row that would pass CBOT moves to a new page, using the same write-back of y
                // as Table. The unit label is not repeated on the new page.
                if (y + 12 + 2 > CBOT) { ds.Y = y; ds.NewPage(); y = ds.Y; }
                double barMax = barW;
                // The bar length is proportional to |val| / max, and the colour shows the sign.
                // For example, with a maximum of 200 kN, −50 kN draws a red bar 100.5 pt long.
                double barLen = barMax * Math.Abs(val) / maxVal;
                XColor col = val >= 0 ? XColor.FromArgb(30, 136, 229) : XColor.FromArgb(229, 57, 53);
                ds.G.DrawString(label, F(7.0), Br(cDark), new XRect(ML, y + 2, 40, 12), XStringFormats.TopLeft);
                ds.G.DrawRectangle(Br(col), ML + 44, y, barLen, 12);
                ds.G.DrawString(val.ToString("F1"), F(6.5), Br(cDark), new XRect(ML + 44 + barLen + 3, y + 2, 50, 12), XStringFormats.TopLeft);
                y += 14;
            }
            ds.Y = y + 4;
        }

        // ── Section: Conclusiones ─────────────────────────────────────────────

        private static void DrawConclusiones(DS ds)
        {
            bool analyzed = ds.Model.IsAnalyzed;

            if (analyzed)
            {
                var els    = ds.Model.Elements;
                // allPass requires every element at UtilizationRatio ≤ 1 and every drift direction
                // passing. With no drift results, All returns true, so drifts do not block the
                // verdict.
                var okEls  = els.Where(e => e.UtilizationRatio <= 1.0).ToList();
                double maxDC = els.Select(e => e.UtilizationRatio).DefaultIfEmpty(0).Max();
                var nodes  = ds.Model.Nodes;
                double maxDisp = nodes.Max(n => Math.Max(Math.Abs(n.DispUx),
                    Math.Max(Math.Abs(n.DispUy), Math.Abs(n.DispUz))));
                var derivas  = ds.Model.Derivas.Where(d => d.Entrepisos.Count > 0).ToList();
                bool derivasOk = derivas.All(d => d.Cumple);
                bool allPass = okEls.Count == els.Count && maxDC <= 1.0 && derivasOk;

                Para(ds, $"Con base en el análisis estructural elástico lineal realizado mediante el Método de la " +
                          $"Rigidez Directa para el proyecto \"{ds.Emp.NombreProyecto}\", se presentan las siguientes " +
                          "conclusiones:");
                Sp(ds, 8);
                // When no result set is marked active, the text reads "los casos analizados".
                // Otherwise it quotes the active set's name.
                string quedo = string.IsNullOrEmpty(ds.Model.ActiveResultSet)
                    ? "los casos analizados"
                    : "«" + ds.Model.ActiveResultSet + "»";
                // La deriva crítica es la mayor entre todas las direcciones
                // verificadas y no la del centro de masas.
                var critico = ds.Model.Derivas
                    .Where(d => d.Entrepisos.Count > 0)
                    .Select(d => (nivel: d, entrepiso: d.Critico))
                    .Where(x => x.entrepiso != null)
                    .OrderByDescending(x => x.entrepiso!.Ratio)
                    .FirstOrDefault();
                string lineaDerivas = critico.entrepiso == null
                    ? "No se aplicó sismo, por lo que no se verificaron derivas de entrepiso."
                    : $"La mayor deriva de entrepiso E.030 es {critico.entrepiso.Deriva:F4} " +
                      $"(dirección {critico.nivel.Direccion}, piso {critico.entrepiso.Piso}) " +
                      $"frente al límite {critico.entrepiso.Limite:F3}: " +
                      (derivasOk
                          ? "todos los entrepisos cumplen."
                          : "hay entrepisos que exceden y deben rigidizarse.");

                var conclusiones = new[]
                {
                    $"1. El modelo estructural está conformado por {ds.Model.NodeCount} nodos y {ds.Model.ElementCount} " +
                    $"elementos de marco 3D (Euler-Bernoulli), con un total de {ds.Model.DOFCount} grados de libertad.",
                    $"2. Los resultados corresponden a {quedo} de las combinaciones de la E.060. " +
                    $"El desplazamiento máximo resultante fue de {maxDisp:F4} mm. {lineaDerivas}",
                    $"3. La verificación de resistencia a flexión y cortante según ACI 318-19 muestra que " +
                    $"{okEls.Count} de {els.Count} elementos cumplen con la capacidad requerida (D/C ≤ 1.00). " +
                    (allPass
                        ? "La estructura cumple con los requisitos verificados en esta memoria."
                        : okEls.Count < els.Count
                            ? $"Se recomienda revisar los {els.Count - okEls.Count} elemento(s) con D/C > 1.00."
                            : "Las derivas de entrepiso no cumplen; véase la sección 7."),
                    $"4. La máxima relación de utilización D/C obtenida fue de {maxDC:F3}, " +
                    $"en el elemento {els.OrderByDescending(e => e.UtilizationRatio).First().Label}.",
                    $"5. Los resultados se obtuvieron bajo la hipótesis de comportamiento elástico lineal con el " +
                    "método sísmico estático de la E.030, sin excentricidad accidental ni efectos de segundo orden " +
                    "(P-Δ). Para el diseño definitivo se recomienda el análisis dinámico modal espectral cuando la " +
                    "E.030 lo exija, la verificación de torsión y el detallado sismorresistente de la E.060.",
                };
                foreach (var c in conclusiones)
                {
                    Para(ds, c, 8);
                    Sp(ds, 4);
                }
            }
            else
            {
                // Without analysis results, only the pending steps are listed. The signature block
                // below is still drawn.
                Para(ds, "El modelo estructural fue importado exitosamente pero aún no se ha ejecutado el análisis " +
                          "FEM. Para obtener resultados complete las siguientes acciones:");
                Sp(ds, 8);
                Para(ds, "1. Verifique la correcta definición de materiales, secciones y condiciones de apoyo.");
                Sp(ds, 4);
                Para(ds, "2. Aplique las cargas gravitacionales (Peso propio — D) y cargas de diseño (L, Sx, Sy).");
                Sp(ds, 4);
                Para(ds, "3. Ejecute el análisis FEM desde el panel 'Análisis' mediante el botón 'Analizar'.");
                Sp(ds, 4);
                Para(ds, "4. Vuelva a exportar la Memoria de Cálculo para incluir todos los resultados numéricos.");
            }

            Sp(ds, 16);

            // Signature block
            ds.Check(100);
            double sy = ds.Y;
            double sw = CW * 0.4;
            ds.G.DrawRectangle(Pen(cBorder, 0.7), ML, sy, sw, 80);
            ds.G.DrawString("Elaboró:", F(8, true), Br(cGray),
                new XRect(ML + 8, sy + 8, sw - 16, 14), XStringFormats.TopLeft);
            ds.G.DrawString(ds.Emp.NombreIngeniero, F(9, true), Br(cDark),
                new XRect(ML + 8, sy + 22, sw - 16, 14), XStringFormats.TopLeft);
            ds.G.DrawString(ds.Emp.TituloIngeniero, F(8), Br(cGray),
                new XRect(ML + 8, sy + 36, sw - 16, 14), XStringFormats.TopLeft);
            ds.G.DrawString("Lic. / Céd.: " + ds.Emp.NumeroLicencia, F(8), Br(cGray),
                new XRect(ML + 8, sy + 50, sw - 16, 14), XStringFormats.TopLeft);
            ds.G.DrawString($"Fecha: {ds.Emp.Fecha:dd/MM/yyyy}", F(8), Br(cGray),
                new XRect(ML + 8, sy + 64, sw - 16, 14), XStringFormats.TopLeft);

            // Signature image
            if (ds.Emp.HasFirma)
            {
                try
                {
                    using var ms = new MemoryStream(ds.Emp.FirmaBytes);
                    var img = XImage.FromStream(ms);
                    // The signature image fits within 90 pt wide, or the box width minus 20, and
                    // 50 pt tall, keeping its aspect. It is centred horizontally near the top of
                    // the box.
                    double iw = Math.Min(90, sw - 20);
                    double ih = iw * img.PixelHeight / img.PixelWidth;
                    if (ih > 50) { ih = 50; iw = ih * img.PixelWidth / img.PixelHeight; }
                    ds.G.DrawImage(img, ML + (sw - iw) / 2, sy + 4, iw, ih);
                }
                catch (Exception ex) { Log.Debug($"{nameof(MemoriaCalculoService)}.{nameof(DrawConclusiones)}: {ex.GetType().Name}: {ex.Message}"); }
            }

            // ds.Y is moved past the box by hand, because the box and signature are drawn directly
            // and not through the helpers that advance y.
            ds.Y = sy + 80 + 14;

            Sp(ds, 10);
            // Date and time come from two separate DateTime.Now calls, both taken when the report
            // is generated.
            Para(ds, $"Este documento fue generado automáticamente por {Programa} (Módulo Ing-Estruc) " +
                      $"el {DateTime.Now:dd/MM/yyyy} a las {DateTime.Now:HH:mm}. Los resultados deben ser " +
                      "revisados y validados por un ingeniero estructural habilitado antes de su uso en construcción.");
        }

        // ── Tiny drawing helpers ──────────────────────────────────────────────

        private static XSolidBrush Br(XColor c) => new XSolidBrush(c);
        /// <summary>
        /// Each call creates a new brush or pen. The helpers keep no cache, so callers may use them
        /// freely inside loops.
        /// </summary>
        private static XPen        Pen(XColor c, double w) => new XPen(c, w);
        // Todas las fuentes se piden por la familia "Arial"; el WinFontResolver
        // entrega los bytes del TTF correspondiente al estilo.
        private static XFont F(double sz, bool bold = false, bool italic = false)
        {
            // Maps the two flags to PdfSharp's style. The font resolver then receives the same
            // bold and italic pair and chooses the matching "Arial" key.
            XFontStyleEx style = bold && italic
                ? XFontStyleEx.BoldItalic
                : bold ? XFontStyleEx.Bold : italic ? XFontStyleEx.Italic : XFontStyleEx.Regular;
            return new XFont("Arial", sz, style);
        }

        // ── Page state ───────────────────────────────────────────────────────────

        private sealed class DS
        {
            /// <summary>
            /// DS is the one mutable layout state shared by every drawing method. It holds the
            /// document, the current page and its graphics, the running page number and the y
            /// cursor that every helper reads and advances.
            /// </summary>
            private readonly PdfDocument _pdf;
            private PdfPage? _page;
            private XGraphics? _g;

            public EmpresaInfo       Emp    { get; }
            public StructuralModel   Model  { get; }
            public int               PageNum { get; private set; }
            /// <summary>
            /// G is valid only after the first NewPage. Drawing code reaches it after DrawCover or
            /// Check has started a page.
            /// </summary>
            public XGraphics         G      => _g!;
            /// <summary>
            /// Y is the next free vertical position on the current page, in points from the top.
            /// </summary>
            public double            Y      { get; set; }

            public DS(PdfDocument pdf, EmpresaInfo emp, StructuralModel model)
            {
                _pdf = pdf; Emp = emp; Model = model;
            }

            public XGraphics NewPage(bool cover = false)
            {
                // Every page is forced to A4 in points, so the absolute coordinates in this class
                // hold on every page.
                _page = _pdf.AddPage();
                _page.Width  = XUnit.FromPoint(PW);
                _page.Height = XUnit.FromPoint(PH);
                // The previous page's graphics are disposed before the next one is opened, so only
                // one page is being drawn at any time.
                _g?.Dispose();
                _g = XGraphics.FromPdfPage(_page);
                // The counter is incremented before DrawPageFrame runs, so the header prints the
                // number of the page being created.
                PageNum++;
                // Body pages get the header and footer, and Y starts at CTOP. The cover gets no
                // frame, and Y starts at MT.
                if (!cover)
                {
                    DrawPageFrame(this, _g);
                    Y = CTOP;
                }
                else
                {
                    Y = MT;
                }
                return _g;
            }

            public void Check(double needed)
            {
                // Starts a page when none exists yet, or when needed points would pass CBOT from
                // the current Y. A request larger than a whole content page still starts only one
                // new page.
                if (_g == null || Y + needed > CBOT)
                    NewPage();
            }
        }
    }
}
