// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Keeps added fields in a list and numbers each id by its position. AddFilter and
    /// AddSortGroupField drop their argument, unlike Revit, which stores it, so the filter and sort
    /// counts stay zero.
    /// </summary>
    public class ScheduleDefinition
    {
        private readonly System.Collections.Generic.List<ScheduleField> _fields = new System.Collections.Generic.List<ScheduleField>();
        /// <summary>Stand-in: the host offers the category's fields; none here.</summary>
        public System.Collections.Generic.IList<SchedulableField> GetSchedulableFields() => new System.Collections.Generic.List<SchedulableField>();
        public ScheduleField AddField(SchedulableField schedulableField) { var f = new ScheduleField(schedulableField, new ScheduleFieldId(_fields.Count)); _fields.Add(f); return f; }
        public void AddFilter(ScheduleFilter filter) { }
        public void AddSortGroupField(ScheduleSortGroupField sortGroupField) { }
        public int GetFieldCount() => _fields.Count;
        public ScheduleField AddField(ScheduleFieldType fieldType) => AddField(new SchedulableField { FieldType = fieldType });
        public System.Collections.Generic.IList<ScheduleFieldId> GetFieldOrder() => _fields.ConvertAll(f => f.FieldId);
        public ScheduleField GetField(ScheduleFieldId fieldId) => _fields.Find(f => f.FieldId.IntegerValue == fieldId.IntegerValue) ?? throw new System.ArgumentException(nameof(fieldId));
        public ElementId CategoryId { get; set; } = ElementId.InvalidElementId;
        public ScheduleField GetField(int index) => _fields[index];
        public bool ShowTitle { get; set; } = true;
        public bool ShowGrandTotal { get; set; }
        public bool ShowGrandTotalTitle { get; set; }
        public string GrandTotalTitle { get; set; } = string.Empty;
        public bool IsItemized { get; set; } = true;
        public bool ShowHeaders { get; set; } = true;
        private readonly System.Collections.Generic.List<ScheduleFilter> _filtros = new System.Collections.Generic.List<ScheduleFilter>();
        private readonly System.Collections.Generic.List<ScheduleSortGroupField> _orden = new System.Collections.Generic.List<ScheduleSortGroupField>();
        public int GetFilterCount() => _filtros.Count;
        public ScheduleFilter GetFilter(int index) => _filtros[index];
        public int GetSortGroupFieldCount() => _orden.Count;
        public ScheduleSortGroupField GetSortGroupField(int index) => _orden[index];
        public bool ShowGrandTotalCount { get; set; }
    }
}
