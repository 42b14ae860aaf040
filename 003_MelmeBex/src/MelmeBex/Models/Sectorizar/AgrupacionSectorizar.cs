/*
 * The scope of the elements to sectorize (active view, selection or whole model) and the key by
 * which those elements are grouped.
 */
namespace MelmeBex.Models.Sectorizar
{
    /// <summary>
    /// Ambito de los elementos a sectorizar: vista activa, seleccion o modelo completo.
    /// </summary>
    public enum AmbitoSectorizar
    {
        Vista,
        Seleccion,
        Modelo
    }

    /// <summary>
    /// Modo de agrupacion de los elementos del modelo.
    /// </summary>
    public enum ModoAgrupacion
    {
        Tipo,
        Categoria,
        Nivel,
        Sector,
        Fase,
        Subproyecto,
        Parametro
    }
}
