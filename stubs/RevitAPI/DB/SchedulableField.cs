// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class SchedulableField
    {
        public string Name { get; set; } = string.Empty;
        public ElementId ParameterId { get; set; } = ElementId.InvalidElementId;
        public ScheduleFieldType FieldType { get; set; } = ScheduleFieldType.Instance;
        public string GetName(Document document) => Name;
    }
}
