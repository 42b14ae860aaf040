/*
 * Segment kinds of a guide path: straight, ellipse or curve.
 */
using System.Windows.Media.Media3D;

namespace MelmeBex.Models.MuroCara
{
    /// <summary>
    /// Tipo de tramo de la trayectoria guía.
    /// </summary>
    public enum TipoTramo
    {
        Recta,
        Elipse,
        Curva
    }
}
