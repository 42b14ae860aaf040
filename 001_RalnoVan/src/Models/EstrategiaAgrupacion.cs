/*
 * How the quantity groups are partitioned before each gets its budget item: by category alone, by
 * category and material, or by category and type.
 */
namespace RalnoVan.Models
{
    public enum EstrategiaAgrupacion
    {
        PorCategoria,
        PorCategoriaYMaterial,
        PorCategoriaYTipo
    }
}
