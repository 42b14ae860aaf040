// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class TableSectionData
    {
        private readonly System.Collections.Generic.Dictionary<(int, int), string> _texts = new System.Collections.Generic.Dictionary<(int, int), string>();
        public int NumberOfRows { get; private set; }
        public int NumberOfColumns { get; private set; }
        public int FirstRowNumber => 0;
        public int LastRowNumber => NumberOfRows - 1;
        public int FirstColumnNumber => 0;
        public int LastColumnNumber => NumberOfColumns - 1;
        /// <summary>
        /// Only the count grows; stored cell texts keep their row keys, unlike Revit, where rows
        /// below the index move down.
        /// </summary>
        public void InsertRow(int index) => NumberOfRows++;
        public bool CanInsertColumn(int index) => index >= 0 && index <= NumberOfColumns;
        public void InsertColumn(int index) => NumberOfColumns++;
        public void SetCellText(int row, int column, string text) { _texts[(row, column)] = text; }
        public string GetCellText(int row, int column) => _texts.TryGetValue((row, column), out var t) ? t : string.Empty;
        public void SetCellStyle(int row, int column, TableCellStyle style) { }
        public void SetCellStyle(TableCellStyle style) { }
        public void MergeCells(TableMergedCell mergedCell) { }
        public void SetRowHeight(int row, double height) { }
        public void SetColumnWidth(int column, double width) { }
        public void InsertImage(int row, int column, ElementId imageTypeId) { }
    }
}
