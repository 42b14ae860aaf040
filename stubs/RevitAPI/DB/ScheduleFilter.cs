// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// No constructor takes an int, unlike Revit's, so IsIntegerValue never holds, and ElementId
    /// values fail every Is check.
    /// </summary>
    public class ScheduleFilter
    {
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType) { FieldId = fieldId; FilterType = filterType; }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, string value) : this(fieldId, filterType) { Value = value; }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, double value) : this(fieldId, filterType) { Value = value; }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, ElementId value) : this(fieldId, filterType) { Value = value; }
        public ScheduleFieldId FieldId { get; }
        public ScheduleFilterType FilterType { get; }
        public object Value { get; }
        public bool IsStringValue => Value is string;
        public bool IsIntegerValue => Value is int;
        public bool IsDoubleValue => Value is double;
        public string GetStringValue() => Value as string;
        public int GetIntegerValue() => Value is int i ? i : 0;
        public double GetDoubleValue() => Value is double d ? d : 0;
    }
}
