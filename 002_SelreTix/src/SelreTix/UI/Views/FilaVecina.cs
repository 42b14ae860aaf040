/*
 * Neighbour-list row: four preformatted strings bound by the grid columns, empty by default.
 */
namespace SelreTix.UI.Views
{
    public sealed class FilaVecina
    {
        public string Nombre { get; set; } = "";
        public string Lado { get; set; } = "";
        public string Desvio { get; set; } = "";
        public string Estado { get; set; } = "";
    }
}
