/*
 * Visual style a view template sets.
 */
namespace MelmeBex.Models.ViewTemplates
{
    public enum DisplayStyleKind
    {
        LineasOcultas,
        SombreadoConBordes
    }
}
