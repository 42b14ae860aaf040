// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class ViewPlan : View
    {
        private PlanViewRange _range = new PlanViewRange();
        public PlanViewRange GetViewRange() => _range;
        public void SetViewRange(PlanViewRange newViewRange) => _range = newViewRange;
        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId) => document.Add(new ViewPlan { TypeId = viewFamilyTypeId, GenLevel = document.GetElement(levelId) as Level, ViewType = TypeOf(document.GetElement(viewFamilyTypeId) as ViewFamilyType) });
        /// <summary>
        /// The area scheme argument is ignored and TypeId stays unset here; Revit builds the area
        /// plan for that scheme.
        /// </summary>
        public static ViewPlan CreateAreaPlan(Document document, ElementId areaSchemeId, ElementId levelId) => document.Add(new ViewPlan { GenLevel = document.GetElement(levelId) as Level, ViewType = ViewType.AreaPlan });
        private static ViewType TypeOf(ViewFamilyType type) =>
            type?.ViewFamily == ViewFamily.CeilingPlan ? ViewType.CeilingPlan
            : type?.ViewFamily == ViewFamily.StructuralPlan ? ViewType.EngineeringPlan
            : type?.ViewFamily == ViewFamily.AreaPlan ? ViewType.AreaPlan
            : ViewType.FloorPlan;
    }
}
