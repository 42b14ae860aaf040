/*
 * Holds one view type row of a grid: whether to create it, its name and a scale typed as text with
 * a parsed fallback.
 */
namespace RalnoVan.UI.Views
{
    // Fila de tipos de vista (Estructural / Despiece Losa): activar qué vistas crear.
    public sealed class ViewRowVM
    {
        public string Key { get; set; } = "";
        public string Label { get; set; } = "";

        public bool Create { get; set; } = true;

        public string Name { get; set; } = "";

        /// <summary>Opciones de escala para la grilla (cols. propias).</summary>
        public string[] ScaleOptions => GenerateElementViewsWindow.ScaleOptions;

        /// <summary>Escala ACTUAL: si el usuario la cambió, se lee de aquí.</summary>
        public string ScaleText { get; set; } = "25";

        public int Scale
        {
            get
            {
                int v;
                // Empty, non-numeric, zero or negative text gives 25, while " 50 " trims and
                // parses to 50.
                return int.TryParse((ScaleText ?? "").Trim(), out v) && v > 0 ? v : 25;
            }
        }
    }
}
