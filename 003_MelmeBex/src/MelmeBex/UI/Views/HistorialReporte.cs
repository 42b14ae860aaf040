/*
 * Holds one row of the generated-report history, and picks a display icon from the file format.
 */
namespace MelmeBex.UI.Views
{
    public class HistorialReporte
    {
        public string Fecha { get; set; } = "";
        public string Tipo { get; set; } = "";
        public string Formato { get; set; } = "";
        public string Archivo { get; set; } = "";
        public string RutaCompleta { get; set; } = "";
        public string Tamanio { get; set; } = "";

        /// <summary>
        /// Only the exact upper-case strings "PDF", "XLSX" and "CSV" get their own icons. Any other
        /// value falls back to the folder icon.
        /// </summary>
        public string IconoFormato => Formato switch
        {
            "PDF" => "📄",
            "XLSX" => "📊",
            "CSV" => "📑",
            _ => "📁"
        };
    }
}
