/*
 * Holds one plumbing connection's id, name, type, category and level, with flags for having a
 * drain and being connected; text defaults come from StringTable.
 */
using App.Text;

namespace App.Layout
{
    public sealed class PlumbingConnection
    {
        public long Id { get; set; }
        public string Nombre { get; set; } = StringTable.GetString56();
        public string Tipo { get; set; } = StringTable.GetString56();
        public string Categoria { get; set; } = StringTable.GetString56();
        public string Nivel { get; set; } = StringTable.GetString56();
        public bool TieneDesague { get; set; }
        public bool Conectado { get; set; }
    }
}
