// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public enum PartType
    {
        Undefined = 0,
        Normal = 1,
        DuctMounted = 2,
        Elbow = 5,
        Tee = 6,
        Cross = 7,
        Transition = 8,
        Union = 9,
        Cap = 11,
        TapPerpendicular = 12,
        TapAdjustable = 13,
        Offset = 14,
        MultiPort = 15,
        SpudPerpendicular = 17,
        SpudAdjustable = 18,
        Damper = 19,
        Wye = 20,
        LateralTee = 21,
        ValveNormal = 27,
        ValveBreaksInto = 28,
        PipeFlange = 30,
    }
}
