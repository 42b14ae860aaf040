/*
 * Holds one row of the per-category omissions table: census total, items sent, and the omitted
 * items as text with a reason.
 */
namespace MelmeBex.UI.Views.LiveSync;

/// <summary>
/// Una fila de la tabla de omitidos por categoría: total del censo, enviados y omitidos con el motivo.
/// </summary>
public sealed class FilaCategoriaLiveSync
{
    public string Categoria { get; set; } = "";
    public int Elementos { get; set; }
    public int Enviados { get; set; }
    public string Omitidos { get; set; } = "";
    public string Motivo { get; set; } = "";
}
