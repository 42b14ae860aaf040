// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public enum ViewType
    {
        Undefined = 0,
        FloorPlan = 1,
        CeilingPlan = 2,
        Elevation = 3,
        ThreeD = 4,
        Walkthrough = 124,
        DraftingView = 10,
        Legend = 11,
        Schedule = 5,
        DrawingSheet = 6,
        ProjectBrowser = 7,
        Report = 8,
        Section = 117,
        SystemBrowser = 124,
        Internal = 214,
        EngineeringPlan = 115,
        AreaPlan = 116,
        Detail = 118,
    }
}
