/*
 * One row of a cost-code catalog, holding settable fields that default to empty strings and false.
 */
namespace MelmeBex.Models.Metrados.Regional;

/// <summary>Una fila del catálogo de códigos de costo.</summary>
public sealed class CostCodeEntry
{
    public string Key { get; set; } = "";
    public string Code { get; set; } = "";
    public string Title { get; set; } = "";
    public string Division { get; set; } = "";
    public bool Verified { get; set; }
}
