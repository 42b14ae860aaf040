// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class TableData
    {
        private readonly System.Collections.Generic.Dictionary<SectionType, TableSectionData> _sections = new System.Collections.Generic.Dictionary<SectionType, TableSectionData>();
        public TableSectionData GetSectionData(SectionType sectionType)
        {
            if (!_sections.TryGetValue(sectionType, out var s)) _sections[sectionType] = s = new TableSectionData();
            return s;
        }
    }
}
