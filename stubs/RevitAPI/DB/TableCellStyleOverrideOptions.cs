// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class TableCellStyleOverrideOptions
    {
        public bool BackgroundColor { get; set; }
        public bool FontColor { get; set; }
        public bool Bold { get; set; }
        public bool FontSize { get; set; }
        public bool HorizontalAlignment { get; set; }
        public bool Font { get; set; }
        public bool BorderTopLineStyle { get; set; }
        public bool BorderBottomLineStyle { get; set; }
        public bool BorderLeftLineStyle { get; set; }
        public bool BorderRightLineStyle { get; set; }
    }
}
