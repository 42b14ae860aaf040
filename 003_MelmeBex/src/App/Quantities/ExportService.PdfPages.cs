/*
 * Adds pieces of the quantity report to a MigraDoc document: a title page in its own section, a
 * header and footer for a given section, summary tables for formwork and masonry items, and a
 * model-quality page. Each method appends to the section or document it is given, so the order in
 * which callers invoke them sets the order on the page. The two quantity tables follow one
 * pattern. They group elements by Partida, shade every second group row, and end with a bold TOTAL
 * row computed from the whole list, with areas and volumes converted and labelled through
 * Localizer. Images that fail to load are logged and left out, and the export continues.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Addin.BrickPlacement;
using MelmeBex.Models.Metrados;
using MelmeBex.Models.Metrados.Regional;
using Excavation;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Shapes;
using MigraDoc.DocumentObjectModel.Tables;
using MigraDoc.Rendering;
using PdfSharp.Pdf;
using ClosedXML.Excel;
using BorderStyleType = MigraDoc.DocumentObjectModel.BorderStyle;

namespace App.Quantities
{
    public partial class ExportService : IExportacionService
    {
        private void AddFormworkTable(Section section, List<ElementoEncofrado> elementos, ResumenEncofradoDto? resumen)
        {
            var h = section.AddParagraph("PARTIDAS DE ENCOFRADO");
            h.Style = Estilos.H1;

            // Three columns totalling 15 cm: item name, converted formwork area and element count.
            var encofTable = section.AddTable();
            encofTable.Borders.Width = 0.5;
            encofTable.AddColumn(Unit.FromCentimeter(8));
            encofTable.AddColumn(Unit.FromCentimeter(3.5));
            encofTable.AddColumn(Unit.FromCentimeter(3.5));

            // Localizer is read once, so the header labels and every converted value in this table
            // come from the same instance.
            var regional = Localizer;
            var header = encofTable.AddRow();
            // HeadingFormat makes MigraDoc repeat this row at the top of each page when the table
            // breaks across pages.
            header.HeadingFormat = true;
            header.Shading.Color = Colors.Purple;
            var headers = new[] { "Partida", $"Área {regional.AreaLabel}", "Cant. Elementos" };
            for (int i = 0; i < headers.Length; i++)
            {
                header.Cells[i].AddParagraph(headers[i]).Format.Font.Color = Colors.White;
                header.Cells[i].Format.Font.Bold = true;
            }

            // The counter advances once per group, so the first, third and fifth rows stay plain
            // and the second, fourth and sixth get WhiteSmoke.
            int zebra = 0;
            // GroupBy yields groups in the order each Partida first appears, so rows follow the
            // input order, not alphabetical order. For example, items A, B, A produce row A with 2
            // elements, then row B with 1.
            foreach (var g in elementos.GroupBy(e => e.PartidaS10))
            {
                var row = encofTable.AddRow();
                if (zebra++ % 2 == 1) row.Shading.Color = Colors.WhiteSmoke;
                row.Cells[0].AddParagraph(g.Key);
                // Areas are summed in square metres first and converted once per group, not per
                // element.
                row.Cells[1].AddParagraph(string.Format(Estilos.F3, regional.ConvertArea(g.Sum(e => e.AreaEncofrado))));
                row.Cells[2].AddParagraph(string.Format(Estilos.F2, g.Count()));
            }

            // The total sums the full list rather than adding the printed group values, so it
            // carries no rounding from the displayed rows. With an empty list the table still
            // shows the header and a TOTAL row of zeros.
            var total = encofTable.AddRow();
            total.Shading.Color = Colors.LightGray;
            total.Cells[0].AddParagraph("TOTAL").Format.Font.Bold = true;
            total.Cells[1].AddParagraph(string.Format(Estilos.F3, regional.ConvertArea(elementos.Sum(e => e.AreaEncofrado)))).Format.Font.Bold = true;
            total.Cells[2].AddParagraph(string.Format(Estilos.F2, elementos.Count)).Format.Font.Bold = true;

            // Empty paragraph used only as vertical spacing before whatever the caller adds next.
            section.AddParagraph().Format.SpaceAfter = Estilos.Espacio;
        }

        /// <summary>
        /// Same layout as the formwork table with a fourth column: net area, unit count and volume
        /// per Partida, again in first-appearance order.
        /// </summary>
        private void AddMasonryTable(Section section, List<ElementoAlbanileria> elementos, ResumenAlbanileriaDto? resumen)
        {
            var h = section.AddParagraph("PARTIDAS DE ALBAÑILERÍA");
            h.Style = Estilos.H1;

            var albTable = section.AddTable();
            albTable.Borders.Width = 0.5;
            // Four columns totalling 16 cm.
            albTable.AddColumn(Unit.FromCentimeter(7));
            albTable.AddColumn(Unit.FromCentimeter(3));
            albTable.AddColumn(Unit.FromCentimeter(3));
            albTable.AddColumn(Unit.FromCentimeter(3));

            var regional = Localizer;
            var header = albTable.AddRow();
            header.HeadingFormat = true;
            header.Shading.Color = Colors.Teal;
            var headers = new[] { "Partida", $"Área {regional.AreaLabel}", "Nº Unid.", $"Volumen {regional.VolumeLabel}" };
            for (int i = 0; i < headers.Length; i++)
            {
                header.Cells[i].AddParagraph(headers[i]).Format.Font.Color = Colors.White;
                header.Cells[i].Format.Font.Bold = true;
            }

            int zebra = 0;
            foreach (var g in elementos.GroupBy(e => e.PartidaS10))
            {
                var row = albTable.AddRow();
                if (zebra++ % 2 == 1) row.Shading.Color = Colors.WhiteSmoke;
                row.Cells[0].AddParagraph(g.Key);
                row.Cells[1].AddParagraph(string.Format(Estilos.F3, regional.ConvertArea(g.Sum(e => e.Area))));
                // Unit counts are summed without conversion; only area and volume go through
                // Localizer.
                row.Cells[2].AddParagraph(string.Format(Estilos.F0, g.Sum(e => e.CantidadLadrillos)));
                row.Cells[3].AddParagraph(string.Format(Estilos.F3, regional.ConvertVolume(g.Sum(e => e.VolumenMortero))));
            }

            // Totals again come from the raw list, so area and volume are converted once on the
            // grand sums.
            var total = albTable.AddRow();
            total.Shading.Color = Colors.LightGray;
            total.Cells[0].AddParagraph("TOTAL").Format.Font.Bold = true;
            total.Cells[1].AddParagraph(string.Format(Estilos.F3, regional.ConvertArea(elementos.Sum(e => e.Area)))).Format.Font.Bold = true;
            total.Cells[2].AddParagraph(string.Format(Estilos.F0, elementos.Sum(e => e.CantidadLadrillos))).Format.Font.Bold = true;
            total.Cells[3].AddParagraph(string.Format(Estilos.F3, regional.ConvertVolume(elementos.Sum(e => e.VolumenMortero)))).Format.Font.Bold = true;

            section.AddParagraph().Format.SpaceAfter = Estilos.Espacio;
        }

        /// <summary>
        /// Fills the primary header and footer of the given section, which MigraDoc repeats on
        /// every page of that section only.
        /// </summary>
        private void AddPageHeaderFooter(Section section, ConfiguracionExportacionDto config, CultureInfo culture)
        {
            // The logo counts only if the path is non-blank and the file exists at export time.
            // Otherwise the text-only header in the else branch is used.
            var tieneLogo = !string.IsNullOrWhiteSpace(config.LogoPath) && File.Exists(config.LogoPath);

            if (tieneLogo)
            {
                // Three borderless columns (2.5 + 7.5 + 7.5 = 17.5 cm) with only a light bottom
                // rule: logo, company name, and project name aligned right.
                var table = section.Headers.Primary.AddTable();
                table.Borders.Width = 0;
                table.Borders.Bottom.Width = 0.5;
                table.Borders.Bottom.Color = Colors.LightGray;
                table.AddColumn(Unit.FromCentimeter(2.5));
                table.AddColumn(Unit.FromCentimeter(7.5));
                table.AddColumn(Unit.FromCentimeter(7.5));

                var row = table.AddRow();
                row.VerticalAlignment = VerticalAlignment.Center;

                // A failure while adding the image is logged and the first cell stays empty, so
                // the header still renders both text columns.
                try
                {
                    var img = row.Cells[0].AddImage(config.LogoPath);
                    img.Height = Unit.FromCentimeter(1.8);
                    img.LockAspectRatio = true;
                }
                catch (Exception ex)
                {
                    AppLogger.LogWarning(MelmeBex.Localization.Lang.Get("srv_no_se_pudo_cargar_logo_en_header ") + ex.Message);
                }

                // A blank Empresa falls back to the application's String.Brand resource. The
                // text-only header and the cover use the same fallback.
                var p1 = row.Cells[1].AddParagraph(string.IsNullOrWhiteSpace(config.Empresa) ? System.Windows.Application.Current.Resources["String.Brand"] as string : config.Empresa);
                p1.Format.Font.Size = 8;
                p1.Format.Font.Bold = true;
                p1.Format.Font.Color = Colors.Gray;

                var p2 = row.Cells[2].AddParagraph(config.NombreProyecto ?? string.Empty);
                p2.Format.Font.Size = 8;
                p2.Format.Font.Color = Colors.Gray;
                p2.Format.Alignment = ParagraphAlignment.Right;
            }
            else
            {
                // Without a logo, one paragraph holds the company name and the project name, the
                // latter pushed right by the right-aligned tab stop at 16 cm.
                var p = section.Headers.Primary.AddParagraph();
                p.Format.Font.Size = 8;
                p.Format.Font.Color = Colors.Gray;
                p.Format.Borders.Bottom.Width = 0.5;
                p.Format.Borders.Bottom.Color = Colors.LightGray;
                p.Format.AddTabStop(Unit.FromCentimeter(16), TabAlignment.Right);
                p.AddText(string.IsNullOrWhiteSpace(config.Empresa) ? System.Windows.Application.Current.Resources["String.Brand"] as string : config.Empresa);
                p.AddTab();
                p.AddText(config.NombreProyecto ?? string.Empty);
            }

            var footer = section.Footers.Primary.AddParagraph();
            footer.Format.Font.Size = 8;
            footer.Format.Font.Color = Colors.Gray;
            footer.Format.Borders.Top.Width = 0.5;
            footer.Format.Borders.Top.Color = Colors.LightGray;
            footer.Format.AddTabStop(Unit.FromCentimeter(16), TabAlignment.Right);
            // The custom pattern dd/MM/yyyy fixes day, month, year order, while each '/' becomes
            // the culture's date separator. A culture that uses '.' prints day.month.year.
            footer.AddText(MelmeBex.Localization.Lang.Get("srv_fecha ") + config.Fecha.ToString("dd/MM/yyyy", culture));
            footer.AddTab();
            footer.AddText(MelmeBex.Localization.Lang.Get("srv_pgina ") );
            // The page and page-count fields are filled in by MigraDoc at render time, so each
            // page shows its own number against the final count.
            footer.AddPageField();
            footer.AddText(MelmeBex.Localization.Lang.Get("srv_de ") );
            footer.AddNumPagesField();

            // Trazabilidad de procedencia: debajo de la línea de pie, en gris.
            var procLineas = new List<string>();
            // Each provenance part is added only when present, always in the order source file,
            // extraction date, view.
            if (!string.IsNullOrWhiteSpace(config.ArchivoRvt))
                procLineas.Add(MelmeBex.Localization.Lang.Get("srv_fuente ") + config.ArchivoRvt);
            if (config.FechaExtraccion.HasValue)
                procLineas.Add(MelmeBex.Localization.Lang.Get("srv_extracci ") + config.FechaExtraccion.Value.ToString("dd/MM/yyyy", culture));
            if (!string.IsNullOrWhiteSpace(config.VistaModelo))
                procLineas.Add(MelmeBex.Localization.Lang.Get("srv_vista ") + config.VistaModelo);
            // The grey provenance line appears only if at least one part exists. Parts are joined
            // with ' · ', so a file name and a view without an extraction date give two segments.
            if (procLineas.Count > 0)
            {
                var procFooter = section.Footers.Primary.AddParagraph(string.Join(" · ", procLineas));
                procFooter.Format.Font.Size = 7;
                procFooter.Format.Font.Color = Colors.Gray;
            }
        }


        /// <summary>
        /// Adds a new section for the title page with its own margins, so sections added elsewhere
        /// keep their own page setup.
        /// </summary>
        private void AddCoverPage(Document document, ConfiguracionExportacionDto config, CultureInfo culture)
        {
            var cover = document.AddSection();

            cover.PageSetup.TopMargin = Unit.FromCentimeter(4);
            cover.PageSetup.LeftMargin = Unit.FromCentimeter(3);
            cover.PageSetup.RightMargin = Unit.FromCentimeter(3);

            var alineacionCentro = ParagraphAlignment.Center;
            // Each logo is checked on its own. The logo table is built if either one exists, and
            // the other cell stays empty.
            var tieneLogo = !string.IsNullOrWhiteSpace(config.LogoPath) && File.Exists(config.LogoPath);
            var tieneLogoCliente = !string.IsNullOrWhiteSpace(config.LogoClientePath) && File.Exists(config.LogoClientePath);

            if (tieneLogo || tieneLogoCliente)
            {
                var tableLogos = cover.AddTable();
                tableLogos.Borders.Width = 0;
                // Two 7.5 cm cells: company logo aligned left, client logo aligned right.
                tableLogos.AddColumn(Unit.FromCentimeter(7.5));
                tableLogos.AddColumn(Unit.FromCentimeter(7.5));
                var rowLogos = tableLogos.AddRow();
                rowLogos.Cells[0].Format.Alignment = ParagraphAlignment.Left;
                rowLogos.Cells[1].Format.Alignment = ParagraphAlignment.Right;

                if (tieneLogo)
                {
                    // Load failures are caught and logged per logo, so one bad image does not
                    // remove the other.
                    try
                    {
                        var img = rowLogos.Cells[0].AddImage(config.LogoPath);
                        img.Height = Unit.FromCentimeter(3.5);
                        img.LockAspectRatio = true;
                    }
                    catch (Exception ex)
                    {
                        AppLogger.LogWarning(MelmeBex.Localization.Lang.Get("srv_no_se_pudo_cargar_logo_empresa ") + ex.Message);
                    }
                }

                if (tieneLogoCliente)
                {
                    try
                    {
                        var imgCliente = rowLogos.Cells[1].AddImage(config.LogoClientePath);
                        imgCliente.Height = Unit.FromCentimeter(3.5);
                        imgCliente.LockAspectRatio = true;
                    }
                    catch (Exception ex)
                    {
                        AppLogger.LogWarning(MelmeBex.Localization.Lang.Get("srv_no_se_pudo_cargar_logo_del_cli ") + ex.Message);
                    }
                }

                // 2 cm spacer below the logo row before the title block.
                cover.AddParagraph().Format.SpaceAfter = Unit.FromCentimeter(2);
            }

            var p1 = cover.AddParagraph(string.IsNullOrWhiteSpace(config.Empresa) ? System.Windows.Application.Current.Resources["String.Brand"] as string : config.Empresa);
            p1.Format.Font.Size = 24;
            p1.Format.Font.Bold = true;
            p1.Format.Font.Color = Colors.DarkBlue;
            p1.Format.Alignment = alineacionCentro;
            // With logos, the title follows the logo spacer with a bare Unit value of 1. Without
            // them, a 5 cm gap keeps the title block lower on the page.
            p1.Format.SpaceBefore = (tieneLogo || tieneLogoCliente) ? (Unit)1 : Unit.FromCentimeter(5);
            p1.Format.SpaceAfter = Unit.FromCentimeter(1);

            var p2 = cover.AddParagraph(MelmeBex.Localization.Lang.Get("srv_informe_de_metrados"));
            p2.Format.Font.Size = 18;
            p2.Format.Alignment = alineacionCentro;
            p2.Format.SpaceAfter = (Unit)1;

            var p3 = cover.AddParagraph(config.NombreProyecto ?? string.Empty);
            p3.Format.Font.Size = 16;
            p3.Format.Font.Bold = true;
            p3.Format.Alignment = alineacionCentro;
            p3.Format.SpaceAfter = Unit.FromCentimeter(1);

            // A blank Cliente prints only the NotAvailable resource text, without the client
            // label. The project code, standard and document version lines work the same way.
            AddCoverLine(string.IsNullOrWhiteSpace(config.Cliente) ? System.Windows.Application.Current.Resources["String.NotAvailable"] as string : MelmeBex.Localization.Lang.Get("srv_cliente ") + config.Cliente, 12);
            // Ubicacion is printed as given. A null or empty value still yields a paragraph that
            // takes its spacing, as does Revision below.
            AddCoverLine(config.Ubicacion, 11);
            AddCoverLine(string.IsNullOrWhiteSpace(config.CodigoProyecto) ? System.Windows.Application.Current.Resources["String.NotAvailable"] as string : MelmeBex.Localization.Lang.Get("srv_c_digo_de_proyecto ") + config.CodigoProyecto, 11);

            // The render appears only when its file exists. The 3 cm spacer is added inside the
            // try before the image, so it remains even if adding the image throws.
            if (!string.IsNullOrWhiteSpace(config.RenderPath) && File.Exists(config.RenderPath))
            {
                try
                {
                    cover.AddParagraph().Format.SpaceAfter = Unit.FromCentimeter(3);
                    var imgRender = cover.AddImage(config.RenderPath);
                    imgRender.Width = Unit.FromCentimeter(14);
                    imgRender.LockAspectRatio = true;
                    // 14 cm wide, with height set by the image's aspect ratio, centred
                    // horizontally.
                    imgRender.Left = ShapePosition.Center;
                }
                catch (Exception ex)
                {
                    AppLogger.LogWarning(MelmeBex.Localization.Lang.Get("srv_no_se_pudo_cargar_imagen_de_ca ") + ex.Message);
                }
            }

            // A blank Normativa falls back to the display name of the current region profile.
            // NotAvailable shows only when that is blank too.
            var normativa = string.IsNullOrWhiteSpace(config.Normativa) ? RegionProfileContext.Current.DisplayName : config.Normativa;
            // The cover date uses the same dd/MM/yyyy pattern and culture as the footer.
            var p10 = cover.AddParagraph(config.Fecha.ToString("dd/MM/yyyy", culture));
            p10.Format.Font.Size = 11;
            p10.Format.Alignment = alineacionCentro;
            p10.Format.SpaceBefore = Unit.FromCentimeter(2);
            AddCoverLine(string.IsNullOrWhiteSpace(normativa) ? System.Windows.Application.Current.Resources["String.NotAvailable"] as string : MelmeBex.Localization.Lang.Get("srv_normativa ") + normativa, 10);
            AddCoverLine(string.IsNullOrWhiteSpace(config.VersionDocumento) ? System.Windows.Application.Current.Resources["String.NotAvailable"] as string : MelmeBex.Localization.Lang.Get("srv_versi_n ") + config.VersionDocumento, 10);
            AddCoverLine(config.Revision, 10);

            // Local helper that captures cover and the centre alignment. It appends after
            // everything added so far, so call order is print order.
            void AddCoverLine(string? contenido, int tamano)
            {
                // Null content becomes an empty paragraph rather than being skipped.
                var paragraph = cover.AddParagraph(contenido ?? string.Empty);
                paragraph.Format.Font.Size = tamano;
                paragraph.Format.Alignment = alineacionCentro;
                paragraph.Format.SpaceAfter = (Unit)0.5;
            }
        }

        /// <summary>
        /// Sección de resumen de la evaluación de calidad (ENC-47): por
        /// capítulo, qué parte de los totales sale directa del modelo
        /// (DesdeModelo) y qué parte son supuestos ÷ default. Así el PDF
        /// deja constancia del porcentaje real y de los datos que
        /// requieren verificación.
        /// </summary>
        private void AddQualityPage(Section section, TakeoffReport resultado)
        {
            // With no assessed items the method adds nothing, not even the page break, so such
            // reports have no quality page.
            if (resultado.Calidad.Total == 0) return;
            section.AddPageBreak();

            var h = section.AddParagraph("EVALUACIÓN DE CALIDAD DEL MODELO");
            h.Style = Estilos.H1;

            // Intro sentence built from the overall counts. Extraction time is shown with one
            // decimal in the current culture, so 83.47 seconds prints as 83.5 or 83,5.
            var intro = section.AddParagraph(
                $"Elementos extraídos: {resultado.TotalElementos}. " +
                $"Tiempo de extracción: {resultado.TiempoExtraccion.TotalSeconds:F1} s. " +
                $"Datos desde el modelo sin supuesto: {resultado.Calidad.DesdeModelo} ({resultado.Calidad.PorcentajeReal:F1} %); " +
                $"con supuestos o valores por defecto: {resultado.Calidad.Supuestos} — verificar los capítulos marcados.");
            intro.Format.SpaceAfter = Estilos.Espacio;

            // Five columns totalling 16 cm: chapter, total, from model, assumed, real percentage.
            var table = section.AddTable();
            table.Borders.Width = 0.5;
            table.AddColumn(Unit.FromCentimeter(6));
            table.AddColumn(Unit.FromCentimeter(2.5));
            table.AddColumn(Unit.FromCentimeter(2.5));
            table.AddColumn(Unit.FromCentimeter(2.5));
            table.AddColumn(Unit.FromCentimeter(2.5));

            var header = table.AddRow();
            header.HeadingFormat = true;
            header.Shading.Color = Colors.DarkSlateGray;
            var headers = new[] { "Capítulo", "Total", "Desde modelo", "Supuestos", "% real" };
            for (int i = 0; i < headers.Length; i++)
            {
                header.Cells[i].AddParagraph(headers[i]).Format.Font.Color = Colors.White;
                header.Cells[i].Format.Font.Bold = true;
            }

            int zebra = 0;
            // Chapters are listed by descending total. Ties keep the collection's enumeration
            // order because OrderByDescending is stable.
            foreach (var kv in resultado.CalidadPorCapitulo.OrderByDescending(x => x.Value.Total))
            {
                var dato = kv.Value;
                var row = table.AddRow();
                if (zebra++ % 2 == 1) row.Shading.Color = Colors.WhiteSmoke;
                // This colour is set after the zebra shade, so any chapter with assumptions is
                // Cornsilk wherever it falls. The counter still advances, so the plain rows keep
                // their alternation.
                if (dato.Supuestos > 0) row.Shading.Color = Colors.Cornsilk;
                row.Cells[0].AddParagraph(kv.Key);
                row.Cells[1].AddParagraph(string.Format(Estilos.F0, dato.Total));
                row.Cells[2].AddParagraph(string.Format(Estilos.F0, dato.DesdeModelo));
                row.Cells[3].AddParagraph(string.Format(Estilos.F0, dato.Supuestos));
                // Estilos.F1 with a literal '%' appended after the placeholder, so the sign
                // follows the formatted number.
                row.Cells[4].AddParagraph(string.Format(Estilos.F1 + "%", dato.PorcentajeReal));
            }

            // The total row uses the overall Calidad figures rather than summing the chapter rows
            // shown above.
            var total = table.AddRow();
            total.Shading.Color = Colors.LightGray;
            total.Cells[0].AddParagraph("TOTAL").Format.Font.Bold = true;
            total.Cells[1].AddParagraph(string.Format(Estilos.F0, resultado.Calidad.Total)).Format.Font.Bold = true;
            total.Cells[2].AddParagraph(string.Format(Estilos.F0, resultado.Calidad.DesdeModelo)).Format.Font.Bold = true;
            total.Cells[3].AddParagraph(string.Format(Estilos.F0, resultado.Calidad.Supuestos)).Format.Font.Bold = true;
            total.Cells[4].AddParagraph(string.Format(Estilos.F1 + "%", resultado.Calidad.PorcentajeReal)).Format.Font.Bold = true;

            // Small note on linked models and discarded elements. The label is bold, and the count
            // becomes an explanatory sentence when no links were read.
            var vinculos = section.AddParagraph();
            vinculos.Format.SpaceBefore = (Unit)0.4;
            vinculos.Format.Font.Size = 8;
            vinculos.AddFormattedText(MelmeBex.Localization.Lang.Get("srv_v_nculos_rvt "), TextFormat.Bold);
            vinculos.AddText(resultado.VinculosLeidos > 0
                ? $"{resultado.VinculosLeidos} leídos. "
                : "ninguno: piezas que dependen solo de la posición encofradas como si se movieran manualmente en Revit. ");
            vinculos.AddText($"Descartados en Opciones de enlace: {resultado.DescartadosPorOpcion}. " +
                             $"Descartados por demolición anterior al proyecto: {resultado.DescartadosPorDemolicion} (sin parámetro \"Phase Demolished\" rellenado en Revit).");

            // Dark red italic warning, added only when some elements have no computed area or
            // perimeter.
            if (resultado.Calidad.SinMedida > 0)
            {
                var falta = section.AddParagraph(
                    $"{resultado.Calidad.SinMedida} elementos sin área/perímetro calculado " +
                    $"(su superficie no pudo estimarse) — revisar antes de rectificar costos.");
                falta.Format.Font.Italic = true;
                falta.Format.Font.Color = Colors.DarkRed;
                falta.Format.SpaceBefore = Unit.FromCentimeter(0.3);
            }

            // Detalle por elemento de qué supuesto se aplicó (trazabilidad
            // completa de cada dato no medido desde el modelo).
            if (resultado.Supuestos.Count > 0)
            {
                // This heading and its list appear only when at least one assumption detail
                // exists.
                var tituloSup = section.AddParagraph("DETALLE DE SUPUESTOS APLICADOS");
                tituloSup.Style = Estilos.H1;
                tituloSup.Format.SpaceBefore = (Unit)0.4;
                // At most 20 details are listed. With 27 entries, 20 bullets print and the closing
                // line reads '… y 7 más'.
                foreach (var detalle in resultado.Supuestos.Take(20))
                {
                    var linea = section.AddParagraph("• " + detalle);
                    linea.Format.Font.Size = 8;
                    linea.Format.LeftIndent = Unit.FromCentimeter(0.5);
                }
                // The overflow line reports Count minus 20, so it appears only past 20 entries and
                // never shows a zero or negative number.
                if (resultado.Supuestos.Count > 20)
                {
                    var mas = section.AddParagraph($"… y {resultado.Supuestos.Count - 20} más (ver reporte CSV completo).");
                    mas.Format.Font.Size = 8;
                    mas.Format.Font.Italic = true;
                    mas.Format.LeftIndent = Unit.FromCentimeter(0.5);
                }
            }
        }
    }
}
