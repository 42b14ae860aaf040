/*
 * Holds one category's display style for a view template: colours and weights for cut and
 * projection, fills, a no-cut-fill flag, dashed lines, transparency and halftone.
 */
using MelmeBex.Models.ViewTemplates;
using System.Text.Json.Serialization;


namespace ContractDocuments
{
    public sealed class SectionStyle
    {
        public SectionStyle(string categoria)
        {
            // Categoria is set only here and is read-only afterwards; every other property can be
            // set and starts at its type's default.
            Categoria = categoria;
        }
        public string Categoria { get; }

        public ColorRGB ColorCorte { get; set; }
        public int PesoCorte { get; set; }
        public ColorRGB ColorProyeccion { get; set; }
        public int PesoProyeccion { get; set; }
        public ColorRGB RellenoCorte { get; set; }
        public ColorRGB RellenoSuperficie { get; set; }
        public bool SinRellenoCorte { get; set; }
        public bool Discontinua { get; set; }
        public int Transparencia { get; set; }
        public bool MedioTono { get; set; }
    }
}
