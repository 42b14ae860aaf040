/*
 * One construction work item (partida): code, description and unit. The resolver hands out clones
 * of its catalogue rows; the display text and the table titles are built from the code and the
 * description.
 */
namespace MelmeBex.Models.Cuantificacion
{
    public sealed class PartidaInfo
    {
        public string Codigo { get; set; } = string.Empty;
        public string Descripcion { get; set; } = string.Empty;
        public string Unidad { get; set; } = string.Empty;

        /// <summary>"01.02 - Muro"; only the code when there is no description.</summary>
        public string DisplayCompleto => string.IsNullOrEmpty(Descripcion)
            ? Codigo ?? string.Empty
            : string.IsNullOrEmpty(Codigo) ? Descripcion : Codigo + " - " + Descripcion;

        public PartidaInfo Clonar() => new PartidaInfo { Codigo = Codigo, Descripcion = Descripcion, Unidad = Unidad };

        /// <summary>Schedule title: the item's code and description, or the category name without a code.</summary>
        public string TituloTabla(string categoriaNombre)
            => string.IsNullOrWhiteSpace(Codigo) ? categoriaNombre ?? string.Empty : (Codigo + " " + Descripcion).Trim();

        /// <summary>Excel table title: the prefix, then the schedule title.</summary>
        public string TituloExcel(string prefijo, string categoriaNombre)
            => (prefijo + " " + TituloTabla(categoriaNombre)).Trim();

        public override string ToString() => DisplayCompleto;
    }
}
