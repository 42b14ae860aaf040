/*
 * A plain settings holder for one table column; its text properties default to empty and it has no
 * logic.
 */
namespace MelmeBex.UI.Views
{
    /// <summary>Definicion de una columna de tabla.</summary>
    public sealed class ColumnaTabla
    {
        public string Cabecera { get; set; } = string.Empty;
        public string Campo { get; set; } = string.Empty;
        public double Ancho { get; set; }
        public bool Numerica { get; set; }
    }
}
