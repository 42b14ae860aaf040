/*
 * Kind of filter row a view template carries; Sistema rows also name their pipe system.
 */
namespace MelmeBex.Models.ViewTemplates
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
