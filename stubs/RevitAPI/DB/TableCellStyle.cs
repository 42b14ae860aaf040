// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class TableCellStyle
    {
        private TableCellStyleOverrideOptions _options = new TableCellStyleOverrideOptions();
        public Color BackgroundColor { get; set; }
        public Color TextColor { get; set; }
        public double TextSize { get; set; }
        public bool IsFontBold { get; set; }
        public string FontName { get; set; } = string.Empty;
        public HorizontalAlignmentStyle FontHorizontalAlignment { get; set; }
        public ElementId BorderTopLineStyle { get; set; } = ElementId.InvalidElementId;
        public ElementId BorderBottomLineStyle { get; set; } = ElementId.InvalidElementId;
        public ElementId BorderLeftLineStyle { get; set; } = ElementId.InvalidElementId;
        public ElementId BorderRightLineStyle { get; set; } = ElementId.InvalidElementId;
        public void SetCellStyleOverrideOptions(TableCellStyleOverrideOptions options) => _options = options;
        public TableCellStyleOverrideOptions GetCellStyleOverrideOptions() => _options;
    }
}
