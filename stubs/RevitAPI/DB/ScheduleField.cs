// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Built by ScheduleDefinition.AddField with its id; the name, parameter id and field type are
    /// read through from the schedulable field.
    /// </summary>
    public class ScheduleField
    {
        internal ScheduleField(SchedulableField schedulableField, ScheduleFieldId fieldId) { SchedulableField = schedulableField; FieldId = fieldId; }
        public SchedulableField SchedulableField { get; }
        public ScheduleFieldId FieldId { get; }
        public string ColumnHeading { get; set; } = string.Empty;
        public string GetName() => SchedulableField?.Name ?? ColumnHeading;
        public bool IsHidden { get; set; }
        public ScheduleHorizontalAlignment HorizontalAlignment { get; set; }
        public ScheduleFieldDisplayType DisplayType { get; set; }
        public double GridColumnWidth { get; set; }
        public ElementId ParameterId => SchedulableField?.ParameterId ?? ElementId.InvalidElementId;
        public ScheduleFieldType FieldType => SchedulableField?.FieldType ?? ScheduleFieldType.Instance;
        /// <summary>Stand-in: the host knows each parameter's spec; none here.</summary>
        public ForgeTypeId GetSpecTypeId() => new ForgeTypeId(string.Empty);
        public FormatOptions FormatOptions { get; private set; }
        public void SetFormatOptions(FormatOptions formatOptions) { FormatOptions = formatOptions; }
    }
}
