// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class ScheduleField
    {
        internal ScheduleField(SchedulableField schedulableField, ScheduleFieldId fieldId) { SchedulableField = schedulableField; FieldId = fieldId; }
        public SchedulableField SchedulableField { get; }
        public ScheduleFieldId FieldId { get; }
        public string ColumnHeading { get; set; } = string.Empty;
        public string GetName() => SchedulableField?.Name ?? ColumnHeading;
    }
}
