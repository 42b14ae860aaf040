/*
 * Per-column result record: it marks success or an error message and, on success, the element,
 * type, family and effective symbol used.
 */
using System;

namespace RalnoVan.Helpers.ColumnPlacer;

/// <summary>
/// Resultado por columna de aplicar un <see cref="ColumnPlacementOrder"/>
/// — éxito o fallo individual sin abortar el resto del lote.
/// </summary>
public sealed class ColumnPlacementOutcome
{
    public Guid ColumnaId { get; set; }
    public long FootingIdValue { get; set; }
    public bool Success { get; set; }
    public long ElementIdValue { get; set; }
    public string TypeName { get; set; } = "";
    public long SymbolIdValue { get; set; }
    public string FamilyName { get; set; } = "";
    /// <summary>Símbolo efectivo usado, con sus dimensiones.</summary>
    public ColumnSymbolInfo? Simbolo { get; set; }
    public string? Error { get; set; }
}
