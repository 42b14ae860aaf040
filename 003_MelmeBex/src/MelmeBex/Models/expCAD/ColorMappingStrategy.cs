/*
 * Chooses how colours are handled in CAD export. The summaries number the options 1 to 4, but the
 * values are 0 to 3. PreserveRevitColors is therefore the default, and a stored number is one less
 * than the listed position, so Custom is 3.
 */
namespace MelmeBex.Models.expCAD
{
    public enum ColorMappingStrategy
    {
        /// <summary>
        /// 1. Preserve Revit Colors
        /// Mantiene los colores originales de Revit.
        /// </summary>
        PreserveRevitColors,

        /// <summary>
        /// 2. Black & White (Recommended)
        /// Convierte todo a blanco y negro.
        /// </summary>
        BlackAndWhite,

        /// <summary>
        /// 3. By Layer
        /// Usa el color del layer.
        /// </summary>
        ByLayer,

        /// <summary>
        /// 4. Custom
        /// El usuario configura el color que quiere utilizar.
        /// </summary>
        Custom
    }
}
