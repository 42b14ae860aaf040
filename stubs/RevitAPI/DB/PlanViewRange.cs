// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Planes never set here read back as offset 0 and InvalidElementId, whereas Revit's view range
    /// holds a level and an offset for each plane.
    /// </summary>
    public class PlanViewRange
    {
        public static readonly ElementId Current = new ElementId(-2L);
        public static readonly ElementId LevelBelow = new ElementId(-3L);
        public static readonly ElementId LevelAbove = new ElementId(-4L);
        public static readonly ElementId Unlimited = new ElementId(-5L);
        private readonly System.Collections.Generic.Dictionary<PlanViewPlane, double> _offsets = new System.Collections.Generic.Dictionary<PlanViewPlane, double>();
        private readonly System.Collections.Generic.Dictionary<PlanViewPlane, ElementId> _levels = new System.Collections.Generic.Dictionary<PlanViewPlane, ElementId>();
        public double GetOffset(PlanViewPlane planViewPlane) => _offsets.TryGetValue(planViewPlane, out var v) ? v : 0;
        public void SetOffset(PlanViewPlane planViewPlane, double offset) => _offsets[planViewPlane] = offset;
        public ElementId GetLevelId(PlanViewPlane planViewPlane) => _levels.TryGetValue(planViewPlane, out var v) ? v : ElementId.InvalidElementId;
        public void SetLevelId(PlanViewPlane planViewPlane, ElementId levelId) => _levels[planViewPlane] = levelId;
    }
}
