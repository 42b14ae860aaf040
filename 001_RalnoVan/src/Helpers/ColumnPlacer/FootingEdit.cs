/*
 * Records for editing footings of an assembled foundation and for reporting the results.
 * FootingEditOrder asks for a change of type or sizes, level, anchor and rotation on one footing,
 * and FootingEditOutcome reports that footing's success or error along with its updated data.
 * ResultadoAplicar groups one application's footing results, column results and deleted column ids
 * into lists created once per instance.
 */
using System;
using System.Collections.Generic;

namespace RalnoVan.Helpers.ColumnPlacer;

/// <summary>
/// Cambio aplicable a una zapata de la cimentación ya armada: tipo,
/// dimensiones, nivel, anclaje y rotación.
/// </summary>
public sealed class FootingEditOrder
{
    public long FootingIdValue { get; set; }
    /// <summary>
    /// When this is set, BaseSymbolIdValue and the size parameters describe the new type.
    /// </summary>
    public bool CambiaTipo { get; set; }
    public long BaseSymbolIdValue { get; set; }
    public IReadOnlyList<ColumnSizeParameter> Sizes { get; set; } = Array.Empty<ColumnSizeParameter>();
    public string? WidthParameter { get; set; }
    public string? DepthParameter { get; set; }
    public string? TypeName { get; set; }
    public long LevelIdValue { get; set; }
    /// <summary>
    /// Unless set otherwise, the anchor starts as Centered.
    /// </summary>
    public FootingAnchor Anchor { get; set; } = FootingAnchor.Centered;
    public double RotacionRad { get; set; }
}

/// <summary>Resultado por zapata de aplicar un <see cref="FootingEditOrder"/> — éxito o
/// fallo individual sin abortar el resto del lote, igual que
/// <see cref="ColumnPlacementOutcome"/>.</summary>
public sealed class FootingEditOutcome
{
    public long FootingIdValue { get; set; }
    public bool Success { get; set; }
    public string? Error { get; set; }
    public FootingData? Updated { get; set; }
}

/// <summary>Resultado de aplicar una edición: zapatas afectadas, columnas
/// colocadas o recolocadas y los ids de las columnas borradas.</summary>
public sealed class ResultadoAplicar
{
    public List<FootingEditOutcome> Zapatas { get; } = new();
    public List<ColumnPlacementOutcome> Columnas { get; } = new();
    public List<long> Borradas { get; } = new();
}
