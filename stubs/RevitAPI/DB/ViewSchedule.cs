// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class ViewSchedule : View
    {
        public ScheduleDefinition Definition { get; } = new ScheduleDefinition();
        private readonly TableData _tableData = new TableData();
        public bool IsTitleblockRevisionSchedule { get; set; }
        public TableData GetTableData() => _tableData;
        /// <summary>Stand-in: the host fills the cells; the text set on the section is read back.</summary>
        public string GetCellText(SectionType sectionType, int row, int column) => _tableData.GetSectionData(sectionType).GetCellText(row, column);
        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId) => document.Add(new ViewSchedule { ViewType = ViewType.Schedule });
        /// <summary>Stand-in: exporting is the host's work; nothing is written.</summary>
        public void Export(string folder, string name, ViewScheduleExportOptions options) { }
    }
}
