/*
 * Detail level a view template sets.
 */
namespace MelmeBex.Models.ViewTemplates
{
    public enum DetailLevelKind
    {
        Gruesa,
        Medio,
        Alto
    }
}
