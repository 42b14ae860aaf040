/*
 * How a view is split into two on its sheet: side by side or one above the other.
 */
namespace ViewTemplateDefaults
{
    public enum SplitOrientation { Horizontal, Vertical }
}
