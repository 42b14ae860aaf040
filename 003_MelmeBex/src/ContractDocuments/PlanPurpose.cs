/*
 * Which plan a view template serves (the template's key in the catalogue); one member per template the catalogue builds.
 */
namespace ContractDocuments
{
    public enum PlanPurpose
    {
        ArqPlanta,
        ArqCieloRaso,
        ArqCorte,
        ArqElevacion,
        Arq3D,
        EstCimentacion,
        EstLosas,
        EstCorte,
        Est3D,
        IeAlumbrado,
        IeTomacorrientes,
        IeComunicaciones,
        IsAgua,
        IsDesague,
        IsIsometrico,
        MecClimatizacion
    }
}
