/*
 * Four viewing sides; Frente is 0 and the default.
 */
namespace MelmeBex.UI.Controls
{
    /// <summary>
    /// Lado desde el que se mira el cuerpo de la aleta.
    /// </summary>
    public enum VistaAleta
    {
        Frente,

        Planta,

        Derecha,

        Iso
    }
}
