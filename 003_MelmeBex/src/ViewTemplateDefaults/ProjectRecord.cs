/*
 * Plain data for a flat export. ProjectRecord carries one element's numeric id and its text
 * fields, one element per row, and Occupancy pairs a person with a count. Neither type has
 * behavior. The string properties start as empty strings, so reading them before assignment gives
 * empty text, though a caller can still set null.
 */
namespace ViewTemplateDefaults
{
    /// <summary>
    /// Fila plana de un elemento del modelo: una pieza por fila, sin agrupar.
    /// </summary>
    public sealed class ProjectRecord
    {
        /// <summary>
        /// Defaults to 0 until set.
        /// </summary>
        public long Id { get; set; }

        public string Categoria { get => categoria; set => categoria = value; }

        public string Nombre { get => nombre; set => nombre = value; }

        public string Tipo { get => tipo; set => tipo = value; }

        public string Workset { get => workset; set => workset = value; }

        public string Creador { get => creador; set => creador = value; }

        public string Propietario { get => propietario; set => propietario = value; }

        public string UltimoCambio { get => ultimoCambio; set => ultimoCambio = value; }

        public string Vinculo { get => vinculo; set => vinculo = value; }

        private string categoria = string.Empty;

        private string nombre = string.Empty;

        private string tipo = string.Empty;

        private string workset = string.Empty;

        private string creador = string.Empty;

        private string propietario = string.Empty;

        private string ultimoCambio = string.Empty;

        private string vinculo = string.Empty;
    }

    public sealed class Occupancy
    {
        public string Persona { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to 0; nothing here bounds it.
        /// </summary>
        public int Cantidad { get; set; }
    }
}
