/*
 * Kind of view a template is applied to.
 */
namespace MelmeBex.Models.ViewTemplates
{
    public enum FamilyKind
    {
        Planta,
        PlantaEstructural,
        CieloRaso,
        Muro,
        Cubierta,
        Corte,
        Elevacion,
        Vista3D,
        Plano
    }
}
