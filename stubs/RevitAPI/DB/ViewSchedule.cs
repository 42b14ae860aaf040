// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class ViewSchedule : View
    {
        public ScheduleDefinition Definition { get; } = new ScheduleDefinition();
        private readonly TableData _tableData = new TableData();
        public bool IsTitleblockRevisionSchedule { get; set; }
        private System.Collections.Generic.List<ElementId> _nonControlled = new System.Collections.Generic.List<ElementId>();
        /// <summary>Stand-in: the host lists a template's parameters; none here.</summary>
        public System.Collections.Generic.IList<ElementId> GetTemplateParameterIds() => new System.Collections.Generic.List<ElementId>();
        public System.Collections.Generic.IList<ElementId> GetNonControlledTemplateParameterIds() => new System.Collections.Generic.List<ElementId>(_nonControlled);
        public void SetNonControlledTemplateParameterIds(System.Collections.Generic.ICollection<ElementId> ids) { _nonControlled = new System.Collections.Generic.List<ElementId>(ids); }
        public void ApplyViewTemplateParameters(View template) { }
        public static bool IsValidCategoryForSchedule(ElementId categoryId) => categoryId != null && categoryId != ElementId.InvalidElementId;
        public TableData GetTableData() => _tableData;
        /// <summary>Stand-in: the host fills the cells; the text set on the section is read back.</summary>
        public string GetCellText(SectionType sectionType, int row, int column) => _tableData.GetSectionData(sectionType).GetCellText(row, column);
        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId) => document.Add(new ViewSchedule { ViewType = ViewType.Schedule });
        /// <summary>Stand-in: exporting is the host's work; nothing is written.</summary>
        public void Export(string folder, string name, ViewScheduleExportOptions options) { }
        public bool IsInternalKeynoteSchedule { get; set; }
    }
}
