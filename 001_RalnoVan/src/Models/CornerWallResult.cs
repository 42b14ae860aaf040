/*
 * Reports the counts from placing L or T bars along wall axes, with a key that says why placing
 * was skipped.
 */
namespace RalnoVan.Models
{
    /// <summary>
    /// Resultado de armar barras en L/T siguiendo el eje de los muros.
    /// Bars = total, Corners = esquinas y Rows = verticales;
    /// SkipReasonKey ≠ null indica por qué no se armó.
    /// </summary>
    public sealed class CornerWallResult
    {
        public int Bars { get; set; }
        public int Corners { get; set; }
        public int Rows { get; set; }
        public string SkipReasonKey { get; set; }
        /// <summary>
        /// Ok reads only Bars, so zero bars means failure even when SkipReasonKey is null, and a
        /// set SkipReasonKey does not make Ok false while Bars is above zero.
        /// </summary>
        public bool Ok => Bars > 0;
    }
}
