/*
 * Enums for brick placement: bond pattern, piece orientation, course alignment, layout pattern,
 * joint profile, perforation and joint type.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;

namespace MelmeBex.Models.SmartBrick
{
    #region Enums

    /// <summary>Cómo se coloca la pieza (nomenclatura de mampostería).</summary>
    public enum BrickBond
    {
        /// <summary>
        /// The first four bonds share their names and positions (0 to 3) with Colocacion, so a
        /// numeric cast between the two enums keeps them matched. The later bonds have no
        /// Colocacion counterpart.
        /// </summary>
        Soga,
        Cabeza,
        Canto,
        Sardinel,
        Bloque,
        Ingles,
        Holandes,
        Flamenco,
        Americano
    }

    /// <summary>Orientación de la pieza.</summary>
    public enum Colocacion
    {
        Soga,
        Cabeza,
        Canto,
        Sardinel
    }

    /// <summary>Alineación de la hilada respecto a la línea del muro.</summary>
    public enum WallAlignment
    {
        /// <summary>
        /// Centro is the zero member and so the default alignment.
        /// </summary>
        Centro,
        Izquierda,
        Derecha
    }

    /// <summary>Patrón de colocación de las piezas.</summary>
    public enum PatronColocacion
    {
        Hiladas,
        Diagonal45,
        Espiga45,
        EspigaDoble45,
        Espiga90,
        Celosia
    }

    /// <summary>Perfil de junta.</summary>
    public enum PerfilJunta { Enrasada, Concava, EnV, Rehundida, Inclinada }

    /// <summary>Perforación del ladrillo.</summary>
    public enum PerforacionLadrillo { Macizo, Vertical, Horizontal, Celdas }

    /// <summary>Tipo de junta.</summary>
    public enum TipoJunta { Asiento, Llaga, Interior }
    #endregion
}
