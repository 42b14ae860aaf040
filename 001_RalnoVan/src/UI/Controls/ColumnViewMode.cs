/*
 * Projection of ColumnViewCanvas. The view combos cast their selected index to this enum, so the
 * order follows their lists: front, right, back, left, plan, isometric.
 */
namespace RalnoVan.UI.Controls
{
    public enum ColumnViewMode
    {
        Front,
        Right,
        Back,
        Left,
        Plan,
        Iso
    }
}
