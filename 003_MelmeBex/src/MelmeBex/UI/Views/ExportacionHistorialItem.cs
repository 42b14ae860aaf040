/*
 * Holds one export history entry; all four text properties start as empty strings rather than
 * null.
 */
namespace MelmeBex.UI.Views
{
    public class ExportacionHistorialItem
    {
        public string Icono { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public string Fecha { get; set; } = string.Empty;
        public string Ruta { get; set; } = string.Empty;
    }
}
