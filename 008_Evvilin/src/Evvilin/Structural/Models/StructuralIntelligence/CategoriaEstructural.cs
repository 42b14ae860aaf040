/*
 * Lists the structural element categories, with fallbacks for generic and unrecognized elements.
 */
namespace Evvilin.Structural.Models.StructuralIntelligence
{
    public enum CategoriaEstructural
    {
        Viga, Columna, Zapata, Muro, Losa, Armadura, ModeloGenerico, Desconocido
    }
}
