/*
 * A row for the list of floor areas with a drain. Marcado and Id read from and write to the
 * wrapped FloorArea, so ticking a row changes the area itself. The other members are display texts
 * that start as empty strings.
 */
using App.Layout;

namespace SelreTix.UI.Views
{
    /// <summary>Una fila de la lista de ambientes con sumidero.</summary>
    public sealed class FilaSumidero
    {
        public bool Marcado
        {
            get => Ambiente.Marcado;
            set => Ambiente.Marcado = value;
        }

        public long Id => Ambiente.Id;

        /// <summary>
        /// Starts as a new FloorArea, so Marcado and Id can be read on a newly built row. Replacing
        /// it changes what both of them read.
        /// </summary>
        public FloorArea Ambiente { get; set; } = new FloorArea();

        public string Nombre { get; set; } = "";
        public string Nivel { get; set; } = "";
        public string Area { get; set; } = "";
        public string Origen { get; set; } = "";
        public string Desnivel { get; set; } = "";
        public string Muro { get; set; } = "";
        public string Aparato { get; set; } = "";
        public string Aviso { get; set; } = "";
    }
}
