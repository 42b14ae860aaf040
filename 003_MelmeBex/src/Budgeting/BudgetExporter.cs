/*
 * Writes a budget out as a workbook with five sheets, or as a delimited text file.
 * SaveBudgetWorkbook and ExportBudgetToFile both call PrepararEmpresa first, because the company
 * data and footer it stores in the two fields are read by every sheet writer. Each sheet writer
 * takes the next free row from ExcelHelper.SetEncabezadoCorporativo, writes its rows, and passes the row index
 * along through helpers that return the next free row. The APU sheet, the resources sheet and the
 * text export all draw on the same partidas. ConsolidarRecursos merges the APU resources of every
 * partida into one line per code, and both the resources sheet and the text file use that result.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using App.Resources;
using ClosedXML.Excel;
using MelmeBex.Models.Costos;
using ContractDocuments;
using Finishes;

namespace Budgeting
{
    /// <summary>
    /// Exporta el presupuesto a un libro de Excel (resumen, presupuesto, APU, recursos y metrados)
    /// o a un archivo de texto delimitado.
    /// </summary>
    public class BudgetExporter
    {
        /// <summary>
        /// Holds the company data for the current export. PrepararEmpresa replaces it on every
        /// export, and the sheet headers and workbook properties read it afterwards.
        /// </summary>
        private CompanyInfo _empresa = new CompanyInfo();
        /// <summary>
        /// Holds the footer text for every sheet. It is rebuilt in PrepararEmpresa, so the
        /// initializer's value lasts only until the first export on this instance.
        /// </summary>
        private string _pieDePagina = StringTable.DecodedString195();

        /// <summary>Guarda el presupuesto como libro de Excel y devuelve la ruta escrita.</summary>
        public string SaveBudgetWorkbook(Presupuesto presupuesto, string ruta = "")
        {
            // With no path given, the file goes to the desktop. Its name is built from the
            // sanitized budget name and the current time.
            if (string.IsNullOrEmpty(ruta))
            {
                ruta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), string.Format(StringTable.GetString2677(), NombreArchivoSeguro(presupuesto.Nombre), DateTime.Now));
            }
            // Must run before any sheet is added, because the headers, the footers and the Author
            // and Company properties below all depend on _empresa and _pieDePagina.
            PrepararEmpresa(presupuesto);
            // The workbook is disposed when the using block ends. The save happens inside it, and
            // the path is returned from inside it.
            using (XLWorkbook libro = new XLWorkbook())
            {
                libro.Properties.Title = StringTable.GetString2678() + presupuesto.Codigo;
                libro.Properties.Author = _empresa.Nombre;
                libro.Properties.Company = _empresa.Nombre;
                libro.Properties.Subject = presupuesto.Nombre;
                // Sheets are added in this order, so this is also their tab order in the saved
                // workbook.
                AgregarHojaResumen(libro, presupuesto);
                AgregarHojaPresupuesto(libro, presupuesto);
                AgregarHojaApu(libro, presupuesto);
                AgregarHojaRecursos(libro, presupuesto);
                AgregarHojaMetrados(libro, presupuesto);
                libro.SaveAs(ruta);
                return ruta;
            }
        }

        /// <summary>
        /// Loads the company data from the configuration and then builds the footer from the
        /// company name, the budget code and the current time.
        /// </summary>
        private void PrepararEmpresa(Presupuesto presupuesto)
        {
            try
            {
                // Any exception while reading the configuration is swallowed below, so a broken or
                // missing configuration still produces a workbook, only with default company data.
                _empresa = new ConfigManager().GetConfig().Empresa;
            }
            catch
            {
                _empresa = new CompanyInfo();
            }
            // The same separator string goes between each pair of parts. For example, with company
            // X and code P-01 the footer reads X, separator, P-01, separator, then the formatted
            // current time.
            _pieDePagina = _empresa.Nombre + StringTable.GetString2545() + presupuesto.Codigo + StringTable.GetString2545() + string.Format(StringTable.GetString2679(), DateTime.Now);
        }

        /// <summary>
        /// Builds the subtitle shown under every sheet title from the budget name, code and
        /// creation date.
        /// </summary>
        private string Subtitulo(Presupuesto presupuesto)
            => string.Format(StringTable.GetString2680(), presupuesto.Nombre, presupuesto.Codigo, presupuesto.FechaCreacion);

        // ========================================================
        // HOJA RESUMEN
        // ========================================================

        private void AgregarHojaResumen(XLWorkbook libro, Presupuesto presupuesto)
        {
            // The summary sheet lists only the top-level titles with their share of the direct
            // cost. Below them it writes the cost breakdown down to the total, and then the notes.
            IXLWorksheet hoja = libro.Worksheets.Add(StringTable.DecodedString34());
            int fila = ExcelHelper.SetEncabezadoCorporativo(hoja, _empresa, StringTable.GetString2681(), Subtitulo(presupuesto), 4);
            // WriteInfoRows writes the label and value pairs below the header and returns the row
            // after them. The column headings start on that row.
            fila = ExcelHelper.EscribirParametros(hoja, fila, 4, new (string, string)[]
            {
                (StringTable.GetString2682(), presupuesto.Nombre),
                (StringTable.GetString2683(), presupuesto.Cliente),
                (StringTable.GetString2684(), presupuesto.Ubicacion),
                (StringTable.GetString2685(), presupuesto.Codigo),
                (StringTable.GetString2686(), presupuesto.FechaCreacion.ToString(StringTable.GetCachedString1017())),
                (StringTable.GetString2687(), presupuesto.RevitProjectName),
                (StringTable.GetString2688(), CurrencyService.Codigo + StringTable.DecodedString398() + CurrencyService.Simbolo + StringTable.DecodedString399())
            });
            // Kept so that SetupPage receives the row of the column headings.
            int filaCabecera = fila;
            hoja.Cell(fila, 1).Value = StringTable.GetString2689();
            hoja.Cell(fila, 2).Value = StringTable.GetString2690();
            hoja.Cell(fila, 3).Value = StringTable.GetString2691();
            hoja.Cell(fila, 4).Value = StringTable.GetString2692() + CurrencyService.Codigo + StringTable.DecodedString399();
            ExcelHelper.EstiloEncabezadoTabla(hoja.Range(fila, 1, fila, 4));
            fila++;
            // First data row. It is used for the zebra striping and for styling the data block
            // once every row is written.
            int inicio = fila;
            decimal costoDirecto = presupuesto.CostoDirecto;
            // Guards the percentage division. A zero direct cost is replaced by one, so each share
            // becomes the raw subtotal instead of throwing a division by zero.
            decimal divisor = costoDirecto == decimal.Zero ? decimal.One : costoDirecto;
            // Only top-level titles with a positive subtotal appear here, in their Orden sequence.
            // Subtitles are not listed on this sheet.
            foreach (Titulo titulo in presupuesto.Titulos.OrderBy(t => t.Orden).Where(t => t.Subtotal > decimal.Zero))
            {
                hoja.Cell(fila, 1).Value = titulo.Codigo;
                hoja.Cell(fila, 2).Value = titulo.Descripcion;
                // Share of the direct cost. For example, a subtotal of 25,000 on a direct cost of
                // 100,000 gives 0.25, which the number format then shows.
                hoja.Cell(fila, 3).Value = titulo.Subtotal / divisor;
                hoja.Cell(fila, 3).Style.NumberFormat.Format = StringTable.GetString2565();
                hoja.Cell(fila, 4).Value = titulo.Subtotal;
                hoja.Cell(fila, 4).Style.NumberFormat.Format = StringTable.GetString2552();
                hoja.Range(fila, 1, fila, 4).Style.Font.SetBold(true);
                // Shades every second data row. Row offsets 1, 3, 5 and so on from inicio get the
                // Cebra colour, and the first row keeps the default fill.
                if ((fila - inicio) % 2 == 1) hoja.Range(fila, 1, fila, 4).Style.Fill.SetBackgroundColor(ExcelHelper.Cebra);
                fila++;
            }
            // The data block is styled only when at least one title row was written. This keeps
            // the range from running backwards.
            if (fila > inicio) ExcelHelper.EstiloFilaTabla(hoja.Range(inicio, 1, fila - 1, 4));
            hoja.Range(inicio, 3, fila - 1, 4).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
            // Leaves one blank row between the title list and the totals block.
            fila++;
            // Each EscribirFilaTotal call writes one row and returns the next. The rows run:
            // direct cost, overhead, profit, subtotal, tax. The highlighted rows are the direct
            // cost and the subtotal.
            fila = EscribirFilaTotal(hoja, fila, 4, StringTable.GetString2693(), costoDirecto, true);
            // The label format receives the overhead rate and the row shows the overhead amount.
            // Both come from the budget, and nothing is recalculated here.
            fila = EscribirFilaTotal(hoja, fila, 4, string.Format(StringTable.GetString2694(), presupuesto.GastosGenerales), presupuesto.MontoGastosGenerales, false);
            fila = EscribirFilaTotal(hoja, fila, 4, string.Format(StringTable.GetString2695(), presupuesto.Utilidad), presupuesto.MontoUtilidad, false);
            fila = EscribirFilaTotal(hoja, fila, 4, StringTable.GetString2696(), presupuesto.Subtotal, true);
            fila = EscribirFilaTotal(hoja, fila, 4, string.Format(StringTable.GetString2697(), TaxLabels.TaxLabelFor(presupuesto), presupuesto.IGV), presupuesto.MontoIGV, false);
            // The grand total row is written by hand rather than through EscribirFilaTotal. This
            // lets it use the total-row style and a taller row, while keeping the same merged
            // label in columns 2 and 3 and the amount in column 4.
            IXLRange filaTotal = hoja.Range(fila, 2, fila, 4);
            hoja.Cell(fila, 2).Value = StringTable.GetString2698();
            hoja.Range(fila, 2, fila, 3).Merge();
            hoja.Cell(fila, 4).Value = presupuesto.Total;
            hoja.Cell(fila, 4).Style.NumberFormat.Format = StringTable.GetString2552();
            ExcelHelper.EstiloFilaTotales(filaTotal);
            hoja.Cell(fila, 2).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
            hoja.Cell(fila, 4).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
            hoja.Row(fila).Height = 22d;
            // Leaves one blank row between the grand total and the notes.
            fila += 2;
            fila = EscribirNotas(hoja, fila, 4, presupuesto);
            hoja.Column(1).Width = 14d;
            hoja.Column(2).Width = 52d;
            hoja.Column(3).Width = 13d;
            hoja.Column(4).Width = 20d;
            // The footer built in PrepararEmpresa and the heading row are handed to the shared
            // page setup. Every other sheet does the same.
            ExcelHelper.AConfigurableParaImpresion(hoja, 4, filaCabecera, false, _pieDePagina);
        }

        /// <summary>
        /// Writes one label and amount row and returns the next row. The label is merged across
        /// columns 2 to columnas - 1 and the amount goes in the last column, so with 4 columns the
        /// label spans B:C and the amount sits in D.
        /// </summary>
        private int EscribirFilaTotal(IXLWorksheet hoja, int fila, int columnas, string etiqueta, decimal importe, bool destacado = false)
        {
            IXLRange rango = hoja.Range(fila, 2, fila, columnas - 1);
            rango.Merge();
            rango.Value = etiqueta;
            rango.Style.Font.SetBold(destacado).Font.SetFontSize(9d).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
            hoja.Cell(fila, columnas).Value = importe;
            hoja.Cell(fila, columnas).Style.NumberFormat.SetFormat(StringTable.GetString2552()).Font.SetBold(destacado).Font.SetFontSize(9d).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
            // Only highlighted rows get the title background. Every row gets the thin outside
            // border across columns 2 to columnas.
            if (destacado) hoja.Range(fila, 2, fila, columnas).Style.Fill.SetBackgroundColor(ExcelHelper.FondoTitulo);
            hoja.Range(fila, 2, fila, columnas).Style.Border.SetOutsideBorder(XLBorderStyleValues.Thin).Border.SetOutsideBorderColor(ExcelHelper.Linea);
            return fila + 1;
        }

        /// <summary>
        /// Writes the notes for price origin, estimated quantities and model origin, one WriteNote
        /// call each. It returns the row after the last note.
        /// </summary>
        private int EscribirNotas(IXLWorksheet hoja, int fila, int columnas, Presupuesto presupuesto)
        {
            // A blank price origin on the budget falls back to PriceSource.ProcedenciaPrecios. The
            // text export uses the same rule.
            string procedencia = string.IsNullOrWhiteSpace(presupuesto.ProcedenciaPrecios) ? PriceSource.ProcedenciaPrecios : presupuesto.ProcedenciaPrecios;
            fila = ExcelHelper.EscribirNota(hoja, fila, columnas, StringTable.GetString2699() + procedencia, false);
            // Only partidas with a positive quantity are counted, so the note's total matches the
            // rows shown on the budget sheet.
            List<Partida> medidas = BudgetBuilder.EnumeratePartidas(presupuesto.Titulos).Where(p => p.Metrado > decimal.Zero).ToList();
            int estimadas = medidas.Count(p => p.MetradoEstimado);
            if (estimadas > 0)
            {
                // Written only when some quantities are estimated, and passed to WriteNote with
                // the flag set to true. For example, 3 estimated out of 40 measured partidas are
                // formatted as 3 and 40.
                fila = ExcelHelper.EscribirNota(hoja, fila, columnas, string.Format(StringTable.GetString2700(), estimadas, medidas.Count) + StringTable.GetString2701(), true);
            }
            // Last note, built from the Revit project name and the budget's modification date.
            fila = ExcelHelper.EscribirNota(hoja, fila, columnas, StringTable.GetString2702() + presupuesto.RevitProjectName + StringTable.GetString2703() + string.Format(StringTable.GetString2704(), presupuesto.FechaModificacion), false);
            return fila;
        }

        // ========================================================
        // HOJA PRESUPUESTO
        // ========================================================

        private void AgregarHojaPresupuesto(XLWorkbook libro, Presupuesto presupuesto)
        {
            // Detailed budget sheet. It has seven columns: code, description, unit, quantity, unit
            // price, total and price source. Titles and partidas are nested by indentation.
            IXLWorksheet hoja = libro.Worksheets.Add(StringTable.GetString2532());
            int fila = ExcelHelper.SetEncabezadoCorporativo(hoja, _empresa, StringTable.GetString2705(), Subtitulo(presupuesto), 7);
            int filaCabecera = fila;
            hoja.Cell(fila, 1).Value = StringTable.GetString2689();
            hoja.Cell(fila, 2).Value = StringTable.GetString2690();
            hoja.Cell(fila, 3).Value = StringTable.GetString2706();
            hoja.Cell(fila, 4).Value = StringTable.GetString2707();
            hoja.Cell(fila, 5).Value = StringTable.GetString2708() + CurrencyService.Codigo + StringTable.DecodedString399();
            hoja.Cell(fila, 6).Value = StringTable.GetString2709() + CurrencyService.Codigo + StringTable.DecodedString399();
            hoja.Cell(fila, 7).Value = StringTable.GetString2710();
            ExcelHelper.EstiloEncabezadoTabla(hoja.Range(fila, 1, fila, 7));
            hoja.Row(fila).Height = 28d;
            fila++;
            int inicio = fila;
            // Each top-level title writes itself and all of its descendants, and returns the next
            // free row.
            foreach (Titulo titulo in presupuesto.Titulos.OrderBy(t => t.Orden)) fila = EscribirTitulo(hoja, titulo, fila, 0, 7);
            // Styling and alignment are applied only when at least one row was written. Column 3
            // (unit) is centred and columns 4 to 6 are right-aligned.
            if (fila > inicio)
            {
                ExcelHelper.EstiloFilaTabla(hoja.Range(inicio, 1, fila - 1, 7));
                hoja.Range(inicio, 4, fila - 1, 6).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
                hoja.Range(inicio, 3, fila - 1, 3).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
            }
            // The direct cost row comes right after the data, with its label merged across columns
            // 1 to 5 and the amount in column 6.
            hoja.Cell(fila, 1).Value = StringTable.GetString2693();
            hoja.Range(fila, 1, fila, 5).Merge();
            hoja.Cell(fila, 1).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
            hoja.Cell(fila, 6).Value = presupuesto.CostoDirecto;
            hoja.Cell(fila, 6).Style.NumberFormat.SetFormat(StringTable.GetString2552()).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
            ExcelHelper.EstiloFilaTotales(hoja.Range(fila, 1, fila, 7));
            hoja.Row(fila).Height = 20d;
            hoja.Column(1).Width = 13d;
            hoja.Column(2).Width = 58d;
            hoja.Column(3).Width = 7d;
            hoja.Column(4).Width = 13d;
            hoja.Column(5).Width = 16d;
            hoja.Column(6).Width = 18d;
            hoja.Column(7).Width = 15d;
            ExcelHelper.AConfigurableParaImpresion(hoja, 7, filaCabecera, false, _pieDePagina);
        }

        /// <summary>
        /// Writes a title row, then its subtitles recursively, then its own partidas. It returns
        /// the next free row.
        /// </summary>
        private int EscribirTitulo(IXLWorksheet hoja, Titulo titulo, int fila, int nivel, int columnas)
        {
            // A title whose subtotal is zero or negative is skipped together with all of its
            // subtitles and partidas. No row is written, and the row index is returned unchanged.
            if (titulo.Subtotal <= decimal.Zero) return fila;

            hoja.Cell(fila, 1).Value = titulo.Codigo;
            // Indents the description by three spaces per nesting level. For example, a title at
            // level 2 gets six leading spaces.
            hoja.Cell(fila, 2).Value = new string(' ', nivel * 3) + titulo.Descripcion.ToUpperInvariant();
            hoja.Cell(fila, 6).Value = titulo.Subtotal;
            hoja.Cell(fila, 6).Style.NumberFormat.SetFormat(StringTable.GetString2552());
            IXLRange rango = hoja.Range(fila, 1, fila, columnas);
            rango.Style.Font.SetBold(true);
            XLColor fondo;
            // Top-level titles get the title background and level 1 gets the subtitle background.
            // Anything deeper stays white but still bold.
            switch (nivel)
            {
                case 0:
                    fondo = ExcelHelper.FondoTitulo;
                    break;
                case 1:
                    fondo = ExcelHelper.FondoSubtitulo;
                    break;
                default:
                    fondo = XLColor.White;
                    break;
            }
            rango.Style.Fill.SetBackgroundColor(fondo);
            if (nivel == 0) hoja.Row(fila).Height = 18d;
            fila++;
            // Subtitles are written before the partidas that sit directly under this title. The
            // level goes up by one each time, which deepens both the indent and the background
            // choice.
            foreach (Titulo sub in titulo.SubTitulos.OrderBy(t => t.Orden)) fila = EscribirTitulo(hoja, sub, fila, nivel + 1, columnas);
            // Partidas are sorted by code, and those without a positive quantity are left out. The
            // quantity sheet and the text export filter the same way.
            foreach (Partida partida in titulo.Partidas.OrderBy(p => p.Codigo).Where(p => p.Metrado > decimal.Zero))
            {
                hoja.Cell(fila, 1).Value = partida.Codigo;
                hoja.Cell(fila, 2).Value = new string(' ', (nivel + 1) * 3) + partida.Descripcion;
                hoja.Cell(fila, 3).Value = partida.Unidad;
                hoja.Cell(fila, 4).Value = partida.Metrado;
                hoja.Cell(fila, 4).Style.NumberFormat.SetFormat(StringTable.GetString2552());
                hoja.Cell(fila, 5).Value = partida.PrecioUnitarioEfectivo;
                hoja.Cell(fila, 5).Style.NumberFormat.SetFormat(StringTable.GetString2552());
                hoja.Cell(fila, 6).Value = partida.Total;
                hoja.Cell(fila, 6).Style.NumberFormat.SetFormat(StringTable.GetString2552());
                // Price source text comes from FuenteDePrecio, so the sheet and the text export
                // show the same wording.
                hoja.Cell(fila, 7).Value = FuenteDePrecio(partida);
                // Estimated quantities are flagged in the warning colour. The quantity is also set
                // in italics, and the source cell in the warning colour.
                if (partida.MetradoEstimado)
                {
                    hoja.Cell(fila, 4).Style.Font.SetFontColor(ExcelHelper.Aviso).Font.SetItalic(true);
                    hoja.Cell(fila, 7).Style.Font.SetFontColor(ExcelHelper.Aviso);
                }
                hoja.Cell(fila, 7).Style.Font.SetFontSize(8d).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
                fila++;
            }
            return fila;
        }

        /// <summary>
        /// Picks the text describing where the unit price came from. An APU with a positive total
        /// wins. Otherwise the partida's own source is used, or a fallback string when that is
        /// blank.
        /// </summary>
        private static string FuenteDePrecio(Partida partida)
        {
            AnalisisPrecioUnitario? apu = partida.APU;
            string fuente = apu != null && apu.PrecioUnitarioTotal > decimal.Zero
                ? StringTable.GetString2539()
                : string.IsNullOrWhiteSpace(partida.FuentePrecio) ? StringTable.GetString564() : partida.FuentePrecio;
            // Estimated quantities get an extra suffix on whichever source text was chosen.
            return partida.MetradoEstimado ? fuente + StringTable.GetString2711() : fuente;
        }

        // ========================================================
        // HOJA APU
        // ========================================================

        private void AgregarHojaApu(XLWorkbook libro, Presupuesto presupuesto)
        {
            // Only partidas whose APU has at least one resource get an analysis block. The
            // quantity is not checked here.
            List<Partida> partidas = BudgetBuilder.EnumeratePartidas(presupuesto.Titulos)
                .Where(p => p.APU != null && p.APU.Recursos.Count > 0)
                .OrderBy(p => p.Codigo)
                .ToList();
            IXLWorksheet hoja = libro.Worksheets.Add(StringTable.GetString2539());
            int fila = ExcelHelper.SetEncabezadoCorporativo(hoja, _empresa, StringTable.GetString2712(), Subtitulo(presupuesto), 6);
            // This sheet passes the row before the first free row to SetupPage. The other sheets
            // pass the heading row itself.
            int filaCabecera = fila - 1;
            // With no analyses at all, the sheet holds only a flagged note and basic column
            // widths, so the workbook always keeps its five sheets.
            if (partidas.Count == 0)
            {
                ExcelHelper.EscribirNota(hoja, fila, 6, StringTable.GetString2713(), true);
                hoja.Column(1).Width = 14d;
                hoja.Column(2).Width = 50d;
                ExcelHelper.AConfigurableParaImpresion(hoja, 6, filaCabecera, false, _pieDePagina);
            }
            else
            {
                // Each analysis block returns the row after it plus two blank rows, so the blocks
                // follow one another down the sheet.
                foreach (Partida partida in partidas) fila = EscribirApu(hoja, fila, 6, partida);
                hoja.Column(1).Width = 14d;
                hoja.Column(2).Width = 46d;
                hoja.Column(3).Width = 8d;
                hoja.Column(4).Width = 12d;
                hoja.Column(5).Width = 14d;
                hoja.Column(6).Width = 16d;
                ExcelHelper.AConfigurableParaImpresion(hoja, 6, filaCabecera, false, _pieDePagina);
            }
        }

        /// <summary>
        /// Writes one unit price analysis block. The rows are: a merged heading, a row with the
        /// unit, yield and working hours, column headings, one group per resource type, and the
        /// unit price total.
        /// </summary>
        private int EscribirApu(IXLWorksheet hoja, int fila, int columnas, Partida partida)
        {
            // The null-forgiving operator relies on AgregarHojaApu passing only partidas whose APU
            // is set.
            AnalisisPrecioUnitario apu = partida.APU!;
            IXLRange encabezado = hoja.Range(fila, 1, fila, columnas);
            encabezado.Merge();
            encabezado.Value = partida.Codigo + StringTable.GetString2714() + partida.Descripcion;
            encabezado.Style.Font.SetBold(true).Font.SetFontSize(10d).Font.SetFontColor(XLColor.White).Fill.SetBackgroundColor(ExcelHelper.Primario).Alignment.SetVertical(XLAlignmentVerticalValues.Center);
            hoja.Row(fila).Height = 18d;
            fila++;
            // The info row holds label and value pairs: the unit in columns 1 and 2, the yield and
            // its unit in columns 3 and 4, and the working hours in columns 5 and 6. Only the
            // label cells are bold.
            hoja.Cell(fila, 1).Value = StringTable.LookupString1792();
            hoja.Cell(fila, 2).Value = partida.Unidad;
            hoja.Cell(fila, 3).Value = StringTable.GetString2715();
            hoja.Cell(fila, 4).Value = string.Format(StringTable.GetString2716(), apu.Rendimiento, apu.UnidadRendimiento);
            hoja.Cell(fila, 5).Value = StringTable.GetString2536();
            hoja.Cell(fila, 6).Value = string.Format(StringTable.GetString2717(), apu.JornadaHoras);
            hoja.Range(fila, 1, fila, columnas).Style.Font.SetFontSize(9d).Fill.SetBackgroundColor(ExcelHelper.FondoSubtitulo);
            hoja.Cell(fila, 1).Style.Font.SetBold(true);
            hoja.Cell(fila, 3).Style.Font.SetBold(true);
            hoja.Cell(fila, 5).Style.Font.SetBold(true);
            fila++;
            hoja.Cell(fila, 1).Value = StringTable.GetString2718();
            hoja.Cell(fila, 2).Value = StringTable.GetString2719();
            hoja.Cell(fila, 3).Value = StringTable.GetString2706();
            hoja.Cell(fila, 4).Value = StringTable.GetString2720();
            hoja.Cell(fila, 5).Value = StringTable.GetString2721();
            hoja.Cell(fila, 6).Value = StringTable.GetString2709() + CurrencyService.Codigo + StringTable.DecodedString399();
            ExcelHelper.EstiloEncabezadoTabla(hoja.Range(fila, 1, fila, columnas));
            fila++;
            // Start of the resource rows. It is used for styling only if at least one group wrote
            // something.
            int inicio = fila;
            // Groups are written as labour, materials, equipment and subcontracts. Each one passes
            // the total already held by the APU, and an empty group writes nothing.
            fila = EscribirGrupoRecursos(hoja, fila, columnas, StringTable.GetString2722(), apu.ManoObra, apu.TotalManoObra);
            fila = EscribirGrupoRecursos(hoja, fila, columnas, StringTable.GetString2723(), apu.Materiales, apu.TotalMateriales);
            fila = EscribirGrupoRecursos(hoja, fila, columnas, StringTable.GetString2724(), apu.Equipos, apu.TotalEquipos);
            fila = EscribirGrupoRecursos(hoja, fila, columnas, StringTable.GetString2725(), apu.Subcontratos, apu.TotalSubcontratos);
            if (fila > inicio) ExcelHelper.EstiloFilaTabla(hoja.Range(inicio, 1, fila - 1, columnas));
            // The unit price row merges its label across every column but the last and shows
            // PrecioUnitarioTotal from the APU. It does not add up the group totals written above.
            hoja.Cell(fila, 1).Value = StringTable.GetString2726() + partida.Unidad;
            hoja.Range(fila, 1, fila, columnas - 1).Merge();
            hoja.Cell(fila, 1).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
            hoja.Cell(fila, columnas).Value = apu.PrecioUnitarioTotal;
            hoja.Cell(fila, columnas).Style.NumberFormat.SetFormat(StringTable.GetString2552()).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
            ExcelHelper.EstiloFilaTotales(hoja.Range(fila, 1, fila, columnas));
            // Returns three rows further on, which leaves two empty rows before the next analysis
            // block.
            return fila + 3;
        }

        /// <summary>
        /// Writes one resource type inside an analysis block: a merged group heading, one row per
        /// resource, then a subtotal row. It returns the row after the subtotal.
        /// </summary>
        private int EscribirGrupoRecursos(IXLWorksheet hoja, int fila, int columnas, string grupo, List<RecursoAPU> recursos, decimal total)
        {
            // An empty group writes no heading and no subtotal, and returns the row it was given.
            if (recursos.Count == 0) return fila;

            // The group heading is merged across every column, in the primary colour on the title
            // background.
            IXLRange rango = hoja.Range(fila, 1, fila, columnas);
            rango.Merge();
            rango.Value = grupo;
            rango.Style.Font.SetBold(true).Font.SetFontSize(9d).Font.SetFontColor(ExcelHelper.Primario).Fill.SetBackgroundColor(ExcelHelper.FondoTitulo);
            fila++;
            foreach (RecursoAPU recurso in recursos)
            {
                hoja.Cell(fila, 1).Value = recurso.Codigo;
                hoja.Cell(fila, 2).Value = recurso.Descripcion;
                hoja.Cell(fila, 3).Value = recurso.Unidad;
                hoja.Cell(fila, 4).Value = recurso.Cuadrilla;
                hoja.Cell(fila, 4).Style.NumberFormat.SetFormat(StringTable.GetString2552());
                hoja.Cell(fila, 5).Value = recurso.Cantidad;
                hoja.Cell(fila, 5).Style.NumberFormat.SetFormat(StringTable.GetString2727());
                hoja.Cell(fila, 6).Value = recurso.Parcial;
                hoja.Cell(fila, 6).Style.NumberFormat.SetFormat(StringTable.GetString2552());
                hoja.Range(fila, 3, fila, 3).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
                hoja.Range(fila, 4, fila, 6).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
                fila++;
            }
            // The subtotal label sits in column 5 and the amount in column 6. The amount is the
            // total passed in by the caller and is not summed from the rows above.
            hoja.Cell(fila, 5).Value = StringTable.GetString433();
            hoja.Cell(fila, 5).Style.Font.SetBold(true).Font.SetFontSize(9d).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
            hoja.Cell(fila, 6).Value = total;
            hoja.Cell(fila, 6).Style.NumberFormat.SetFormat(StringTable.GetString2552()).Font.SetBold(true).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
            return fila + 1;
        }

        // ========================================================
        // HOJA RECURSOS
        // ========================================================

        private void AgregarHojaRecursos(XLWorkbook libro, Presupuesto presupuesto)
        {
            // Consolidated resources sheet, grouped by type. Each type gets a merged heading row,
            // and a grand total row comes at the end.
            IXLWorksheet hoja = libro.Worksheets.Add(StringTable.GetString2589());
            int fila = ExcelHelper.SetEncabezadoCorporativo(hoja, _empresa, StringTable.GetString2728(), Subtitulo(presupuesto), 6);
            // The list arrives already ordered by type, which the grouping loop below depends on.
            List<ResourceLine> recursos = ConsolidarRecursos(presupuesto);
            int filaCabecera = fila;
            hoja.Cell(fila, 1).Value = StringTable.GetString2718();
            hoja.Cell(fila, 2).Value = StringTable.GetString2719();
            hoja.Cell(fila, 3).Value = StringTable.GetString2706();
            hoja.Cell(fila, 4).Value = StringTable.GetString2721();
            hoja.Cell(fila, 5).Value = StringTable.GetString2729() + CurrencyService.Codigo + StringTable.DecodedString399();
            hoja.Cell(fila, 6).Value = StringTable.GetString2709() + CurrencyService.Codigo + StringTable.DecodedString399();
            ExcelHelper.EstiloEncabezadoTabla(hoja.Range(fila, 1, fila, 6));
            fila++;
            // With no resources, a flagged note stands in for the data, and no total row is
            // written.
            if (recursos.Count == 0)
            {
                ExcelHelper.EscribirNota(hoja, fila, 6, StringTable.GetString2730(), true);
                hoja.Column(2).Width = 46d;
                ExcelHelper.AConfigurableParaImpresion(hoja, 6, filaCabecera, false, _pieDePagina);
            }
            else
            {
                int inicio = fila;
                // Holds the type of the previous line. A heading row is inserted whenever the
                // current line's type differs from it.
                string tipoActual = StringTable.DecodedString195();
                foreach (ResourceLine recurso in recursos)
                {
                    // Type change detection only compares neighbouring lines. Because
                    // ConsolidarRecursos sorts by OrdenTipo first, each type forms one contiguous
                    // block.
                    if (recurso.Tipo != tipoActual)
                    {
                        tipoActual = recurso.Tipo;
                        IXLRange grupo = hoja.Range(fila, 1, fila, 6);
                        grupo.Merge();
                        grupo.Value = tipoActual.ToUpperInvariant();
                        grupo.Style.Font.SetBold(true).Font.SetFontSize(9d).Font.SetFontColor(ExcelHelper.Primario).Fill.SetBackgroundColor(ExcelHelper.FondoTitulo);
                        fila++;
                    }
                    hoja.Cell(fila, 1).Value = recurso.Codigo;
                    hoja.Cell(fila, 2).Value = recurso.Descripcion;
                    hoja.Cell(fila, 3).Value = recurso.Unidad;
                    hoja.Cell(fila, 4).Value = recurso.Cantidad;
                    hoja.Cell(fila, 4).Style.NumberFormat.SetFormat(StringTable.GetString2727());
                    hoja.Cell(fila, 5).Value = recurso.PrecioUnitario;
                    hoja.Cell(fila, 5).Style.NumberFormat.SetFormat(StringTable.GetString2552());
                    hoja.Cell(fila, 6).Value = recurso.Parcial;
                    hoja.Cell(fila, 6).Style.NumberFormat.SetFormat(StringTable.GetString2552());
                    hoja.Cell(fila, 3).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
                    hoja.Range(fila, 4, fila, 6).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
                    fila++;
                }
                // The data styling covers both group heading rows and resource rows. The list is
                // known to be non-empty in this branch.
                ExcelHelper.EstiloFilaTabla(hoja.Range(inicio, 1, fila - 1, 6));
                hoja.Cell(fila, 1).Value = StringTable.GetString2731();
                hoja.Range(fila, 1, fila, 5).Merge();
                hoja.Cell(fila, 1).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
                // The grand total is the sum of the Parcial values of every consolidated line,
                // each one computed as quantity times unit price.
                hoja.Cell(fila, 6).Value = recursos.Sum(r => r.Parcial);
                hoja.Cell(fila, 6).Style.NumberFormat.SetFormat(StringTable.GetString2552()).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
                ExcelHelper.EstiloFilaTotales(hoja.Range(fila, 1, fila, 6));
                hoja.Column(1).Width = 16d;
                hoja.Column(2).Width = 46d;
                hoja.Column(3).Width = 8d;
                hoja.Column(4).Width = 15d;
                hoja.Column(5).Width = 15d;
                hoja.Column(6).Width = 17d;
                ExcelHelper.AConfigurableParaImpresion(hoja, 6, filaCabecera, false, _pieDePagina);
            }
        }

        /// <summary>Suma los recursos de todos los APU multiplicados por el metrado de su partida.</summary>
        private static List<ResourceLine> ConsolidarRecursos(Presupuesto presupuesto)
        {
            // Groups resources under one key regardless of letter case. For example, codes that
            // differ only in case add up into a single line.
            Dictionary<string, ResourceLine> porClave = new Dictionary<string, ResourceLine>(StringComparer.OrdinalIgnoreCase);
            // Goes through every partida that BudgetBuilder.EnumeratePartidas returns.
            foreach (Partida partida in BudgetBuilder.EnumeratePartidas(presupuesto.Titulos))
            {
                // Partidas with no APU, or with a quantity of zero or less, add nothing.
                if (partida.APU == null || partida.Metrado <= decimal.Zero) continue;

                foreach (RecursoAPU recurso in partida.APU.Recursos)
                {
                    // Scales the per-unit resource quantity by the partida quantity. For example,
                    // 0.5 per unit on a quantity of 20 gives 10.
                    decimal cantidad = recurso.Cantidad * partida.Metrado;
                    // The code is the merge key. When it is blank the description is used instead,
                    // so uncoded resources merge only when their descriptions match.
                    string clave = string.IsNullOrWhiteSpace(recurso.Codigo) ? recurso.Descripcion : recurso.Codigo;
                    // On a repeat key only the quantity grows. For example, a further 0.5 × 4 = 2
                    // brings the line from 10 to 12. The unit, type and unit price stay as they
                    // were first seen.
                    if (porClave.TryGetValue(clave, out ResourceLine? linea))
                    {
                        linea.Cantidad += cantidad;
                    }
                    else
                    {
                        // The first time a key appears it fixes the line's code, description,
                        // unit, type label and unit price.
                        porClave[clave] = new ResourceLine
                        {
                            Codigo = recurso.Codigo,
                            Descripcion = recurso.Descripcion,
                            Unidad = recurso.Unidad,
                            Tipo = EtiquetaTipo(recurso.Tipo),
                            Cantidad = cantidad,
                            PrecioUnitario = recurso.PrecioUnitario
                        };
                    }
                }
            }
            // Sorting happens after all quantities are added up, so Parcial reflects the final
            // totals. Lines go in type order, then by descending amount within each type.
            return porClave.Values.OrderBy(r => OrdenTipo(r.Tipo)).ThenByDescending(r => r.Parcial).ToList();
        }

        /// <summary>
        /// Maps the resource type to the label shown on the resources sheet and in the text export.
        /// That label is also what OrdenTipo sorts on.
        /// </summary>
        private static string EtiquetaTipo(TipoInsumo tipo)
        {
            switch (tipo)
            {
                case TipoInsumo.ManoObra:
                    return StringTable.GetCachedString1098();
                case TipoInsumo.Material:
                    return StringTable.GetString2732();
                case TipoInsumo.Equipo:
                    return StringTable.GetString2733();
                case TipoInsumo.Subcontrato:
                    return StringTable.GetString2734();
                // Any other type value gets a generic label, which OrdenTipo places last.
                default:
                    return StringTable.ResourceString2229();
            }
        }

        /// <summary>
        /// Gives the sort position of a type label. It compares against the same strings that
        /// EtiquetaTipo returns, so labour comes first, then materials, equipment and subcontracts.
        /// </summary>
        private static int OrdenTipo(string tipo)
        {
            if (tipo == StringTable.GetCachedString1098()) return 0;
            if (tipo == StringTable.GetString2732()) return 1;
            if (tipo == StringTable.GetString2733()) return 2;
            if (tipo == StringTable.GetString2734()) return 3;
            // Any label not matched above, including the default one from EtiquetaTipo, sorts
            // after the four known types.
            return 4;
        }

        // ========================================================
        // HOJA METRADOS
        // ========================================================

        private void AgregarHojaMetrados(XLWorkbook libro, Presupuesto presupuesto)
        {
            // Quantity takeoff sheet. It has the same nested titles as the budget sheet, but with
            // quantity, element count and quantity source instead of prices.
            IXLWorksheet hoja = libro.Worksheets.Add(StringTable.DecodedString266());
            int fila = ExcelHelper.SetEncabezadoCorporativo(hoja, _empresa, StringTable.GetString2735(), Subtitulo(presupuesto), 6);
            int filaCabecera = fila;
            hoja.Cell(fila, 1).Value = StringTable.GetString2736();
            hoja.Cell(fila, 2).Value = StringTable.GetString2690();
            hoja.Cell(fila, 3).Value = StringTable.GetString2706();
            hoja.Cell(fila, 4).Value = StringTable.GetString2721();
            hoja.Cell(fila, 5).Value = StringTable.GetString2737();
            hoja.Cell(fila, 6).Value = StringTable.GetString2738();
            ExcelHelper.EstiloEncabezadoTabla(hoja.Range(fila, 1, fila, 6));
            fila++;
            int inicio = fila;
            // Each top-level title writes itself and its descendants through EscribirTituloMetrado
            // and returns the next free row.
            foreach (Titulo titulo in presupuesto.Titulos.OrderBy(t => t.Orden)) fila = EscribirTituloMetrado(hoja, titulo, fila, 0, 6);
            if (fila > inicio)
            {
                ExcelHelper.EstiloFilaTabla(hoja.Range(inicio, 1, fila - 1, 6));
                hoja.Range(inicio, 3, fila - 1, 3).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
                hoja.Range(inicio, 4, fila - 1, 5).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
                // The autofilter spans from the heading row to the last data row, so the headings
                // become the filter buttons.
                hoja.Range(filaCabecera, 1, fila - 1, 6).SetAutoFilter();
            }
            hoja.Column(1).Width = 14d;
            hoja.Column(2).Width = 54d;
            hoja.Column(3).Width = 7d;
            hoja.Column(4).Width = 14d;
            hoja.Column(5).Width = 11d;
            hoja.Column(6).Width = 24d;
            ExcelHelper.AConfigurableParaImpresion(hoja, 6, filaCabecera, false, _pieDePagina);
        }

        /// <summary>
        /// Writes a title row, then its subtitles recursively, then its partidas with positive
        /// quantity. It returns the next free row.
        /// </summary>
        private int EscribirTituloMetrado(IXLWorksheet hoja, Titulo titulo, int fila, int nivel, int columnas)
        {
            // A title is kept if it has a partida with positive quantity, or a subtitle with
            // positive subtotal. This differs from the budget sheet, which looks only at the
            // title's own subtotal.
            bool tieneMetrado = titulo.Partidas.Any(p => p.Metrado > decimal.Zero) || titulo.SubTitulos.Any(t => t.Subtotal > decimal.Zero);
            if (!tieneMetrado) return fila;

            hoja.Cell(fila, 1).Value = titulo.Codigo;
            hoja.Cell(fila, 2).Value = new string(' ', nivel * 3) + titulo.Descripcion.ToUpperInvariant();
            IXLRange rango = hoja.Range(fila, 1, fila, columnas);
            rango.Style.Font.SetBold(true);
            // Only level 0 gets the title background. Every deeper level gets the subtitle
            // background.
            rango.Style.Fill.SetBackgroundColor(nivel == 0 ? ExcelHelper.FondoTitulo : ExcelHelper.FondoSubtitulo);
            fila++;
            // Subtitles are written before this title's own partidas, one level deeper. This
            // matches the order on the budget sheet.
            foreach (Titulo sub in titulo.SubTitulos.OrderBy(t => t.Orden)) fila = EscribirTituloMetrado(hoja, sub, fila, nivel + 1, columnas);
            foreach (Partida partida in titulo.Partidas.OrderBy(p => p.Codigo).Where(p => p.Metrado > decimal.Zero))
            {
                hoja.Cell(fila, 1).Value = partida.Codigo;
                hoja.Cell(fila, 2).Value = new string(' ', (nivel + 1) * 3) + partida.Descripcion;
                hoja.Cell(fila, 3).Value = partida.Unidad;
                hoja.Cell(fila, 4).Value = partida.Metrado;
                hoja.Cell(fila, 4).Style.NumberFormat.SetFormat(StringTable.GetString2552());
                // Counts the partida's linked Revit element ids rather than listing them.
                hoja.Cell(fila, 5).Value = partida.RevitElementIds.Count;
                hoja.Cell(fila, 5).Style.NumberFormat.SetFormat(StringTable.GetString2739());
                hoja.Cell(fila, 6).Value = string.IsNullOrWhiteSpace(partida.FuenteMetrado) ? StringTable.GetString564() : partida.FuenteMetrado;
                // Estimated quantities are coloured as warnings across the quantity, count and
                // source columns.
                if (partida.MetradoEstimado) hoja.Range(fila, 4, fila, 6).Style.Font.SetFontColor(ExcelHelper.Aviso);
                hoja.Cell(fila, 6).Style.Font.SetFontSize(8d);
                fila++;
            }
            return fila;
        }

        // ========================================================
        // TEXTO DELIMITADO
        // ========================================================

        public string ExportBudget(Presupuesto presupuesto, string ruta = "") => ExportBudgetToFile(presupuesto, ruta);

        /// <summary>
        /// Exporta el presupuesto: si la extension es la del libro de Excel lo guarda como libro; si no,
        /// lo escribe como texto delimitado.
        /// </summary>
        public string ExportBudgetToFile(Presupuesto presupuesto, string ruta = "")
        {
            // Falls back to a desktop path when none is given, the same way SaveBudgetWorkbook
            // does but with its own name format.
            if (string.IsNullOrEmpty(ruta))
            {
                ruta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), string.Format(StringTable.GetString2740(), NombreArchivoSeguro(presupuesto.Nombre), DateTime.Now));
            }
            // Prepares the company data before the extension check. SaveBudgetWorkbook prepares it
            // again if the call is handed over.
            PrepararEmpresa(presupuesto);
            // The extension is compared without regard to case. A matching extension hands the
            // whole export to SaveBudgetWorkbook and returns its path.
            if (Path.GetExtension(ruta).Equals(StringTable.GetString2380(), StringComparison.OrdinalIgnoreCase)) return SaveBudgetWorkbook(presupuesto, ruta);

            // Header block of key and value lines, followed by the line separating it from the
            // partida table and the two lines that head that table.
            List<string> lineas = new List<string>
            {
                ClaveValor(StringTable.GetString2741(), presupuesto.Nombre),
                ClaveValor(StringTable.GetString2742(), presupuesto.Codigo),
                ClaveValor(StringTable.GetString2743(), presupuesto.Cliente),
                ClaveValor(StringTable.GetString2744(), presupuesto.Ubicacion),
                ClaveValor(StringTable.GetString2745(), presupuesto.FechaCreacion.ToString(StringTable.GetCachedString1017())),
                ClaveValor(StringTable.GetString2746(), CurrencyService.Codigo),
                ClaveValor(StringTable.GetString2747(), string.IsNullOrWhiteSpace(presupuesto.ProcedenciaPrecios) ? PriceSource.ProcedenciaPrecios : presupuesto.ProcedenciaPrecios),
                StringTable.DecodedString195(),
                StringTable.GetString2748(),
                StringTable.GetString2749()
            };
            // Partida lines come from every title through AgregarLineasTitulo. The text has no
            // title rows, only partida rows.
            foreach (Titulo titulo in presupuesto.Titulos.OrderBy(t => t.Orden)) AgregarLineasTitulo(lineas, titulo);
            List<ResourceLine> recursos = ConsolidarRecursos(presupuesto);
            // The resources section, with its separator and headings, is written only when at
            // least one consolidated resource exists.
            if (recursos.Count > 0)
            {
                lineas.Add(StringTable.DecodedString195());
                lineas.Add(StringTable.GetString2750());
                lineas.Add(StringTable.GetString2751());
                foreach (ResourceLine recurso in recursos)
                {
                    // Resource quantities are written with four decimals. Prices and partial
                    // amounts are written with two.
                    lineas.Add(string.Join(StringTable.GetString591(), new[]
                    {
                        Escapar(recurso.Codigo), Escapar(recurso.Descripcion), Escapar(recurso.Unidad), Escapar(recurso.Tipo),
                        Numero(recurso.Cantidad, 4), Numero(recurso.PrecioUnitario, 2), Numero(recurso.Parcial, 2)
                    }));
                }
            }
            // The totals block always closes the file, whether or not a resources section was
            // written.
            lineas.Add(StringTable.DecodedString195());
            lineas.Add(StringTable.GetString2752());
            // Rates and amounts come straight from the budget properties and are only formatted
            // here.
            lineas.Add(StringTable.GetString2753() + Numero(presupuesto.CostoDirecto, 2));
            lineas.Add(StringTable.GetString2754() + Numero(presupuesto.GastosGenerales, 2) + StringTable.GetString591() + Numero(presupuesto.MontoGastosGenerales, 2));
            lineas.Add(StringTable.GetString2755() + Numero(presupuesto.Utilidad, 2) + StringTable.GetString591() + Numero(presupuesto.MontoUtilidad, 2));
            // The tax line starts with the escaped tax label, then the rate and the amount, with
            // the same separator between them.
            lineas.Add(Escapar(TaxLabels.TaxLabelFor(presupuesto)) + StringTable.GetString591() + Numero(presupuesto.IGV, 2) + StringTable.GetString591() + Numero(presupuesto.MontoIGV, 2));
            lineas.Add(StringTable.GetString2756() + Numero(presupuesto.Total, 2));
            // Writes UTF-8 with a byte order mark, replacing any existing file at the path.
            File.WriteAllLines(ruta, lineas, new UTF8Encoding(true));
            return ruta;
        }

        /// <summary>
        /// Flattens a title into partida lines. Subtitles are handled first, recursively, and then
        /// the title's own partidas.
        /// </summary>
        private void AgregarLineasTitulo(List<string> lineas, Titulo titulo)
        {
            // Unlike the budget sheet, no title is skipped for a zero subtotal here. Only partidas
            // without a positive quantity are left out.
            foreach (Titulo sub in titulo.SubTitulos.OrderBy(t => t.Orden)) AgregarLineasTitulo(lineas, sub);
            foreach (Partida partida in titulo.Partidas.OrderBy(p => p.Codigo).Where(p => p.Metrado > decimal.Zero))
            {
                // Each partida line uses the same field separator as the rest of the file. Its
                // fields are code, description, unit, quantity, unit price, total and price
                // source.
                lineas.Add(string.Join(StringTable.GetString591(), new[]
                {
                    Escapar(partida.Codigo), Escapar(partida.Descripcion), Escapar(partida.Unidad),
                    Numero(partida.Metrado, 2), Numero(partida.PrecioUnitarioEfectivo, 2), Numero(partida.Total, 2),
                    Escapar(FuenteDePrecio(partida))
                }));
            }
        }

        /// <summary>
        /// Joins a key and its escaped value with the field separator. The key itself is not
        /// escaped.
        /// </summary>
        private static string ClaveValor(string clave, string valor) => clave + StringTable.GetString591() + Escapar(valor);

        /// <summary>
        /// Makes a value ready for one field of a delimited line.
        /// </summary>
        private static string Escapar(string? texto)
        {
            // Null or empty input returns the same string the other text members use as their
            // default.
            if (string.IsNullOrEmpty(texto)) return StringTable.DecodedString195();

            // Replaces each of the two GetString2757 and DecodedString175 sequences with
            // DecodedString199, then trims the ends.
            string limpio = texto.Replace(StringTable.GetString2757(), StringTable.DecodedString199()).Replace(StringTable.DecodedString175(), StringTable.DecodedString199()).Trim();
            // Text containing the field separator or the GetString2758 sequence is wrapped in
            // GetString2758. Each GetString2758 inside it is replaced by GetString2759 first, so
            // the field cannot be split apart. Other text is returned as is.
            return limpio.Contains(StringTable.GetString591()) || limpio.Contains(StringTable.GetString2758())
                ? StringTable.GetString2758() + limpio.Replace(StringTable.GetString2758(), StringTable.GetString2759()) + StringTable.GetString2758()
                : limpio;
        }

        /// <summary>
        /// Builds the format string from a fixed prefix and the number of decimals. Invariant
        /// culture keeps the decimal point the same whatever the user's regional settings.
        /// </summary>
        private static string Numero(decimal valor, int decimales = 2)
            => valor.ToString(StringTable.GetString2760() + decimales.ToString(), CultureInfo.InvariantCulture);

        /// <summary>
        /// Makes a budget name usable as part of a file name.
        /// </summary>
        private static string NombreArchivoSeguro(string nombre)
        {
            // A blank name falls back to the same string used for the budget sheet's name.
            if (string.IsNullOrWhiteSpace(nombre)) return StringTable.GetString2532();

            // Replaces every character the platform rejects in file names with an underscore, then
            // trims spaces at both ends.
            foreach (char invalido in Path.GetInvalidFileNameChars()) nombre = nombre.Replace(invalido, '_');
            return nombre.Trim();
        }

        /// <summary>
        /// One consolidated resource across the whole budget, built and added to by
        /// ConsolidarRecursos.
        /// </summary>
        private sealed class ResourceLine
        {
            public string Codigo { get; set; } = StringTable.DecodedString195();
            public string Descripcion { get; set; } = StringTable.DecodedString195();
            public string Unidad { get; set; } = StringTable.DecodedString195();
            public string Tipo { get; set; } = StringTable.DecodedString195();
            public decimal Cantidad { get; set; }
            public decimal PrecioUnitario { get; set; }
            /// <summary>
            /// Computed on every read, so the amount follows Cantidad as ConsolidarRecursos adds to
            /// it. For example, 12 × 8 gives 96.
            /// </summary>
            public decimal Parcial => Cantidad * PrecioUnitario;
        }
    }
}
