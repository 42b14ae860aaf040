/*
 * Turns a budget and its resources into a two-sheet price workbook and reads edited prices back.
 * BuildBudget flattens the engine objects into a BudgetProject. ExportBudget lays out each sheet
 * as three merged title rows, a header row and data from row 5, writing cells through EscribeFila.
 * ImportBudget indexes codes and prices per sheet, and ApplyCellEdits reopens a saved workbook to
 * write cells and new rows with the same writer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using App.Resources;
using ClosedXML.Excel;
using MelmeBex.Models.Costos;
using ContractDocuments;

namespace Budgeting;

/// <summary>
/// Exporta el presupuesto (<see cref="Presupuesto"/> / <see cref="Partida"/> / <see cref="Insumo"/>)
/// a un libro xlsx con hojas Partidas e Insumos, y lee de vuelta los precios por codigo.
/// </summary>
public static class BudgetExcel
{
    // ---------------- constantes / layout ----------------
    public const string HojaPartidas = "Partidas";
    public const string HojaInsumos = "Insumos";
    /// <summary>
    /// Titles fill rows 1 to 3, headers row 4 and data starts at row 5; reading stops at row 6000.
    /// </summary>
    public const int FilaEncabezado = 4;
    public const int PrimeraFila = 5;
    public const int MaximoFilas = 6000;

    // hoja Partidas
    public const int ColCodigo = 1;
    /// <summary>
    /// Partidas columns are A code, B description, C unit, D quantity, E price, F line total and G
    /// source.
    /// </summary>
    public const int ColMetradoPartida = 4;
    public const int ColPrecioPartida = 5;
    public const int ColFuentePartida = 7;
    public const int ColumnasPartidas = 7;

    // hoja Insumos
    public const int ColPrecioInsumo = 5;
    public const int ColumnasInsumos = 5;

    // ---------------- filas de escritura ----------------
    public static object?[] BuildPartidaRow(BudgetLine p, int idxInterno) => new object?[]
    {
        p.Codigo, p.Descripcion, p.Unidad,               // A,B,C
        (double)p.Metrado,                               // D metrado
        (double)p.Precio,                                // E precio
        $"=ROUND(D{idxInterno}*E{idxInterno},2)",        // F parcial
        p.PrecioCalculado ? StringTable.GetStringSlot2962()
                          : p.Fuente,                    // G fuente
    };

    public static object?[] BuildInsumoRow(BudgetLine r) => new object?[]
    {
        r.Codigo, r.Descripcion, r.Unidad, r.Tipo, (double)r.Precio,
    };

    // ---------------- agregacion desde el motor ----------------

    /// <summary>
    /// Agrega Presupuesto+insumos en el modelo plano de escritura:
    /// partidas e insumos activos con codigo, sin repetir codigo.
    /// </summary>
    public static BudgetProject BuildBudget(Presupuesto presupuesto, IEnumerable<Insumo> insumos,
        string pais, string moneda)
    {
        var aux = new BudgetProject { Proyecto = presupuesto.Nombre, Pais = pais, Moneda = moneda };

        // Blank codes are dropped and each code keeps its first occurrence in flattened order,
        // compared case-insensitively, so "01.01", "01.01" and "" yield one row.
        aux.Partidas = PriceImporter.FlattenPartidas(presupuesto.Titulos)
            .Where(p => !string.IsNullOrWhiteSpace(p.Codigo))
            .GroupBy(p => p.Codigo, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .Select(p => new BudgetLine
            {
                Codigo = p.Codigo,
                Descripcion = p.Descripcion,
                Unidad = p.Unidad,
                Metrado = p.Metrado,
                Precio = p.PrecioUnitarioEfectivo,
                Fuente = p.FuentePrecio,
                PrecioCalculado = !PriceImporter.LacksPrice(p),
            })
            .ToList();

        // A null resource list counts as empty. Inactive, codeless and repeated resources are left
        // out, and the rest are sorted by Tipo, then by description ignoring case.
        aux.Insumos = (insumos ?? Enumerable.Empty<Insumo>())
            .Where(i => i.Activo && !string.IsNullOrWhiteSpace(i.Codigo))
            .GroupBy(i => i.Codigo, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderBy(i => i.Tipo).ThenBy(i => i.Descripcion, StringComparer.CurrentCultureIgnoreCase)
            .Select(i => new BudgetLine
            {
                Codigo = i.Codigo,
                Descripcion = i.Descripcion,
                Unidad = i.Unidad,
                Tipo = i.TipoAbreviado,
                Precio = i.PrecioUnitario,
            })
            .ToList();

        return aux;
    }

    // ---------------- lectura / escritura del xlsx ----------------

    /// <summary>Vuelca el proyecto a xlsx con las hojas Partidas e Insumos.</summary>
    public static void ExportBudget(string rutaXlsx, BudgetProject aux)
    {
        using var wb = new XLWorkbook();

        var wsP = wb.AddWorksheet(HojaPartidas);
        PreparaHoja(wsP, "PRECIARIO", aux, ColumnasPartidas,
            "Modificar SOLO la columna E. Si dejas la formula, el precio hereda el de Insumos.",
            PartidaCabecera(aux.Moneda));
        // Last data row: 3 work items give rows 5 to 7 and ultimaP = 7, while none gives 4 and
        // Formatea skips number formats.
        int ultimaP = PrimeraFila + aux.Partidas.Count - 1;
        for (int i = 0; i < aux.Partidas.Count; i++)
        {
            int nex = PrimeraFila + i;
            // The row number is passed in so the F formula points at its own row, e.g. row 6 gets
            // ROUND(D6*E6,2).
            EscribeFila(wsP, nex, BuildPartidaRow(aux.Partidas[i], nex));
            // Work items whose PrecioCalculado is false get their E cell filled yellow.
            if (!aux.Partidas[i].PrecioCalculado) wsP.Cell(nex, ColPrecioPartida).Style.Fill.SetBackgroundColor(XLColor.FromHtml("#FFE699"));
        }
        Formatea(wsP, ultimaP, new double[] { 14, 60, 10, 14, 20, 20, 30 }, new[] { 4, 5, 6 });

        var wsI = wb.AddWorksheet(HojaInsumos);
        PreparaHoja(wsI, "APU", aux, ColumnasInsumos,
            "Precios unitarios base. Cambia la columna E; las partidas sin formula reflejan el cambio.",
            InsumoCabecera(aux.Moneda));
        int ultimaI = PrimeraFila + aux.Insumos.Count - 1;
        for (int i = 0; i < aux.Insumos.Count; i++)
        {
            int nisu = PrimeraFila + i;
            EscribeFila(wsI, nisu, BuildInsumoRow(aux.Insumos[i]));
            wsI.Cell(nisu, ColPrecioInsumo).Style.Fill.SetBackgroundColor(XLColor.FromHtml("#FFE699"));
        }
        Formatea(wsI, ultimaI, new double[] { 16, 60, 10, 10, 20 }, new[] { 5 });

        // GetDirectoryName yields null or empty for a bare file name, and then no folder is
        // created.
        var dir = Path.GetDirectoryName(rutaXlsx);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        wb.SaveAs(rutaXlsx);
    }

    private static string[] PartidaCabecera(string moneda) => new[]
    {
        "Codigo", "Descripcion", "Unidad", "Metrado",
        StringTable.GetStringSlot2966() + moneda + StringTable.DecodedString399(),
        StringTable.GetString2709() + moneda + StringTable.DecodedString399(),
        "Fuente",
    };

    private static string[] InsumoCabecera(string moneda) => new[]
    {
        "Codigo", "Descripcion", "Unidad", "Tipo",
        StringTable.GetString2729() + moneda + StringTable.DecodedString399(),
    };

    private static void PreparaHoja(IXLWorksheet ws, string titulo, BudgetProject aux, int columnas, string leyenda, string[] cabecera)
    {
        ws.Cell(1, 1).Value = titulo;
        // Title rows are merged across the column count, 7 for Partidas and 5 for Insumos,
        // matching the header arrays.
        ws.Range(1, 1, 1, columnas).Merge().Style
            .Font.SetBold().Font.SetFontSize(14)
            .Fill.SetBackgroundColor(XLColor.FromHtml("#1F4E79"))
            .Font.SetFontColor(XLColor.White);
        ws.Cell(2, 1).Value = $"{aux.Proyecto}  |  {aux.Pais}  |  Moneda: {aux.Moneda}";
        ws.Range(2, 1, 2, columnas).Merge().Style.Font.SetBold(true);
        ws.Cell(3, 1).Value = leyenda;
        ws.Range(3, 1, 3, columnas).Merge().Style.Font.SetItalic().Font.SetFontColor(XLColor.FromArgb(102, 102, 102));
        for (int j = 0; j < cabecera.Length; j++) ws.Cell(FilaEncabezado, j + 1).Value = cabecera[j];
        ws.Range(FilaEncabezado, 1, FilaEncabezado, columnas).Style.Font.SetBold()
            .Fill.SetBackgroundColor(XLColor.FromHtml("#D9E1F2"))
            .Border.SetOutsideBorder(XLBorderStyleValues.Thin);
        ws.SheetView.FreezeRows(FilaEncabezado);
    }

    private static void Formatea(IXLWorksheet ws, int ultimaFila, double[] anchos, int[] colsNumericas)
    {
        for (int j = 0; j < anchos.Length; j++) ws.Column(j + 1).Width = anchos[j];
        // Widths are set even on an empty sheet, but number formats need at least one data row.
        if (ultimaFila < PrimeraFila) return;
        foreach (var c in colsNumericas)
            ws.Range(PrimeraFila, c, ultimaFila, c).Style.NumberFormat.Format = "#,##0.00";
    }

    private static void EscribeFila(IXLWorksheet ws, int fila, object?[] valores)
    {
        for (int j = 0; j < valores.Length; j++)
        {
            var c = ws.Cell(fila, j + 1);
            switch (valores[j])
            {
                // A null entry skips the column and keeps whatever the cell held, which matters
                // when ApplyCellEdits writes into an existing workbook.
                case null: break;
                case double d: c.Value = d; break;
                // The leading '=' is stripped before assigning FormulaA1, so "=ROUND(D5*E5,2)" is
                // stored as ROUND(D5*E5,2).
                case string s when s.StartsWith("=", StringComparison.Ordinal):
                    c.FormulaA1 = s.Substring(1); break;
                case string s: c.Value = s; break;
                // Other types are written as invariant-culture text rather than numbers, e.g.
                // decimal 12.5 becomes "12.5".
                default: c.Value = System.Convert.ToString(valores[j], CultureInfo.InvariantCulture); break;
            }
        }
    }

    /// <summary>Lee el xlsx y devuelve los precios y filas por codigo de cada hoja.</summary>
    public static BudgetIndex ImportBudget(string rutaXlsx)
    {
        // abre en modo compartido
        using var fs = new FileStream(rutaXlsx, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // The FileShare flags let the read proceed while another process holds the file open for
        // writing or deletion.
        using var wb = new XLWorkbook(fs);
        return new BudgetIndex
        {
            Partidas = ALeerHoja(FilasCrudas(wb, HojaPartidas, ColumnasPartidas), ColPrecioPartida),
            Insumos = ALeerHoja(FilasCrudas(wb, HojaInsumos, ColumnasInsumos), ColPrecioInsumo),
        };
    }

    private static IEnumerable<(int no, object? a, object? b)> FilasCrudas(XLWorkbook wb, string hoja, int columnas)
    {
        // A missing sheet yields no rows, which gives an empty index with UltimaFila 4.
        if (!wb.TryGetWorksheet(hoja, out var ws)) yield break;
        int colPrecio = hoja == HojaPartidas ? ColPrecioPartida : ColPrecioInsumo;
        // Rows are read from 5 to the last used row, capped at 6000. A sheet with no used rows
        // gives 0, so the loop does not run.
        int ultima = Math.Min(ws.LastRowUsed()?.RowNumber() ?? 0, MaximoFilas);
        for (int fila = PrimeraFila; fila <= ultima; fila++)
        {
            var cell = ws.Cell(fila, colPrecio);
            // Numeric cells come back as double and other non-empty cells as text, so ParsePrice
            // can tell typed numbers from typed-in text.
            object? precio = cell.IsEmpty() ? null
                : cell.DataType == XLDataType.Number ? (object)cell.GetDouble() : cell.GetString();
            yield return (fila, (object)ws.Cell(fila, ColCodigo).GetString(), precio);
        }
    }

    // Conversion minima de las celdas: numeros tal cual y texto parseado con cultura invariante.
    public static decimal? ParsePrice(object? a)
    {
        // A double is cast directly. Text is trimmed and parsed with invariant culture in any
        // number style, so " 1,234.50 " gives 1234.50; anything else gives null.
        if (a == null) return null;
        return a switch
        {
            double d => (decimal)d,
            string s => decimal.TryParse(s.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var r) ? r : (decimal?)null,
            _ => null,
        };
    }

    public static PriceIndex ALeerHoja(IEnumerable<(int no, object? a, object? b)> filas, int colPrecio)
    {
        var r = new PriceIndex();
        foreach (var fila in filas)
        {
            // Codes are trimmed, and rows with a blank code are skipped entirely, even for
            // UltimaFila.
            var codigo = Convert.ToString(fila.a, CultureInfo.InvariantCulture)?.Trim() ?? "";
            if (codigo.Length == 0) continue;
            // UltimaFila tracks the highest row with a code, duplicates included; codes on rows 5,
            // 6 and 9 give 9.
            r.UltimaFila = Math.Max(r.UltimaFila, fila.no);
            // The first row of a repeated code wins for both row and price, and later duplicates
            // only extend UltimaFila.
            if (r.Filas.ContainsKey(codigo)) continue;
            r.Filas[codigo] = fila.no;
            var precio = ParsePrice(fila.b);
            // A negative or missing price leaves the code in Filas but out of Precios.
            if (precio.HasValue && precio.Value >= 0) r.Precios[codigo] = precio.Value;
        }
        return r;
    }

    /// <summary>
    /// Aplica cambios a celdas existentes y escribe las filas nuevas pendientes.
    /// </summary>
    public static void ApplyCellEdits(string rutaXlsx, PendingEdits p)
    {
        // The workbook is opened from its path, and Save writes it back in place.
        using var wb = new XLWorkbook(rutaXlsx);
        foreach (var (nombre, fila, columna, valor) in p.Celdas)
        {
            if (wb.TryGetWorksheet(nombre, out var ws)) EscribeCelda(ws, fila, columna, valor);
        }

        // New rows are written after single-cell edits, so where both touch a cell the row value
        // wins unless its entry is null.
        foreach (var (nombre, fila, valores) in p.FilasNuevas)
        {
            if (wb.TryGetWorksheet(nombre, out var ws)) EscribeFila(ws, fila, valores);
        }

        wb.Save();
    }

    private static void EscribeCelda(IXLWorksheet ws, int fila, int columna, object valor)
    {
        // Unlike EscribeFila, only doubles stay numeric. Every other value, including text
        // starting with '=', is stored as invariant-culture text, and null becomes an empty
        // string.
        if (valor is double d)
        {
            ws.Cell(fila, columna).Value = d;
            return;
        }
        ws.Cell(fila, columna).Value = Convert.ToString(valor, CultureInfo.InvariantCulture);
    }
}
