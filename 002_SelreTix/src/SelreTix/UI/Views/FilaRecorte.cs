/*
 * Holds one row of the cut table, with every column already as text and defaulting to empty.
 */
namespace SelreTix.UI.Views;

/// <summary>Fila de la tabla de recortes.</summary>
public sealed class FilaRecorte
{
    public string Tipo { get; set; } = "";
    public string Largo { get; set; } = "";
    public string Piezas { get; set; } = "";
    public string Sobrante { get; set; } = "";
    public string Estado { get; set; } = "";
}
