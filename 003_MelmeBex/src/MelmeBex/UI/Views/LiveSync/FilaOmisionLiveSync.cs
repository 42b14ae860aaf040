/*
 * Holds one item that the census counted but that was omitted, with its name, category and reason
 * as plain strings.
 */
namespace MelmeBex.UI.Views.LiveSync;

/// <summary>
/// Un elemento que el censo contó en Revit pero el pipeline omitió, con su categoría y el motivo.
/// </summary>
public sealed class FilaOmisionLiveSync
{
    public string Nombre { get; set; } = "";
    public string Categoria { get; set; } = "";
    public string Motivo { get; set; } = "";
}
