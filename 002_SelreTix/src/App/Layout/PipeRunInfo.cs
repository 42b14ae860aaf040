/*
 * Carries one pipe run's identity, type, family, length and straightness for display.
 */
using App.Text;

namespace App.Layout
{
    /// <summary>Datos de un tramo de tubería: identificador, nombre, tipo, familia, largo y si es recto.</summary>
    public sealed class PipeRunInfo
    {
        public long Id { get; set; }
        public string Nombre { get; set; } = StringTable.GetString56();
        public string Tipo { get; set; } = StringTable.GetString56();
        /// <summary>
        /// A run counts as family Otra and as straight until told otherwise.
        /// </summary>
        public PipeFamily Familia { get; set; } = PipeFamily.Otra;
        public double LargoM { get; set; }
        public bool EsRecto { get; set; } = true;
    }
}
