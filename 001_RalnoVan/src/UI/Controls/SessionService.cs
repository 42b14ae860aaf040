/*
 * Small helpers the canvases share during an editing session: Clamp keeps a value inside
 * [min, max].
 */
namespace RalnoVan.UI.Controls
{
    internal static class SessionService
    {
        public static double Clamp(double valor, double min, double max) =>
            valor < min ? min : valor > max ? max : valor;
    }
}
