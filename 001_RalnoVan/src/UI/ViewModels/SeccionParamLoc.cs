/*
 * Section shown by the live location panel: the element's location, its parameters, its budget
 * item, or the quality checks. The panel opens on the location.
 */
namespace RalnoVan.UI.ViewModels
{
    public enum SeccionParamLoc
    {
        Ubicacion,
        Parametros,
        Partida,
        QA
    }
}
