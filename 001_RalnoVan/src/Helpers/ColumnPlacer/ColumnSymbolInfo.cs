/*
 * Describes a symbol offered for design columns, with its size parameters. CloneParameters returns
 * independent copies of those parameters for editing, and ToString shows only the type name.
 */
using System.Collections.Generic;
using System.Linq;

namespace RalnoVan.Helpers.ColumnPlacer;

/// <summary>
/// Símbolo disponible para columnas de diseño, con sus parámetros de tamaño.
/// </summary>
public sealed class ColumnSymbolInfo
{
    public long SymbolIdValue { get; set; }
    public string FamilyName { get; set; } = "";
    public string TypeName { get; set; } = "";
    public IReadOnlyList<ColumnSizeParameter> SizeParameters { get; set; } = new List<ColumnSizeParameter>();

    public List<ColumnSizeParameter> CloneParameters()
        => SizeParameters.Select(p => p.Clone()).ToList();

    public override string ToString() => TypeName;
}
