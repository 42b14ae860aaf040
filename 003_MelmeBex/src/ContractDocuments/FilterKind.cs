/*
 * Kind of filter row a view template carries; Sistema rows also name their pipe system.
 */
namespace ContractDocuments
{
    public enum FilterKind
    {
        MurosEstructurales,
        MurosNoEstructurales,
        SuelosNoEstructurales,
        AcabadosEvvilin,
        Sistema
    }
}
