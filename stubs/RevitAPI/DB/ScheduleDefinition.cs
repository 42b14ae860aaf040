// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class ScheduleDefinition
    {
        private readonly System.Collections.Generic.List<ScheduleField> _fields = new System.Collections.Generic.List<ScheduleField>();
        /// <summary>Stand-in: the host offers the category's fields; none here.</summary>
        public System.Collections.Generic.IList<SchedulableField> GetSchedulableFields() => new System.Collections.Generic.List<SchedulableField>();
        public ScheduleField AddField(SchedulableField schedulableField) { var f = new ScheduleField(schedulableField, new ScheduleFieldId(_fields.Count)); _fields.Add(f); return f; }
        public void AddFilter(ScheduleFilter filter) { }
        public void AddSortGroupField(ScheduleSortGroupField sortGroupField) { }
        public int GetFieldCount() => _fields.Count;
        public bool ShowHeaders { get; set; } = true;
        public bool IsItemized { get; set; } = true;
        public ElementId CategoryId { get; set; } = ElementId.InvalidElementId;
        public ScheduleField GetField(int index) => _fields[index];
    }
}
