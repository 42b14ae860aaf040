/*
 * Names the outside applications a bridge message can target and the actions it can request, each
 * with a fixed integer value.
 */
namespace Evvilin.Bridge
{
    public enum BridgeApp
    {
        Unknown = 0,
        Revit = 1,
        ETABS = 2,
        SAP2000 = 3,
        Navisworks = 4,
        Excel = 5,
    }

    public enum BridgeVerb
    {
        Ping = 0,
        PushAll = 1,
        SyncNow = 2,
        EnableLiveSync = 3,
        DisableLiveSync = 4,
        ImportResults = 5,
        ExportCoordination = 6,
        ApplyMetrado = 7,
        SelectElements = 8,
    }
}
