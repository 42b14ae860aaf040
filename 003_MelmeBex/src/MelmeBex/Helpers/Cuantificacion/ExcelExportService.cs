/*
 * Builds a quantity-takeoff workbook with ClosedXML from a FullExportRequest and saves it to the
 * requested path, returning the path or a user-facing error message as a Result. GenerarExcel
 * validates the request and adds one sheet per discipline that has categories. It then adds a
 * summary sheet that is moved to the front, and a pipes-by-system sheet in second place when pipe
 * rows exist. Each discipline sheet is a vertical stack of category blocks, and the running row
 * cursor is passed into and returned from EscribirEncabezado so each block starts where the
 * previous one ended. Group subtotals and totals are written as SUBTOTAL(9, ...) formulas, so a
 * total spanning rows that contain subtotals does not count them twice. The only instance state is
 * the logger; colours come from PaletaHoja and number display from FormatoDe and UnidadesPais.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using MelmeBex.Models.Cuantificacion;

namespace MelmeBex.Helpers.Cuantificacion
{
    // ============================================================
    // EXCEL — Una hoja por disciplina
    // ============================================================
    public class ExcelExportService
    {
        private readonly ILogService _logger;

        /// <summary>
        /// Rejects a null logger up front, because every success, warning and error path below
        /// calls _logger without checking it.
        /// </summary>
        public ExcelExportService(ILogService logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public Result<string> GenerarExcel(FullExportRequest request)
        {
            // These checks run before any workbook is created, so an invalid request never touches
            // the file system.
            if (request == null)
                return Result<string>.Failure("La solicitud de exportacion no puede ser nula.");
            if (string.IsNullOrWhiteSpace(request.RutaArchivo))
                return Result<string>.Failure("La ruta del archivo no puede estar vacia.");
            if (request.Disciplinas == null || request.Disciplinas.Count == 0)
                return Result<string>.Failure("No hay datos de disciplinas para exportar.");

            try
            {
                using (var wb = new XLWorkbook())
                {
                    wb.Style.Font.FontName = "Calibri";

                    // Disciplines whose Categorias is null or empty get no sheet, but they still
                    // appear as rows on the summary sheet built later.
                    foreach (var disc in request.Disciplinas)
                    {
                        if (disc.Categorias == null || disc.Categorias.Count == 0) continue;
                        BuildDisciplineSheet(wb, disc, request);
                    }

                    // This check must come before BuildResumenSheet; once the summary sheet is
                    // added the workbook always has a sheet and this failure could never be
                    // returned.
                    if (!wb.Worksheets.Any())
                        return Result<string>.Failure("Ninguna disciplina seleccionada contiene datos.");

                    // The summary and pipes sheets are added after the discipline sheets. Their
                    // Position settings then reorder them to first and second place.
                    BuildResumenSheet(wb, request);
                    if (request.Tuberias.Count > 0) BuildTuberiasSheet(wb, request);

                    var dir = Path.GetDirectoryName(request.RutaArchivo);
                    // Creates a missing destination folder. A bare file name has an empty
                    // directory part and is saved relative to the current directory.
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    wb.SaveAs(request.RutaArchivo);
                }

                // Logging happens after the using block, so the workbook is already saved and
                // disposed when success is reported.
                _logger.Info("Excel exportado: " + request.RutaArchivo);
                return Result<string>.Success(request.RutaArchivo);
            }
            catch (IOException ioEx)
            {
                _logger.Error("El archivo Excel esta en uso", ioEx);
                return Result<string>.Failure("No se pudo escribir el archivo. Cierrelo en Excel si esta abierto e intente de nuevo.");
            }
            catch (UnauthorizedAccessException authEx)
            {
                _logger.Error("Sin permisos para escribir el Excel", authEx);
                return Result<string>.Failure("Sin permisos de escritura en la carpeta de destino.");
            }
            catch (Exception ex)
            {
                _logger.Error("Error al generar Excel", ex);
                return Result<string>.Failure("Error al generar Excel: " + ex.Message);
            }
        }

        // ========================================================
        // Hoja de una disciplina
        // ========================================================
        private void BuildDisciplineSheet(XLWorkbook wb, DisciplinaExportData disc, FullExportRequest request)
        {
            // The discipline name is cleaned and de-duplicated against sheets already in the
            // workbook, so two disciplines with the same name get distinct sheets.
            var sheetName = SanitizeSheetName(disc.Nombre, wb);
            var ws = wb.Worksheets.Add(sheetName);

            var cTituloFondo = X(PaletaHoja.TituloFondo);
            var cTituloTexto = X(PaletaHoja.TituloTexto);
            var cEtiquetaFondo = X(PaletaHoja.EtiquetaFondo);
            var cEtiquetaTexto = X(PaletaHoja.EtiquetaTexto);
            var cBorde = X(PaletaHoja.Borde);
            var cTotalFondo = X(PaletaHoja.TotalFondo);

            // Ancho ESTABLE para todo el bloque: minimo 8, o el numero de columnas de la
            // categoria mas ancha de la disciplina.
            var totalCols = 8;
            foreach (var cat in disc.Categorias)
            {
                var maxEnc = Math.Max(cat.Encabezados.Count,
                    cat.Filas.Count > 0 ? cat.Filas.Max(f => f.Count) : 0);
                if (maxEnc > totalCols) totalCols = maxEnc;
            }

            var row = 1;
            foreach (var cat in disc.Categorias)
            {
                var cat1 = cat;
                // The category's partida is refined by the detected material when one is present.
                // The refined value goes only into the cover block; the summary sheet calls
                // Partida() again without refinement.
                var partida = cat1.Partida();
                if (!string.IsNullOrEmpty(cat1.MaterialDetectado))
                    partida = PartidaResolver.RefinarPorMaterial(partida, cat1.MaterialDetectado);

                // ---- CARATULA -------------------------------------------
                var enc = EncabezadoBuilder.Desde(request, cat1, partida);

                // La tabla nunca es mas estrecha que el bloque de metadatos.
                var datosCols = Math.Min(Math.Max(cat1.Encabezados.Count, 5), totalCols);

                // EscribirEncabezado writes a title row plus four metadata rows and returns the
                // next free row. On the first block, rows 1 to 5 hold the cover block and the
                // column headers land on row 6.
                row = EscribirEncabezado(ws, enc, row, datosCols);

                // ---- ENCABEZADO DE LA TABLA (mismo ancho que el metadato) -------
                for (int c = 0; c < cat1.Encabezados.Count && c < datosCols; c++)
                    ws.Cell(row, c + 1).Value = cat1.Encabezados[c];

                ws.Range(row, 1, row, datosCols).Style
                    .Font.SetBold(true).Font.SetFontSize(10).Font.SetFontColor(cTituloTexto)
                    .Fill.SetBackgroundColor(cTituloFondo)
                    .Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center)
                    .Alignment.SetVertical(XLAlignmentVerticalValues.Center)
                    .Alignment.SetWrapText(true)
                    .Border.SetOutsideBorder(XLBorderStyleValues.Thin)
                    .Border.SetInsideBorder(XLBorderStyleValues.Thin)
                    .Border.SetOutsideBorderColor(cBorde)
                    .Border.SetInsideBorderColor(cBorde);
                ws.Row(row).Height = 26;
                // headerRow is remembered so the AutoFilter range can start at the column headers.
                var headerRow = row;
                row++;

                // ---- FILAS ------------------------------------------------
                if (cat1.Filas.Count == 0)
                {
                    // An empty category gets one merged notice row. The extra increment leaves one
                    // blank row, and continue skips the totals, the AutoFilter and the usual
                    // two-row gap.
                    var noData = ws.Range(row, 1, row, datosCols);
                    noData.Merge();
                    noData.Value = "(Sin elementos en el alcance seleccionado)";
                    noData.Style.Font.SetItalic(true).Font.SetFontSize(10)
                        .Font.SetFontColor(XLColor.FromHtml("#8E8E93"))
                        .Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
                    row++;
                    row++;
                    continue;
                }

                var dataFirstRow = row;
                // Only the first field marked EsAgrupacion drives grouping, and its index is a
                // column position in each data row.
                var grupoIdx = cat1.CamposConfig.FindIndex(c => c.EsAgrupacion);
                // When the grouping column lies beyond datosCols, grouping is turned off, so no
                // group subtotals are written for that category.
                if (grupoIdx >= datosCols) grupoIdx = -1;  // el grupo quedo fuera del alcance visible

                int groupStartRow = row;
                string currentGroup = null;

                foreach (var datos in cat1.Filas)
                {
                    // A row too short to reach the grouping column falls into the group with an
                    // empty-string name.
                    var valorGrupo = grupoIdx >= 0 && grupoIdx < datos.Count
                        ? datos[grupoIdx].ToString()
                        : string.Empty;

                    // A subtotal is written only when the group value changes from one row to the
                    // next. Rows must already be ordered by group: a value that comes back later
                    // starts a new block with its own subtotal. The null check skips the first
                    // row.
                    if (grupoIdx >= 0 && currentGroup != null && !string.Equals(valorGrupo, currentGroup, StringComparison.Ordinal))
                    {
                        EscribirSubtotal(ws, row, cat1, datosCols, groupStartRow, currentGroup, cBorde);
                        row++;
                        // The subtotal takes the current row, so the next group starts on the row
                        // below it.
                        groupStartRow = row;
                    }
                    currentGroup = valorGrupo;

                    for (int c = 0; c < datos.Count && c < datosCols; c++)
                    {
                        var cel = datos[c];
                        var cell = ws.Cell(row, c + 1);

                        // Numeric cells are stored as numbers converted by UnidadesPais.Valor for
                        // their magnitude and formatted by FormatoDe. Numero is read with .Value,
                        // so EsNumero is expected to mean that Numero holds a value.
                        if (cel.EsNumero)
                        {
                            cell.Value = UnidadesPais.Valor(cel.Numero.Value, cel.Magnitud);
                            cell.Style.NumberFormat.Format = FormatoDe(cel.Magnitud);
                            cell.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
                        }
                        else
                        {
                            cell.Value = cel.Texto;
                            cell.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
                        }
                    }

                    ws.Range(row, 1, row, datosCols).Style
                        .Font.SetFontSize(9).Fill.SetBackgroundColor(XLColor.White)
                        .Border.SetOutsideBorder(XLBorderStyleValues.Thin)
                        .Border.SetInsideBorder(XLBorderStyleValues.Thin)
                        .Border.SetOutsideBorderColor(cBorde)
                        .Border.SetInsideBorderColor(cBorde);
                    ws.Row(row).Height = 14;
                    row++;
                }

                // Subtotal final del ultimo grupo
                if (grupoIdx >= 0 && currentGroup != null && groupStartRow > dataFirstRow)
                {
                    EscribirSubtotal(ws, row, cat1, datosCols, groupStartRow, currentGroup, cBorde);
                    row++;
                }

                // dataLastRow includes any subtotal rows. SUBTOTAL(9, ...) ignores cells that are
                // themselves SUBTOTAL results, so the general total still sums only the data rows.
                var dataLastRow = row - 1;

                // Total general con SUBTOTAL(9,)
                ws.Cell(row, 1).Value = $"Total general: {cat1.TotalElementos}";
                ws.Cell(row, 1).Style.Font.SetBold(true).Font.SetFontSize(9);

                for (int c = 0; c < datosCols; c++)
                {
                    // Only columns whose field config is marked EsTotalizable get a total. Columns
                    // beyond the config list are left blank.
                    if (c >= cat1.CamposConfig.Count) continue;
                    if (!cat1.CamposConfig[c].EsTotalizable) continue;
                    if (c == 0) continue;

                    var tcell = ws.Cell(row, c + 1);
                    // The formula uses relative addresses of the first and last data rows in the
                    // same column. Example: data on rows 7 to 20 in column C gives
                    // SUBTOTAL(9,C7:C20).
                    tcell.FormulaA1 = $"SUBTOTAL(9,{ws.Cell(dataFirstRow, c + 1).Address.ToStringRelative()}:{ws.Cell(dataLastRow, c + 1).Address.ToStringRelative()})";
                    tcell.Style.NumberFormat.Format = FormatoDe(cat1.CamposConfig[c].Magnitud);
                    tcell.Style.Font.SetBold(true).Font.SetFontSize(9);
                    tcell.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
                }

                ws.Range(row, 1, row, datosCols).Style
                    .Fill.SetBackgroundColor(cTotalFondo)
                    .Border.SetTopBorder(XLBorderStyleValues.Thin)
                    .Border.SetBottomBorder(XLBorderStyleValues.Thin)
                    .Border.SetTopBorderColor(cBorde)
                    .Border.SetBottomBorderColor(cBorde);
                ws.Row(row).Height = 15;
                row++;

                // AutoFilter
                try
                {
                    // The filter covers the column headers through the last data or subtotal row
                    // and leaves out the general total. A failure here is only logged, through
                    // Diagnostics2.ErrorLogger rather than _logger.
                    ws.Range(headerRow, 1, dataLastRow, datosCols).SetAutoFilter(true);
                }
                catch (Exception filterEx)
                {
                    Diagnostics2.ErrorLogger.LogException("Cuantificacion", "ExcelExportService.BuildDisciplineSheet", filterEx);
                    // AutoFilter es opcional: no debe tumbar la exportacion.
                }

                // Together with the increment after the total row, this leaves two blank rows
                // before the next category block.
                row += 2; // espacio entre categorias
            }

            // ---- FILA DE TOTAL DE LA DISCIPLINA ---------------------
            var rangoTotal = ws.Range(row, 1, row, totalCols);
            rangoTotal.Merge();
            rangoTotal.Value = string.Format("TOTAL {0}: {1:N0} ",
                disc.Nombre.ToUpperInvariant(),
                disc.Categorias.Sum(c => c.TotalElementos))
                + string.Format("elementos en {0} categorias", disc.Categorias.Count);
            rangoTotal.Style
                .Font.SetBold(true).Font.SetFontSize(12).Font.SetFontColor(cTituloTexto)
                .Fill.SetBackgroundColor(cTituloFondo)
                .Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center)
                .Alignment.SetVertical(XLAlignmentVerticalValues.Center)
                .Border.SetOutsideBorder(XLBorderStyleValues.Medium)
                .Border.SetOutsideBorderColor(cBorde);
            ws.Row(row).Height = 26;

            // ---- AJUSTES DE HOJA -------------------------------------
            ws.Columns().AdjustToContents();

            // La PRIMERA columna contiene las etiquetas y nombres de fila: minimo 22 para que
            // nunca se corte; las columnas de datos, minimo 12; ninguna pasa de 40.
            for (int c = 1; c <= totalCols; c++)
            {
                var w = ws.Column(c).Width;
                if (c == 1 && w < 22) ws.Column(c).Width = 22;
                else if (w < 12) ws.Column(c).Width = 12;
                if (ws.Column(c).Width > 40) ws.Column(c).Width = 40;
            }

            ws.PageSetup.PageOrientation = XLPageOrientation.Landscape;
            ws.PageSetup.PaperSize = XLPaperSize.A4Paper;
            // The sheet is scaled to one page wide with no limit on the number of pages tall.
            ws.PageSetup.FitToPages(1, 0);
            ws.PageSetup.Margins.SetLeft(0.4);
            ws.PageSetup.Margins.SetRight(0.4);
            ws.PageSetup.Margins.SetTop(0.5);
            ws.PageSetup.Margins.SetBottom(0.5);
            // The print area runs from A1 to the discipline total row across all totalCols
            // columns.
            ws.PageSetup.PrintAreas.Add(1, 1, row, totalCols);
        }

        // ---- SUBTOTAL POR GRUPO ------------------------------------
        private static void EscribirSubtotal(IXLWorksheet ws, int row,
                                             CategoriaExportData cat, int cols,
                                             int desde, string grupo, XLColor borde)
        {
            // The subtotal covers the rows from desde down to the row just above it. Column 1
            // holds the "Subtotal <group>" label, which is why the loop starts at column index 1.
            var hasta = row - 1;
            ws.Cell(row, 1).Value = "Subtotal " + grupo;
            for (int c = 1; c < cols; c++)
            {
                if (c >= cat.CamposConfig.Count) continue;
                if (!cat.CamposConfig[c].EsTotalizable) continue;
                var scell = ws.Cell(row, c + 1);
                // Written as SUBTOTAL(9, ...) so that the category's general total, whose range
                // contains this row, does not add it a second time.
                scell.FormulaA1 = "SUBTOTAL(9,"
                    + ws.Cell(desde, c + 1).Address.ToStringRelative() + ":"
                    + ws.Cell(hasta, c + 1).Address.ToStringRelative() + ")";
                scell.Style.NumberFormat.Format = FormatoDe(cat.CamposConfig[c].Magnitud);
                scell.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
            }
            ws.Range(row, 1, row, cols).Style
                .Font.SetBold(true).Font.SetFontSize(9)
                .Fill.SetBackgroundColor(X(PaletaHoja.EtiquetaFondo))
                .Border.SetOutsideBorder(XLBorderStyleValues.Thin)
                .Border.SetInsideBorder(XLBorderStyleValues.Thin)
                .Border.SetOutsideBorderColor(borde)
                .Border.SetInsideBorderColor(borde);
            ws.Row(row).Height = 14;
        }

        // ============================================================
        // CARATULA PROFESIONAL (Excel) — helpers
        // ============================================================

        /// <summary>
        /// Escribe la caratula de una categoria: bloque de titulo, grilla de metadatos de
        /// cuatro filas con el nivel de especialidad resaltado y, a la derecha, el logo o
        /// el nombre de la empresa.
        /// </summary>
        /// <returns>La siguiente fila libre.</returns>
        private int EscribirEncabezado(IXLWorksheet ws, EncabezadoHoja enc, int row, int cols)
        {
            // The metadata grid reads parIzq[i] and, at four or more columns, parDer[i] for i = 0
            // to 3. Both pair lists must hold at least four entries; Item1 is the label and Item2
            // the value.
            var cTituloFondo = X(PaletaHoja.TituloFondo);
            var cTituloTexto = X(PaletaHoja.TituloTexto);
            var cEtiquetaFondo = X(PaletaHoja.EtiquetaFondo);
            var cEtiquetaTexto = X(PaletaHoja.EtiquetaTexto);
            var cValorTexto = X(PaletaHoja.ValorTexto);
            var cBorde = X(PaletaHoja.Borde);

            // ---- Titulo ----
            var titulo = ws.Range(row, 1, row, cols);
            titulo.Merge();
            titulo.Value = enc.Titulo;
            titulo.Style
                .Font.SetBold(true).Font.SetFontSize(13).Font.SetFontColor(cTituloTexto)
                .Fill.SetBackgroundColor(cTituloFondo)
                .Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center)
                .Alignment.SetVertical(XLAlignmentVerticalValues.Center)
                .Border.SetOutsideBorder(XLBorderStyleValues.Medium)
                .Border.SetOutsideBorderColor(cBorde);
            ws.Row(row).Height = 24;
            row++;

            // ---- Grilla de metadatos: izquierda y derecha separadas por columnas --
            // Una tabla QS sencilla: etiqueta + valor por fila, sin caja.
            var labelIzq = 1;
            var valIzq = 2;
            // Layout by width: at 5 or more columns, columns 1 and 3 are labels, 2 and 4 are
            // single-cell values and 5 is the logo. At exactly 4 columns there is no logo column.
            // Below 4, only the left pair is written and its value is merged from column 2 to the
            // last column.
            var labelDer = cols >= 4 ? 3 : 0;         // columnas 3/4 del bloque
            var valDer = cols >= 4 ? 4 : 0;
            var naranja = cols >= 5 ? 5 : 0;          // columna del logo
            var valIzqFin = cols >= 4 ? valIzq : cols;
            var valDerFin = naranja != 0 ? valDer : cols;

            var parIzq = enc.ParesIzquierda;
            var parDer = enc.ParesDerecha;
            // The first metadata row is saved so the logo cell can be merged down all four
            // metadata rows afterwards.
            var filaNaranjaIni = row;

            for (int i = 0; i < 4; i++)
            {
                ws.Cell(row, labelIzq).Value = parIzq[i].Item1;
                EstiloEtiqueta(ws.Cell(row, labelIzq), cEtiquetaFondo, cEtiquetaTexto, cBorde);
                var rLeft = ws.Range(row, valIzq, row, valIzqFin);
                if (valIzqFin > valIzq) rLeft.Merge();
                rLeft.Value = parIzq[i].Item2;
                EstiloValor(rLeft, XLColor.White, cValorTexto, cBorde, false);

                if (cols >= 4)
                {
                    ws.Cell(row, labelDer).Value = parDer[i].Item1;
                    EstiloEtiqueta(ws.Cell(row, labelDer), cEtiquetaFondo, cEtiquetaTexto, cBorde);

                    // Primera fila del grupo derecho: celda de acento (nivel de especialidad)
                    bool esNivel = i == 0;
                    // Only the first right-hand value (the specialty level) gets the accent fill
                    // and bold text. A light accent keeps the normal value text colour, and a dark
                    // one switches to the title text colour for contrast.
                    var acento = esNivel ? X(enc.AcentoNivel) : XLColor.White;
                    var textoAcento = esNivel
                        ? (enc.AcentoNivel.EsClaro ? cValorTexto : cTituloTexto)
                        : cValorTexto;

                    var rRight = ws.Range(row, valDer, row, valDerFin);
                    if (valDerFin > valDer) rRight.Merge();
                    rRight.Value = parDer[i].Item2;
                    EstiloValor(rRight, acento, textoAcento, cBorde, esNivel);
                }

                ws.Row(row).Height = 17;
                row++;
            }

            // ---- Celda del logo (o nombre de la empresa si no hay logo) ---
            if (naranja != 0)
            {
                // The logo cell is one column wide and spans from the first to the last metadata
                // row, which is row - 1 after the loop.
                var rNaranja = ws.Range(filaNaranjaIni, naranja, row - 1, naranja);
                rNaranja.Merge();
                rNaranja.Style.Font.SetBold(true).Font.SetFontSize(11).Font.SetFontColor(cValorTexto)
                    .Fill.SetBackgroundColor(XLColor.White)
                    .Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center)
                    .Alignment.SetVertical(XLAlignmentVerticalValues.Center)
                    .Border.SetOutsideBorder(XLBorderStyleValues.Thin)
                    .Border.SetOutsideBorderColor(cBorde);

                var insertada = false;
                if (enc.TieneLogo)
                {
                    try
                    {
                        var pic = ws.AddPicture(enc.LogoPath);
                        // Escala el logo para que no desborde la celda
                        const double LOGO_MAX_ALTO = 60;
                        const double LOGO_MAX_ANCHO = 150;
                        // The scale factor is the smallest of 1, 60/height and 150/width, so the
                        // logo only ever shrinks. Math.Max(1, ...) guards against a zero
                        // dimension. Example: a 300×120 image gives min(1, 0.5, 0.5) = 0.5.
                        double factor = Math.Min(1.0, Math.Min(LOGO_MAX_ALTO / Math.Max(1, pic.Height),
                                                               LOGO_MAX_ANCHO / Math.Max(1, pic.Width)));
                        if (factor < 1.0) pic.Scale(factor);
                        // The picture is anchored to the top-left of the logo cell, offset by 6
                        // and 4.
                        pic.MoveTo(ws.Cell(filaNaranjaIni, naranja), 6, 4);
                        insertada = true;
                    }
                    catch (Exception logoEx)
                    {
                        // A logo that cannot be embedded only logs a warning. insertada stays
                        // false, so the company name is written instead.
                        _logger.Warning("No se pudo incrustar el logo '" + enc.LogoPath + "': " + logoEx.Message);
                    }
                }
                if (!insertada)
                    rNaranja.Value = enc.Empresa; // sin logo: solo el nombre de la empresa
            }

            // The returned row is the first row after the four metadata rows, where the caller
            // writes the table headers.
            return row;
        }

        /// <summary>
        /// Label style for one metadata label cell; the values use EstiloValor, which differs in
        /// font size and lets the caller choose the fill and boldness.
        /// </summary>
        private static void EstiloEtiqueta(IXLCell celda, XLColor fondo, XLColor texto, XLColor borde)
        {
            celda.Style.Font.SetBold(true).Font.SetFontSize(9).Font.SetFontColor(texto)
                .Fill.SetBackgroundColor(fondo)
                .Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center)
                .Alignment.SetVertical(XLAlignmentVerticalValues.Center)
                .Border.SetOutsideBorder(XLBorderStyleValues.Thin)
                .Border.SetOutsideBorderColor(borde);
        }

        private static void EstiloValor(IXLRange rango, XLColor fondo, XLColor texto,
                                        XLColor borde, bool negrita)
        {
            rango.Style.Font.SetBold(negrita).Font.SetFontSize(10).Font.SetFontColor(texto)
                .Fill.SetBackgroundColor(fondo)
                .Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center)
                .Alignment.SetVertical(XLAlignmentVerticalValues.Center)
                .Border.SetOutsideBorder(XLBorderStyleValues.Thin)
                .Border.SetOutsideBorderColor(borde);
        }

        // ---- COLORES / FORMATOS -----------------------------------
        // Convierte un ColorRgb del contrato compartido en un XLColor de ClosedXML.
        private static XLColor X(ColorRgb c) => XLColor.FromArgb(c.R, c.G, c.B);

        // Formato de numero por MAGNITUD (dimension fisica). Presentacion pura: aqui solo
        // se decide como se muestra.
        private static string FormatoDe(MagnitudTipo magnitud)
        {
            switch (magnitud)
            {
                case MagnitudTipo.Conteo:  return "#,##0";     // cantidad entera
                case MagnitudTipo.Volumen: return "#,##0.000"; // 3 decimales reales
                case MagnitudTipo.Menor:                       // mm: hasta 1 decimal; m: 3
                    // For Menor the format depends on UnidadesPais.Factor: a factor of 1 shows at
                    // most one optional decimal, and anything else shows three fixed decimals.
                    return UnidadesPais.Factor(MagnitudTipo.Menor) == 1 ? "#,##0.#" : "#,##0.000";
                // The degree sign is a quoted literal in the format string, so the cell keeps its
                // numeric value.
                case MagnitudTipo.Angulo:  return "#,##0.00\"°\"";
                default:                   return "#,##0.00";  // longitud / superficie
            }
        }

        private void BuildResumenSheet(XLWorkbook wb, FullExportRequest request)
        {
            var ws = wb.Worksheets.Add("Resumen General");
            // Position 1 moves this sheet in front of the discipline sheets, which were added
            // earlier.
            ws.Position = 1;

            var titulo = ws.Range("A1:G2");
            titulo.Merge();
            titulo.Value = $"{request.Empresa} — RESUMEN DE METRADO";
            titulo.Style
                .Font.SetBold(true).Font.SetFontSize(16).Font.SetFontColor(XLColor.White)
                .Fill.SetBackgroundColor(XLColor.FromHtml("#1C1C1E"))
                .Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center)
                .Alignment.SetVertical(XLAlignmentVerticalValues.Center);

            int r = 4;
            // Each metadata row puts the label in column A and the value in merged B:G. Blank
            // values are shown as a dash by WriteSimpleRow.
            WriteSimpleRow(ws, r++, "PROYECTO", request.NombreProyecto);
            WriteSimpleRow(ws, r++, "PARTIDA", EncabezadoBuilder.TextoPartida(request.Codigo, request.Partida));
            WriteSimpleRow(ws, r++, "CLIENTE", request.Cliente);
            WriteSimpleRow(ws, r++, "UBICACION", request.Ubicacion);
            WriteSimpleRow(ws, r++, "FASE", request.FaseProyecto);
            WriteSimpleRow(ws, r++, "NORMA DE MEDICION", request.NormaMedicion);
            WriteSimpleRow(ws, r++, "ALCANCE", string.IsNullOrWhiteSpace(request.NivelFiltro)
                ? "Modelo completo" : "Nivel: " + request.NivelFiltro);
            WriteSimpleRow(ws, r++, "FECHA", EncabezadoBuilder.FechaConRevision(request.Fecha, request.Revision));
            WriteSimpleRow(ws, r++, "REALIZADO POR", request.Especialista);
            WriteSimpleRow(ws, r++, "REVISADO POR", request.RevisadoPor);
            WriteSimpleRow(ws, r++, "APROBADO POR", request.AprobadoPor);
            r += 1;

            string[] headers = { "DISCIPLINA", "PARTIDAS", "CATEGORIAS", "ELEMENTOS", "CON DATOS", "COLOR", "ESTADO" };
            for (int i = 0; i < headers.Length; i++) ws.Cell(r, i + 1).Value = headers[i];
            ws.Range(r, 1, r, headers.Length).Style
                .Font.SetBold(true).Font.SetFontSize(10).Font.SetFontColor(XLColor.White)
                .Fill.SetBackgroundColor(XLColor.FromHtml("#1C1C1E"))
                .Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center)
                .Border.SetOutsideBorder(XLBorderStyleValues.Thin);
            r++;

            int totalElementos = 0;
            // Unlike the sheet loop in GenerarExcel, this loop lists every discipline in the
            // request, including those that got no sheet.
            foreach (var disc in request.Disciplinas)
            {
                // An explicit ColorHex overrides the colour derived from the discipline type. The
                // same hex is used for the name cell fill and shown as text in the COLOR column.
                string hex = disc.ColorHex ?? DisciplinaExportData.GetColorHex(disc.Tipo);
                // The text colour is chosen by luminance so it stays readable on the discipline's
                // fill.
                var textColor = IsLightColor(hex) ? XLColor.FromHtml("#1D1D1F") : XLColor.White;

                var elementos = disc.Categorias?.Sum(c => c.TotalElementos) ?? 0;

                ws.Cell(r, 1).Value = disc.Nombre;
                ws.Cell(r, 1).Style.Font.SetBold(true)
                    .Fill.SetBackgroundColor(XLColor.FromHtml(hex))
                    .Font.SetFontColor(textColor);

                // Empty partida codes are dropped and duplicates removed. The rest are sorted with
                // ComparadorCodigoNormativo and listed comma-separated in one cell.
                var partidasDistintas = (disc.Categorias ?? Enumerable.Empty<CategoriaExportData>())
                    .Select(c => c.Partida().Codigo)
                    .Where(x => !string.IsNullOrEmpty(x))
                    .Distinct()
                    .OrderBy(x => x, ComparadorCodigoNormativo.Instancia)
                    .ToList();
                ws.Cell(r, 2).Value = string.Join(", ", partidasDistintas);

                ws.Cell(r, 3).Value = disc.Categorias?.Count ?? 0;
                ws.Cell(r, 4).Value = elementos;
                // CON DATOS counts only the categories that have at least one data row, while
                // CATEGORIAS counts all of them.
                ws.Cell(r, 5).Value = disc.Categorias?.Count(c => c.Filas.Count > 0) ?? 0;
                ws.Cell(r, 6).Value = hex;
                ws.Cell(r, 6).Style.Fill.SetBackgroundColor(XLColor.FromHtml(hex))
                    .Font.SetFontColor(textColor).Font.SetFontSize(8);
                ws.Cell(r, 7).Value = elementos > 0 ? "Exportado" : "Vacio";

                ws.Range(r, 1, r, headers.Length).Style
                    .Font.SetFontSize(10)
                    .Border.SetOutsideBorder(XLBorderStyleValues.Thin)
                    .Border.SetInsideBorder(XLBorderStyleValues.Thin)
                    .Border.SetOutsideBorderColor(XLColor.FromHtml("#D1D1D6"))
                    .Border.SetInsideBorderColor(XLColor.FromHtml("#D1D1D6"));
                totalElementos += elementos;
                r++;
            }

            // The grand total is a plain stored number summed in code, not a formula, and only the
            // ELEMENTOS column is totalled.
            ws.Cell(r, 1).Value = "TOTAL GENERAL";
            ws.Cell(r, 4).Value = totalElementos;
            ws.Range(r, 1, r, headers.Length).Style
                .Font.SetBold(true)
                .Fill.SetBackgroundColor(XLColor.FromHtml("#F2F2F7"))
                .Border.SetOutsideBorder(XLBorderStyleValues.Medium);

            // Resumen por partida: una fila por cada tabla con datos, con su unidad y metrado
            EscribirResumenPorPartida(ws, r + 2, request);

            ws.Columns().AdjustToContents();
            // Fixed widths for columns A and B are set after auto-fitting so they override the
            // fitted values.
            ws.Column(1).Width = 24;
            ws.Column(2).Width = 34;

            ws.PageSetup.PageOrientation = XLPageOrientation.Landscape;
            ws.PageSetup.PaperSize = XLPaperSize.A4Paper;
        }

        private static void EscribirResumenPorPartida(IXLWorksheet ws, int row, FullExportRequest request)
        {
            // Produces one row per category with data across all disciplines, using the unrefined
            // Partida() and MetradoPartida.Calcular. Rows are ordered by partida code with
            // ComparadorCodigoNormativo, then by category name ignoring case.
            var filas = request.Disciplinas
                .SelectMany(d => (d.Categorias ?? Enumerable.Empty<CategoriaExportData>())
                    .Where(c => c.Filas.Count > 0)
                    .Select(c => new { Disc = d, Cat = c }))
                .Select(x => new
                {
                    x.Disc, x.Cat, Par = x.Cat.Partida(),
                    Met = MetradoPartida.Calcular(x.Cat)
                })
                .OrderBy(x => x.Par.Codigo, ComparadorCodigoNormativo.Instancia)
                .ThenBy(x => x.Cat.Nombre, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            // When no category has data, the whole section, including its title, is omitted.
            if (filas.Count == 0) return;

            string[] headers = { "CODIGO", "PARTIDA", "UNIDAD", "METRADO", "ELEMENTOS", "TABLA", "NOTA" };

            var titulo = ws.Range(row, 1, row, headers.Length);
            titulo.Merge();
            titulo.Value = "RESUMEN POR PARTIDA";
            titulo.Style.Font.SetBold(true).Font.SetFontSize(12)
                .Font.SetFontColor(XLColor.White)
                .Fill.SetBackgroundColor(X(PaletaHoja.TituloFondo))
                .Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
            row++;

            for (int i = 0; i < headers.Length; i++) ws.Cell(row, i + 1).Value = headers[i];
            ws.Range(row, 1, row, headers.Length).Style
                .Font.SetBold(true).Font.SetFontSize(10)
                .Fill.SetBackgroundColor(X(PaletaHoja.EtiquetaFondo))
                .Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center)
                .Border.SetOutsideBorder(XLBorderStyleValues.Thin)
                .Border.SetInsideBorder(XLBorderStyleValues.Thin);
            row++;

            foreach (var x in filas)
            {
                ws.Cell(row, 1).Value = x.Par.Codigo;
                ws.Cell(row, 2).Value = x.Par.Descripcion;
                ws.Cell(row, 3).Value = UnidadesPais.Unidad(x.Par.Unidad);
                // When the calculation returns no value the METRADO cell stays empty, and the NOTA
                // column still shows the calculation's note.
                if (x.Met.Valor.HasValue)
                {
                    // The value converted by UnidadesPais.Metrado is rounded to three decimals
                    // before storing. It is displayed as a whole number for count units and with
                    // two decimals otherwise.
                    ws.Cell(row, 4).Value = Math.Round(
                        UnidadesPais.Metrado(x.Met.Valor.Value, x.Par.Unidad), 3);
                    ws.Cell(row, 4).Style.NumberFormat.Format =
                        UnidadesMetrado.EsConteo(x.Par.Unidad) ? "#,##0" : "#,##0.00";
                }
                ws.Cell(row, 5).Value = x.Cat.TotalElementos;
                ws.Cell(row, 6).Value = x.Cat.Nombre;
                ws.Cell(row, 7).Value = x.Met.Nota;

                ws.Range(row, 1, row, headers.Length).Style
                    .Font.SetFontSize(10)
                    .Border.SetOutsideBorder(XLBorderStyleValues.Thin)
                    .Border.SetInsideBorder(XLBorderStyleValues.Thin)
                    .Border.SetOutsideBorderColor(XLColor.FromHtml("#D1D1D6"))
                    .Border.SetInsideBorderColor(XLColor.FromHtml("#D1D1D6"));
                row++;
            }
        }

        private void BuildTuberiasSheet(XLWorkbook wb, FullExportRequest request)
        {
            var ws = wb.Worksheets.Add("Tuberias por Sistema");
            var cBorde = X(PaletaHoja.Borde);

            // The length header carries the unit symbol from UnidadesPais, matching the values
            // converted with UnidadesPais.Valor below.
            string[] headers = { "SISTEMA", "CATEGORIA", "DIAMETRO", "NIVEL", "ELEMENTOS",
                                 "LONGITUD (" + UnidadesPais.Simbolo(MagnitudTipo.Longitud) + ")",
                                 "PARTIDA", "RIESGO" };

            var titulo = ws.Range(1, 1, 1, headers.Length);
            titulo.Merge();
            titulo.Value = "METRADO DE TUBERIAS POR SISTEMA";
            titulo.Style.Font.SetBold(true).Font.SetFontSize(13).Font.SetFontColor(XLColor.White)
                .Fill.SetBackgroundColor(X(PaletaHoja.TituloFondo))
                .Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
            ws.Row(1).Height = 22;

            int r = 2;
            for (int i = 0; i < headers.Length; i++) ws.Cell(r, i + 1).Value = headers[i];
            ws.Range(r, 1, r, headers.Length).Style
                .Font.SetBold(true).Font.SetFontSize(10)
                .Fill.SetBackgroundColor(X(PaletaHoja.EtiquetaFondo))
                .Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center)
                .Border.SetOutsideBorder(XLBorderStyleValues.Thin)
                .Border.SetInsideBorder(XLBorderStyleValues.Thin)
                .Border.SetOutsideBorderColor(cBorde)
                .Border.SetInsideBorderColor(cBorde);
            r++;

            var primeraFila = r;
            // GroupBy keeps systems in the order of their first appearance and rows within a
            // system in input order, so each system's rows are contiguous even when the input is
            // interleaved.
            foreach (var g in request.Tuberias.GroupBy(t => t.Sistema))
            {
                var desde = r;
                foreach (var t in g)
                {
                    ws.Cell(r, 1).Value = t.Sistema;
                    ws.Cell(r, 2).Value = t.Categoria;
                    ws.Cell(r, 3).Value = t.Diametro;
                    ws.Cell(r, 4).Value = t.Nivel;
                    ws.Cell(r, 5).Value = t.Elementos;
                    // Lengths are converted and rounded to three decimals but displayed with two.
                    ws.Cell(r, 6).Value = Math.Round(UnidadesPais.Valor(t.Longitud, MagnitudTipo.Longitud), 3);
                    ws.Cell(r, 6).Style.NumberFormat.Format = "#,##0.00";
                    ws.Cell(r, 7).Value = t.Partida;
                    ws.Cell(r, 8).Value = t.Riesgo;
                    ws.Range(r, 1, r, headers.Length).Style.Font.SetFontSize(9)
                        .Border.SetOutsideBorder(XLBorderStyleValues.Thin)
                        .Border.SetInsideBorder(XLBorderStyleValues.Thin)
                        .Border.SetOutsideBorderColor(cBorde)
                        .Border.SetInsideBorderColor(cBorde);
                    r++;
                }

                // Subtotal del sistema
                ws.Cell(r, 1).Value = "Subtotal " + g.Key;
                // Only ELEMENTOS (E) and LONGITUD (F) are subtotalled. The range runs from the
                // system's first row to the row above the subtotal; e.g. rows 3 to 7 give
                // SUBTOTAL(9,E3:E7).
                ws.Cell(r, 5).FormulaA1 = $"SUBTOTAL(9,E{desde}:E{r - 1})";
                ws.Cell(r, 6).FormulaA1 = $"SUBTOTAL(9,F{desde}:F{r - 1})";
                ws.Cell(r, 6).Style.NumberFormat.Format = "#,##0.00";
                ws.Range(r, 1, r, headers.Length).Style
                    .Font.SetBold(true).Font.SetFontSize(9)
                    .Fill.SetBackgroundColor(X(PaletaHoja.EtiquetaFondo))
                    .Border.SetOutsideBorder(XLBorderStyleValues.Thin)
                    .Border.SetOutsideBorderColor(cBorde);
                r++;
            }

            // Total general
            ws.Cell(r, 1).Value = "TOTAL GENERAL";
            // The grand total range also covers the system subtotal rows; SUBTOTAL(9, ...) skips
            // those nested results, so each pipe row is counted once.
            ws.Cell(r, 5).FormulaA1 = $"SUBTOTAL(9,E{primeraFila}:E{r - 1})";
            ws.Cell(r, 6).FormulaA1 = $"SUBTOTAL(9,F{primeraFila}:F{r - 1})";
            ws.Cell(r, 6).Style.NumberFormat.Format = "#,##0.00";
            ws.Range(r, 1, r, headers.Length).Style
                .Font.SetBold(true)
                .Fill.SetBackgroundColor(XLColor.FromHtml("#F2F2F7"))
                .Border.SetOutsideBorder(XLBorderStyleValues.Medium);

            ws.Columns().AdjustToContents();
            // Only the PARTIDA column is capped, at 60, after auto-fitting.
            ws.Column(7).Width = Math.Min(ws.Column(7).Width, 60);
            ws.PageSetup.PageOrientation = XLPageOrientation.Landscape;
            ws.PageSetup.PaperSize = XLPaperSize.A4Paper;
            ws.PageSetup.FitToPages(1, 0);
            // Position 2 places this sheet right after the summary sheet and before the discipline
            // sheets.
            ws.Position = 2;
        }

        private static void WriteSimpleRow(IXLWorksheet ws, int row, string label, string value)
        {
            ws.Cell(row, 1).Value = label;
            ws.Cell(row, 1).Style.Font.SetBold(true).Font.SetFontSize(10)
                .Font.SetFontColor(XLColor.FromHtml("#636366"))
                .Fill.SetBackgroundColor(XLColor.FromHtml("#F2F2F7"));
            // The value is merged across columns B to G to match the seven-column tables on the
            // summary sheet. Null or whitespace values are shown as a dash.
            ws.Range(row, 2, row, 7).Merge();
            ws.Range(row, 2, row, 7).Value = string.IsNullOrWhiteSpace(value) ? "—" : value;
            ws.Range(row, 2, row, 7).Style.Font.SetFontSize(11);
            ws.Range(row, 1, row, 7).Style
                .Border.SetOutsideBorder(XLBorderStyleValues.Thin)
                .Border.SetInsideBorder(XLBorderStyleValues.Thin)
                .Border.SetOutsideBorderColor(XLColor.FromHtml("#D1D1D6"))
                .Border.SetInsideBorderColor(XLColor.FromHtml("#D1D1D6"));
        }

        private static bool IsLightColor(string hex)
        {
            // A hex string that cannot be parsed counts as light, so dark text is chosen.
            if (!TryRgb(hex, out int r, out int g, out int b)) return true;
            // The weights 0.299, 0.587 and 0.114 are the common luma coefficients. Example:
            // "#808080" gives 128/255 ≈ 0.50, not above 0.6, so it counts as dark and gets white
            // text.
            double lum = (0.299 * r + 0.587 * g + 0.114 * b) / 255;
            return lum > 0.6;
        }

        private static bool TryRgb(string hex, out int r, out int g, out int b)
        {
            r = g = b = 0;
            if (string.IsNullOrWhiteSpace(hex)) return false;
            // Only the first six hex digits after any leading '#' are read, so extra trailing
            // characters are ignored and fewer than six digits fail.
            hex = hex.TrimStart('#');
            if (hex.Length < 6) return false;
            return int.TryParse(hex.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out r)
                && int.TryParse(hex.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out g)
                && int.TryParse(hex.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out b);
        }

        // Excel limita a 31 chars y prohibe : \ / ? * [ ]
        private static string SanitizeSheetName(string name, XLWorkbook wb)
        {
            // Blank names become "Hoja". The forbidden characters are replaced with underscores
            // before truncating to 31 characters.
            if (string.IsNullOrWhiteSpace(name)) name = "Hoja";
            foreach (var c in new[] { ':', '\\', '/', '?', '*', '[', ']' })
                name = name.Replace(c, '_');
            if (name.Length > 31) name = name.Substring(0, 31);
            var baseName = name;
            int i = 2;
            // Names are compared ignoring case, since Excel treats sheet names that way.
            // Collisions get " (2)", " (3)" and so on. When base plus suffix would exceed 31
            // characters the base is shortened; e.g. a 31-character name becomes its first 27
            // characters plus " (2)".
            while (wb.Worksheets.Any(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                var suffix = $" ({i++})";
                name = baseName.Length + suffix.Length > 31
                    ? baseName.Substring(0, 31 - suffix.Length) + suffix
                    : baseName + suffix;
            }
            return name;
        }

    }
}
