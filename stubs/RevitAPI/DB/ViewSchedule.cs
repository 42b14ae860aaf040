// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class ViewSchedule : View
    {
        public ScheduleDefinition Definition { get; } = new ScheduleDefinition();
        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId) => document.Add(new ViewSchedule { ViewType = ViewType.Schedule });
    }
}
