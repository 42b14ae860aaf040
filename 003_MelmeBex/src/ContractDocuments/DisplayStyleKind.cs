/*
 * Visual style a view template sets.
 */
namespace ContractDocuments
{
    public enum DisplayStyleKind
    {
        LineasOcultas,
        SombreadoConBordes
    }
}
