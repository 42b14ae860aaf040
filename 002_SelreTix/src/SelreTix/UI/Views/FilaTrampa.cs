/*
 * Holds the display values of one row in the trap list. The text fields default to empty, and each
 * row is identified by a numeric Id.
 */
namespace SelreTix.UI.Views
{
    /// <summary>Una fila del listado de trampas: punto, nivel, veredicto y evidencia.</summary>
    public sealed class FilaTrampa
    {
        public long Id { get; set; }
        public string Punto { get; set; } = "";
        public string Nivel { get; set; } = "";
        public string Veredicto { get; set; } = "";
        public string Sello { get; set; } = "";
        public string Evidencia { get; set; } = "";
    }
}
