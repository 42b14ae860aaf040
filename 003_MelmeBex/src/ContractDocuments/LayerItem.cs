/*
 * Describes one filter row of a view template with no WPF types. Its identity is Tipo plus an
 * optional Grupo, and the display settings can be changed freely.
 */
using MelmeBex.Models.ViewTemplates;

namespace ContractDocuments
{
    // ---------------------------------------------------------------------
    // Modelo lógico para el ViewModel (limpio de WPF)
    // ---------------------------------------------------------------------
    public sealed class LayerItem
    {
        public LayerItem(FilterKind tipo, PipeSystem? grupo = null)
        {
            Tipo = tipo;
            Grupo = grupo;
        }

        // Identidad
        public FilterKind Tipo { get; }
        public PipeSystem? Grupo { get; }
        /// <summary>
        /// Nombre is not stored; every read asks ViewTemplateCatalog.GetFilterLabel again with the
        /// current Tipo and Grupo.
        /// </summary>
        public string Nombre => ViewTemplateCatalog.GetFilterLabel(Tipo, Grupo);

        /// <summary>
        /// A new item starts visible and not halftoned; the remaining settings start at their
        /// type's defaults.
        /// </summary>
        public bool Visible { get; set; } = true;

        public bool MedioTono { get; set; } = false;
        public ColorRGB ColorLinea { get; set; }
        public int Peso { get; set; } 
        public bool Discontinua { get; set; } 
        public ColorRGB RellenoCorte { get; set; }

    }


}
