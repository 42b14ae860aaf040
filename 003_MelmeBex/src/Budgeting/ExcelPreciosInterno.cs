/*
 * Holds the flat rows and indexes passed between budget aggregation, workbook export and import.
 * One line shape serves both work items and resources, and each PriceIndex keeps one sheet's
 * prices and row numbers keyed by code.
 */
using System;
using System.Collections.Generic;

namespace Budgeting;

/// <summary>
/// Fila plana del libro de precios; sirve tanto para partidas como para insumos.
/// </summary>
public sealed class BudgetLine
{
    public string Codigo { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public string Unidad { get; set; } = "";
    public string Tipo { get; set; } = "";
    public decimal Metrado { get; set; }
    public decimal Precio { get; set; }
    public string Fuente { get; set; } = "";
    public bool PrecioCalculado { get; set; }
}

public sealed class BudgetProject
{
    public string Proyecto { get; set; } = "";
    public string Pais { get; set; } = "";
    public string Moneda { get; set; } = "";
    public List<BudgetLine> Partidas { get; set; } = new();
    public List<BudgetLine> Insumos { get; set; } = new();
}

public sealed class PriceIndex
{
    /// <summary>
    /// Both maps compare codes case-insensitively, so "A-01" and "a-01" share one entry.
    /// </summary>
    public Dictionary<string, decimal> Precios { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> Filas { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts at 4, the header row, so a sheet with no coded rows reports no data rows.
    /// </summary>
    public int UltimaFila { get; set; } = 4;
}

public sealed class BudgetIndex
{
    public PriceIndex Partidas { get; set; } = new();
    public PriceIndex Insumos { get; set; } = new();
}
