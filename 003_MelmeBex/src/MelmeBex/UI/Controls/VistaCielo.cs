/*
 * Two view modes; Iso is 0 and the default, and Planta is 1.
 */
namespace MelmeBex.UI.Controls
{
    public enum VistaCielo
    {
        Iso,

        Planta
    }
}
