// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public enum MEPSystemClassification { UndefinedSystemClassification, DomesticColdWater, DomesticHotWater, Sanitary, Vent, SupplyAir, ReturnAir, ExhaustAir, FireProtectWet }
}
