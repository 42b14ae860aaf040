/*
 * Holds the inputs for finding free placement points: wall and equipment clearances and grid step
 * in meters, a diameter in millimetres, a discharge-unit count and a source string.
 */
using App.Text;

namespace App.Layout
{
    /// <summary>
    /// Parámetros del cálculo de huecos libres sobre un plano.
    /// </summary>
    public sealed class ClearanceSettings
    {
        #region Fields / Properties
        public double HolguraMuroM { get; set; } = 0.15;
        public double HolguraAparatoM { get; set; } = 0.30;
        public double PasoRejillaM { get; set; } = 0.10;
        public double DiametroMm { get; set; } = 50;
        public double UnidadesDescarga { get; set; } = 2;
        public string Fuente { get; set; } = StringTable.CachedString772();
        #endregion
    }
}
