/*
 * Detail level a view template sets.
 */
namespace ContractDocuments
{
    public enum DetailLevelKind
    {
        Gruesa,
        Medio,
        Alto
    }
}
