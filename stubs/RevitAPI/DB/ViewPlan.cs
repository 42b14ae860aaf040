// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class ViewPlan : View
    {
        private PlanViewRange _range = new PlanViewRange();
        public PlanViewRange GetViewRange() => _range;
        public void SetViewRange(PlanViewRange newViewRange) => _range = newViewRange;
        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId) => document.Add(new ViewPlan { TypeId = viewFamilyTypeId, GenLevel = document.GetElement(levelId) as Level, ViewType = ViewType.FloorPlan });
    }
}
