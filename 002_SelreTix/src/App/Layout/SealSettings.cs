/*
 * Seal settings in metres: seal depth defaults to 0.05–0.10 and maximum run to 2.0, with Fuente
 * from StringTable.
 */
using App.Text;

namespace App.Layout
{
    public sealed class SealSettings
    {
        public double SelloMinM { get; set; } = 0.05;

        public double SelloMaxM { get; set; } = 0.10;

        public double RecorridoMaxM { get; set; } = 2.0;

        public string Fuente { get; set; } = StringTable.fzb();
    }
}
