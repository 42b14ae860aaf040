/*
 * The direction in which a view or viewport is split.
 */
namespace ViewTemplateDefaults
{
    public enum SplitOrientation
    {
        Horizontal,
        Vertical
    }
}
