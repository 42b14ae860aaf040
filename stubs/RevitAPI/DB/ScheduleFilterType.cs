// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public enum ScheduleFilterType { Equal, NotEqual, GreaterThan, LessThan, Contains, NotContains, BeginsWith, NotBeginsWith, HasValue, HasNoValue }
}
