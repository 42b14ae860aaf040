/*
 * Writes the group summary rows either as delimited text or as an Excel workbook. The CSV path
 * builds a header list and one cell list per row, formatted in the current culture, and hands them
 * to SectorizarMath.Csv. The Excel path writes a summary sheet with title, subtitle, styled header
 * row, one row per group and a formula Total row. A second sheet lists every element of every
 * group with its own header. Encabezados and Celdas must keep the same column order, since one
 * gives the header and the other the cells below it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using ClosedXML.Excel;
using MelmeBex.Helpers.Sectorizar;
using MelmeBex.Localization;
using MelmeBex.Models.Sectorizar;
using System.Globalization;

namespace MelmeBex.Services.Sectorizar;

#nullable enable
/// <summary>
/// Exportación del resumen de grupos. CSV como texto; Excel con tabla con
/// autofiltro y una hoja adicional con la relación elemento-grupo.
/// </summary>
public static class SectorizarExportService
{
    /// <summary>Cabecera y celdas de una fila del resumen, por modo.</summary>
    private static List<string> Encabezados(bool modoTipo, string medida) => (!modoTipo
        ? new List<string> { Lang.Get("Sectorizar_Grupo"), Lang.Get("Sectorizar_Categorias") }
        : new List<string> { Lang.Get("Sectorizar_Categoria"), Lang.Get("Sectorizar_Familia"), Lang.Get("Ui_Tipo") })
          .Concat(new[] { Lang.Get("Sectorizar_Elementos"), medida, Lang.Get("Sectorizar_Unidad"),
                          "%", Lang.Get("Sectorizar_Color") }).ToList();

    /// <summary>
    /// Counts are written without decimals and other magnitudes with up to three. The percentage
    /// gets one decimal and the colour goes as its hex text, all formatted with the given culture.
    /// </summary>
    private static List<string> Celdas(FilaGrupo f, bool modoTipo, CultureInfo ci)
    {
        var celdas = modoTipo
            ? new List<string> { f.Categoria, f.Familia, f.Tipo }
            : new List<string> { f.Grupo, f.Categoria };
        return celdas.Concat(new[]
        {
            f.Cantidad.ToString(ci),
            f.Magnitud.ToString(f.EsConteo ? "0" : "0.###", ci),
            f.Unidad, f.Porcentaje.ToString("0.#", ci), f.Color.Hex,
        }).ToList();
    }

    /// <summary>CSV en la cultura actual. Separador: el indicado o, si no,
    /// el de la cultura (coma si la cultura no define ninguno).</summary>
    public static string Csv(IReadOnlyList<FilaGrupo> filas, bool modoTipo, string medida,
        string? separador = null)
    {
        var ci = CultureInfo.CurrentCulture;
        // An explicit separator wins. Otherwise the culture's list separator is used, e.g. ";" in
        // many European cultures, with "," when that is empty.
        string sep = separador ?? (string.IsNullOrEmpty(ci.TextInfo.ListSeparator) ? "," : ci.TextInfo.ListSeparator);

        var filasCsv = new List<IReadOnlyList<string>> { Encabezados(modoTipo, medida) };
        filasCsv.AddRange(filas.Select(f => Celdas(f, modoTipo, ci)));
        return SectorizarMath.Csv(filasCsv, sep);
    }

    public static void Excel(string ruta, IReadOnlyList<FilaGrupo> filas, bool modoTipo,
        string medida, string titulo, string subtitulo)
    {
        // The workbook is disposed when the method ends, after SaveAs has written the file.
        using var libro = new XLWorkbook();
        var hoja = libro.Worksheets.Add(Lang.Get("Sectorizar_HojaResumen"));

        // Layout: title in row 1, subtitle in row 2, row 3 left empty, headers in row 4 and group
        // rows from row 5.
        hoja.Cell(1, 1).Value = titulo;
        hoja.Cell(1, 1).Style.Font.Bold = true;
        hoja.Cell(1, 1).Style.Font.FontSize = 13;
        hoja.Cell(2, 1).Value = subtitulo;
        hoja.Cell(2, 1).Style.Font.FontColor = XLColor.Gray;

        var encabezados = Encabezados(modoTipo, medida);
        for (int c = 0; c < encabezados.Count; c++)
            hoja.Cell(4, c + 1).Value = encabezados[c];
        var rango = hoja.Range(4, 1, 4, encabezados.Count);
        rango.Style.Font.Bold = true;
        rango.Style.Fill.BackgroundColor = XLColor.FromHtml("#1F3A5F");
        rango.Style.Font.FontColor = XLColor.White;

        // Index of the last text column, so Elementos is colMagnitud+1 and the magnitude
        // colMagnitud+2. In type mode that is columns D and E.
        int colMagnitud = modoTipo ? 3 : 2;   // última columna de texto, antes de «Elementos»
        int r = 5;
        foreach (var g in filas)
        {
            int c = 1;
            if (modoTipo) { hoja.Cell(r, c++).Value = g.Categoria; hoja.Cell(r, c++).Value = g.Familia; hoja.Cell(r, c++).Value = g.Tipo; }
            else          { hoja.Cell(r, c++).Value = g.Grupo; hoja.Cell(r, c++).Value = g.Categoria; }
            hoja.Cell(r, c++).Value = g.Cantidad;
            // The stored value is rounded to three decimals, while the display format shows two
            // decimals or, for counts, a whole number.
            hoja.Cell(r, c).Value = Math.Round(g.Magnitud, 3);
            hoja.Cell(r, c++).Style.NumberFormat.Format = g.EsConteo ? "#,##0" : "#,##0.00";
            hoja.Cell(r, c++).Value = g.Unidad;
            // Stored as a fraction so the percent format displays it: 12.5 becomes 0.125, shown as
            // 12.5%.
            hoja.Cell(r, c).Value = Math.Round(g.Porcentaje / 100.0, 4);
            hoja.Cell(r, c++).Style.NumberFormat.Format = "0.0%";
            // Celda de color con el color real del grupo.
            hoja.Cell(r, c).Style.Fill.BackgroundColor = XLColor.FromArgb(g.Color.R, g.Color.G, g.Color.B);
            r++;
        }

        // Fila «Total».
        hoja.Cell(r, 1).Value = Lang.Get("Sectorizar_TotalFila");
        // Totals use live SUM formulas over rows 5 to r−1, so edits in the sheet update them. With
        // three data rows r is 8 and the range is 5 to 7.
        hoja.Cell(r, colMagnitud + 1).FormulaA1 = $"SUM({Col(colMagnitud + 1)}5:{Col(colMagnitud + 1)}{r - 1})";
        hoja.Cell(r, colMagnitud + 2).FormulaA1 = $"SUM({Col(colMagnitud + 2)}5:{Col(colMagnitud + 2)}{r - 1})";
        // The total's number format follows the first row only, so it assumes every row shares the
        // same kind of measure.
        hoja.Cell(r, colMagnitud + 2).Style.NumberFormat.Format =
            filas.FirstOrDefault()?.EsConteo == true ? "#,##0" : "#,##0.00";
        hoja.Range(r, 1, r, encabezados.Count).Style.Font.Bold = true;
        hoja.Range(r, 1, r, encabezados.Count).Style.Border.TopBorder = XLBorderStyleValues.Thin;

        // The autofilter covers headers plus data and is only added when at least one group row
        // exists.
        if (filas.Count > 0)
            hoja.Range(4, 1, r - 1, encabezados.Count).SetAutoFilter();
        hoja.SheetView.FreezeRows(4);
        // Column widths are fitted to rows 4 through the Total row, leaving the title and subtitle
        // out of the measurement.
        hoja.Columns(1, encabezados.Count).AdjustToContents(4, r);

        // Hoja de detalle: una fila por elemento.
        var det = libro.Worksheets.Add(Lang.Get("Sectorizar_HojaElementos"));
        var dcabs = new[] { "Id", modoTipo ? Lang.Get("Ui_Tipo") : Lang.Get("Sectorizar_Grupo"),
            Lang.Get("Sectorizar_Categoria"), Lang.Get("Sectorizar_Familia"), Lang.Get("Ui_Tipo"),
            Lang.Get("Sectorizar_Nivel"), medida, Lang.Get("Sectorizar_Unidad") };
        for (int c = 0; c < dcabs.Length; c++) det.Cell(1, c + 1).Value = dcabs[c];
        det.Range(1, 1, 1, dcabs.Length).Style.Font.Bold = true;
        det.Range(1, 1, 1, dcabs.Length).Style.Fill.BackgroundColor = XLColor.FromHtml("#1F3A5F");
        det.Range(1, 1, 1, dcabs.Length).Style.Font.FontColor = XLColor.White;
        int fd = 2;
        foreach (var g in filas)
            foreach (var e in g.Elementos)
            {
                // The element id is written as a long number rather than as the id object.
                det.Cell(fd, 1).Value = ModelExtensions.ElementIdToLong(e.Id);
                det.Cell(fd, 2).Value = g.Grupo; det.Cell(fd, 3).Value = e.Categoria;
                det.Cell(fd, 4).Value = e.Familia; det.Cell(fd, 5).Value = e.Tipo;
                det.Cell(fd, 6).Value = e.Nivel;
                // Elements without a value leave the magnitude cell empty instead of writing zero.
                if (e.ConDato) det.Cell(fd, 7).Value = Math.Round(e.Magnitud, 4);
                det.Cell(fd, 8).Value = g.Unidad;
                fd++;
            }
        if (fd > 2) det.Range(1, 1, fd - 1, dcabs.Length).SetAutoFilter();
        det.SheetView.FreezeRows(1);
        // Width fitting looks at no more than the first 2000 rows, which bounds the work on large
        // exports.
        det.Columns(1, dcabs.Length).AdjustToContents(1, Math.Min(fd, 2000));

        libro.SaveAs(ruta);
    }

    /// <summary>Letra de columna de Excel a partir del índice en base 1.</summary>
    private static string Col(int n)
    {
        // Bijective base 26: for n = 28, (27 % 26) gives 'B', then n = 27 / 26 = 1 gives 'A', so
        // "AB".
        string s = "";
        for (; n > 0; n = (n - 1) / 26) s = (char)('A' + (n - 1) % 26) + s;
        return s;
    }
}
