// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public enum ViewFamily { Invalid = 101, ThreeDimensional = 102, Walkthrough, ImageView, Schedule, CostReport, QuantitySurvey, Sheet, Drafting, Legend, StructuralPlan, CeilingPlan, FloorPlan, Section, Elevation, Detail, AreaPlan, GraphicalColumnSchedule, PanelSchedule }
}
