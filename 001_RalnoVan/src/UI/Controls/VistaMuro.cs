/*
 * View drawn by MuroContencionCanvas: the wall's cross-section, its elevation or a 3D view.
 */
namespace RalnoVan.UI.Controls
{
    public enum VistaMuro
    {
        Seccion,
        Alzado,
        TresD
    }
}
