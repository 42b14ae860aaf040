/*
 * View drawn by MuroContencionCanvas: the wall's cross-section, its elevation, a 3D view, or the
 * exploded 3D view of its bar groups.
 */
namespace RalnoVan.UI.Controls
{
    public enum VistaMuro
    {
        Seccion,
        Alzado,
        TresD,
        Polvorin
    }
}
