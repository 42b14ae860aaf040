/*
 * Builds the shared layout pieces that report exporters apply to a ClosedXML worksheet: a
 * letterhead over rows 1–4, a label/value parameter block, styles for table header, data and total
 * rows, footnotes, and A4 print setup. The row writers take a starting row and return the next
 * free one, so callers chain them: the letterhead returns 6, the parameter block starts there and
 * returns the row for the table, and notes follow the table. The palette and number formats are
 * static members that exporters share. Print setup sizes the print area from the last used row, so
 * it belongs after all content is written. Failures in the letterhead and print setup are logged
 * and swallowed, so the export still completes.
 */
using System;
using System.Collections.Generic;
using App.Resources;
using Budgeting;
using ClosedXML.Excel;
using MelmeBex.Services;
using Diagnostics2;

namespace ContractDocuments
{
    /// <summary>
    /// Utilidades compartidas de los exportadores a Excel (ClosedXML): encabezado de
    /// empresa, bloque de parámetros, formatos y configuración de página. Pensadas
    /// para generar reportes imprimibles elegantes y homogéneos en toda la suite.
    /// </summary>
    public static class ExcelHelper
    {
        // ---- Paleta corporativa ----------------------------------------------
        public static readonly XLColor Primario = XLColor.FromHtml("#0F3D2E");
        public static readonly XLColor PrimarioClaro = XLColor.FromHtml("#1D5E45");
        public static readonly XLColor FondoTitulo = XLColor.FromHtml(StringTable.CachedText3338());
        public static readonly XLColor FondoSubtitulo = XLColor.FromHtml(StringTable.CachedText3339());
        public static readonly XLColor Cebra = XLColor.FromHtml("#F1F7F4");
        public static readonly XLColor Linea = XLColor.FromHtml("#A9C7BC");
        public static readonly XLColor TextoTenue = XLColor.FromHtml("#546E7A");
        /// <summary>
        /// The totals fill uses the same hex value as Primario, so total rows match the header band
        /// and table headers.
        /// </summary>
        public static readonly XLColor FondoTotal = XLColor.FromHtml("#0F3D2E");
        public static readonly XLColor Aviso = XLColor.FromHtml("#B26A00");

        public const string Fuente = "Calibri";

        /// <summary>
        /// Money and quantity use the same Excel pattern: thousands separator and two decimals, so
        /// 1234.5 shows as 1,234.50.
        /// </summary>
        public const string FormatoMoneda = "#,##0.00";
        public const string FormatoCantidad = "#,##0.00";
        /// <summary>
        /// Same grouping with no decimals, so 1234.5 shows as 1,235.
        /// </summary>
        public const string FormatoEntero = "#,##0";

        /// <summary>
        /// Altura del membrete de empresa.
        /// </summary>
        public const int AltoMembrete = 5;

        /// <summary>
        /// Escribe las filas 1-4: logo (si existe), nombre, título, subtítulo, datos
        /// fiscales y una franja decorativa. Retorna la primera fila libre tras el membrete.
        /// </summary>
        public static int SetEncabezadoCorporativo(
            IXLWorksheet hoja, CompanyInfo empresa,
            string titulo, string subtitulo, int columnasTotales)
        {
            // At least four columns are used even for narrower tables, so the name block and the
            // title band never collapse into each other.
            int ultimaCol = Math.Max(4, columnasTotales);
            try
            {
                hoja.Style.Font.FontName = Fuente;

                // The logo is attempted only when a path is set and the file exists; otherwise the
                // company name is written as text.
                bool tieneLogo = !string.IsNullOrWhiteSpace(empresa.LogoPath)
                                 && System.IO.File.Exists(empresa.LogoPath);

                // Altura de las filas del membrete para que el logo quepa sin
                // desbordar la banda de color.
                hoja.Row(1).Height = 22;
                hoja.Row(2).Height = 16;
                hoja.Row(3).Height = 16;
                hoja.Row(4).Height = 6;

                // Las primeras 3 filas ocupan las columnas A..C aproximadamente;
                // el resto van anchas.
                int mitad = Math.Min(3, ultimaCol);

                // Banda de la razón social (filas 1-3)
                var r1 = hoja.Range(1, 1, 3, Math.Max(1, mitad - 1 > 0 ? mitad - 1 : 1));
                // Because ultimaCol is at least 4, mitad is always 3: the name or logo block spans
                // columns A–B over rows 1–3, and the title bands start at column C.
                r1.Merge();
                r1.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left).
                    Alignment.SetVertical(XLAlignmentVerticalValues.Center).
                    Alignment.SetWrapText(true);

                if (tieneLogo)
                {
                    try
                    {
                        var pic = hoja.AddPicture(empresa.LogoPath);
                        // The factor fits the image into about 52 by 190 pixels and never enlarges
                        // it: a 200x400 image gives min(52/200, 190/400) = 0.26.
                        double escala = Math.Min(1.0,
                            Math.Min(52.0 / Math.Max(1, pic.Height), 190.0 / Math.Max(1, pic.Width)));
                        if (escala < 1.0) pic.Scale(escala, false);
                        // The picture is anchored to A1 with a small pixel offset so it sits
                        // inside the merged name block.
                        pic.MoveTo(hoja.Cell(1, 1), 6, 4);
                    }
                    catch
                    {
                        // Si el logo falla, cae al nombre como texto
                        tieneLogo = false;
                    }
                }

                // Also reached when loading or placing the picture threw, so a broken logo file
                // still leaves the company name in the header.
                if (!tieneLogo)
                {
                    r1.Value = empresa.Nombre;
                    r1.Style.Font.SetBold().Font.SetFontSize(14).Font.SetFontColor(Primario);
                }

                // Títulos a lo ancho
                var r2 = hoja.Range(1, mitad, 1, ultimaCol);
                // Row 1 from column C to the last column carries the report title in white on the
                // primary color; rows 2 and 3 below hold the subtitle and the company details.
                r2.Merge();
                r2.Value = titulo;
                r2.Style.Font.SetBold().Font.SetFontSize(15).
                    Font.SetFontColor(XLColor.White).
                    Fill.SetBackgroundColor(Primario).
                    Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center).
                    Alignment.SetVertical(XLAlignmentVerticalValues.Center);

                var r3 = hoja.Range(2, mitad, 2, ultimaCol);
                r3.Merge();
                r3.Value = subtitulo;
                r3.Style.Font.SetFontSize(9).
                    Font.SetFontColor(XLColor.White).
                    Fill.SetBackgroundColor(PrimarioClaro).
                    Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center).
                    Alignment.SetVertical(XLAlignmentVerticalValues.Center);

                var r4 = hoja.Range(3, mitad, 3, ultimaCol);
                r4.Merge();
                // Only non-blank company fields are joined, so missing data leaves no empty
                // separators; if every field is blank the row stays empty.
                r4.Value = TextoEmpresaCompacto(empresa);
                r4.Style.Font.SetFontSize(8).Font.SetFontColor(TextoTenue).
                    Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right).
                    Alignment.SetVertical(XLAlignmentVerticalValues.Center);

                // Franja decorativa fina (fila 4)
                var r5 = hoja.Range(4, 1, 4, ultimaCol);
                // Row 4 is a thin full-width strip (height 6) that closes the letterhead; row 5 is
                // left blank.
                r5.Merge();
                r5.Style.Fill.SetBackgroundColor(Primario);
            }
            catch (Exception ex)
            {
                // Any failure leaves whatever part of the letterhead was already written and is
                // only logged.
                ErrorLogger.LogException("ExcelExport", "Membrete omitido", StringTable.CachedText3331() + ex.Message, ex);
            }
            // Always 6, even after an error, so the caller's row layout does not depend on whether
            // the header succeeded.
            return 6;
        }

        private static string TextoEmpresaCompacto(CompanyInfo e)
        {
            var partes = new List<string>();
            if (!string.IsNullOrWhiteSpace(e.RUC)) partes.Add("RUC " + e.RUC);
            if (!string.IsNullOrWhiteSpace(e.Direccion)) partes.Add(e.Direccion);
            if (!string.IsNullOrWhiteSpace(e.Telefono)) partes.Add("Tel: " + e.Telefono);
            if (!string.IsNullOrWhiteSpace(e.Email)) partes.Add(e.Email);
            if (!string.IsNullOrWhiteSpace(e.Web)) partes.Add(e.Web);
            // For example, with only RUC and phone set this gives "RUC <value>   ·   Tel:
            // <value>".
            return string.Join("   ·   ", partes);
        }

        /// <summary>
        /// Bloque de parámetros del reporte desde la fila <paramref name="primera"/>.
        /// Cada valor ocupa hasta la columna <paramref name="columnasTotales"/>.
        /// </summary>
        public static int EscribirParametros(
            IXLWorksheet hoja, int primera, int columnasTotales,
            params (string etiqueta, string valor)[] datos)
        {
            // Each pair takes one row: a bold label in column A and the value merged from column B
            // to columnasTotales.
            foreach (var (etiqueta, valor) in datos)
            {
                // Blank values are skipped without using a row, so optional parameters leave no
                // gaps.
                if (string.IsNullOrWhiteSpace(valor)) continue;
                hoja.Cell(primera, 1).Value = etiqueta;
                hoja.Cell(primera, 1).Style.Font.SetBold().Font.SetFontSize(9);

                var celda = hoja.Range(primera, 2, primera, columnasTotales);
                celda.Merge();
                celda.Value = valor;
                celda.Style.Font.SetFontSize(9).
                    Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
                primera++;
            }
            // One blank row is left after the block: starting at 6 with two non-blank values
            // writes rows 6 and 7 and returns 9; with none it returns 7.
            return primera + 1;
        }

        public static void EstiloEncabezadoTabla(IXLRange rango)
        {
            // Inner borders are white so the header cells read as separate blocks on the solid
            // fill, while the outer border matches the fill.
            rango.Style.Font.SetBold().Font.SetFontSize(9).
                Font.SetFontColor(XLColor.White).
                Fill.SetBackgroundColor(Primario).
                Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center).
                Alignment.SetVertical(XLAlignmentVerticalValues.Center).
                Alignment.SetWrapText(true).
                Border.SetOutsideBorder(XLBorderStyleValues.Thin).
                Border.SetOutsideBorderColor(Primario).
                Border.SetInsideBorder(XLBorderStyleValues.Thin).
                Border.SetInsideBorderColor(XLColor.White);
        }

        public static void EstiloFilaTabla(IXLRange rango)
        {
            // Gives light grid lines and vertical centering only; no fill is set, so any banding
            // is up to the caller.
            rango.Style.Font.SetFontSize(9).
                Border.SetOutsideBorder(XLBorderStyleValues.Thin).
                Border.SetOutsideBorderColor(Linea).
                Border.SetInsideBorder(XLBorderStyleValues.Thin).
                Border.SetInsideBorderColor(Linea).
                Alignment.SetVertical(XLAlignmentVerticalValues.Center);
        }

        public static void EstiloFilaTotales(IXLRange rango)
        {
            // A medium outer border sets the totals row apart from the thin-bordered data rows
            // above it.
            rango.Style.Font.SetBold().Font.SetFontSize(10).
                Font.SetFontColor(XLColor.White).
                Fill.SetBackgroundColor(FondoTotal).
                Border.SetOutsideBorder(XLBorderStyleValues.Medium).
                Border.SetOutsideBorderColor(Primario);
        }

        /// <summary>
        /// Configura impresión de Excel: tamaño A4, encabezados repetidos,
        /// filas inmovilizadas, pie de página y área de impresión.
        /// </summary>
        public static void AConfigurableParaImpresion(
            IXLWorksheet hoja, int ultimaColumna, int filaEncabezados,
            bool apaisado, string titulo)
        {
            try
            {
                hoja.PageSetup.PaperSize = XLPaperSize.A4Paper;
                hoja.PageSetup.PageOrientation = apaisado
                    ? XLPageOrientation.Landscape : XLPageOrientation.Portrait;
                hoja.PageSetup.Margins.Top = 0.6;
                hoja.PageSetup.Margins.Bottom = 0.6;
                hoja.PageSetup.Margins.Left = 0.5;
                hoja.PageSetup.Margins.Right = 0.5;
                hoja.PageSetup.Margins.Header = 0.3;
                hoja.PageSetup.Margins.Footer = 0.3;
                // One page wide with no limit on height: wide tables are scaled down to fit the
                // width, and long tables run over as many pages as needed.
                hoja.PageSetup.FitToPages(1, 0);
                hoja.PageSetup.CenterHorizontally = true;
                // Rows 1 through filaEncabezados, which includes the letterhead and parameters,
                // repeat on every printed page.
                hoja.PageSetup.SetRowsToRepeatAtTop(1, filaEncabezados);

                hoja.PageSetup.Footer.Left.AddText(titulo);
                hoja.PageSetup.Footer.Left.AddText("   ·   ");
                // The right footer reads "Página N de M" using Excel's page-number and page-count
                // fields.
                hoja.PageSetup.Footer.Right.AddText("Página ");
                hoja.PageSetup.Footer.Right.AddText(XLHFPredefinedText.PageNumber);
                hoja.PageSetup.Footer.Right.AddText(" de ");
                hoja.PageSetup.Footer.Right.AddText(XLHFPredefinedText.NumberOfPages);

                // The same rows are frozen on screen so the letterhead and column headers stay
                // visible while scrolling.
                hoja.SheetView.FreezeRows(filaEncabezados);
                // The print area runs from A1 to the last used row, or to the header row on an
                // empty sheet, and stops at ultimaColumna.
                hoja.PageSetup.PrintAreas.Add(1, 1, hoja.LastRowUsed()?.RowNumber() ?? filaEncabezados, ultimaColumna);
            }
            catch (Exception ex)
            {
                // Settings applied before the failure stay in place; the sheet is still saved
                // without the rest.
                ErrorLogger.LogException("ExcelExport", "Configuración de impresión incompleta", StringTable.CachedText3335() + ex.Message, ex);
            }
        }

        /// <summary>
        /// Línea de nota al pie de la tabla (itálica, tenue).
        /// Retorna la fila siguiente.
        /// </summary>
        public static int EscribirNota(IXLWorksheet hoja, int fila, int columnasTotales, string nota, bool aviso = false)
        {
            // A blank note uses no row, so callers can pass optional notes without checking them
            // first.
            if (string.IsNullOrWhiteSpace(nota)) return fila;
            var rango = hoja.Range(fila, 1, fila, columnasTotales);
            rango.Merge();
            rango.Value = nota;
            rango.Style.Font.SetFontSize(8).
                Font.SetItalic().
                Font.SetFontColor(aviso ? Aviso : TextoTenue).
                Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left).
                Alignment.SetWrapText(true);
            // No blank spacer row is added, so consecutive notes stack directly one below another.
            return fila + 1;
        }
    }
}
