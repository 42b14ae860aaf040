// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class HasNoValueFilterRule : FilterRule
    {
        public HasNoValueFilterRule(ElementId parameter) : base(parameter, "HasNoValue", null) { }
    }
}
