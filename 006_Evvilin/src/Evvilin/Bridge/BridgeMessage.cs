/*
 * Lists the applications known to the bridge bus and the standard verbs its messages carry;
 * Unknown comes first, so it is the default BridgeApp value.
 */
namespace Evvilin.Bridge
{
    /// <summary>
    /// Aplicaciones conocidas por el bus.
    /// </summary>
    public enum BridgeApp
    {
        Unknown,
        Revit,
        ETABS,
        SAP2000,
        Navisworks,
        Excel
    }

    /// <summary>
    /// Verbos estandar del proyecto.
    /// </summary>
    public enum BridgeVerb
    {
        Ping,
        PushAll,
        SyncNow,
        EnableLiveSync,
        DisableLiveSync,
        ImportResults,
        ExportCoordination,
        ApplyMetrado,

        /// <summary>
        /// Seleccionar elementos en el modelo destino (p.ej. una partida
        /// del metrado).
        /// </summary>
        SelectElements
    }
}
