/*
 * Request record for creating or editing one design column on a footing. It carries ids as long
 * values, the shape and size parameters, the profile, the levels, and the plan centre, rotation in
 * radians and base elevation in feet. The list properties start empty rather than null.
 */
using System;
using System.Collections.Generic;

namespace RalnoVan.Helpers.ColumnPlacer;

/// <summary>
/// Pedido de colocar o actualizar una columna de diseño
/// (<see cref="ColumnaDiseno"/>) sobre una zapata.
/// </summary>
public sealed class ColumnPlacementOrder
{
    public Guid ColumnaId { get; set; }
    public long FootingIdValue { get; set; }
    public long ElementIdValue { get; set; }
    public long BaseSymbolIdValue { get; set; }
    public FormaColumna Forma { get; set; }
    public IReadOnlyList<ColumnSizeParameter> Sizes { get; set; } = Array.Empty<ColumnSizeParameter>();
    public string? WidthParameter { get; set; }
    public string? DepthParameter { get; set; }
    public IReadOnlyList<Pt2> Perfil { get; set; } = Array.Empty<Pt2>();
    public string TypeName { get; set; } = "";
    public long BaseLevelIdValue { get; set; }
    public long TopLevelIdValue { get; set; }
    public Pt2 Centro { get; set; }
    public double RotacionRad { get; set; }
    public double BaseElevationFt { get; set; }

    /// <summary>Con un <see cref="ElementIdValue"/> distinto de cero se edita una columna existente.</summary>
    public bool EsActualizacion => ElementIdValue != 0L;
}
