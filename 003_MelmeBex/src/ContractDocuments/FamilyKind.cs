/*
 * Kind of view a template is applied to.
 */
namespace ContractDocuments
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
