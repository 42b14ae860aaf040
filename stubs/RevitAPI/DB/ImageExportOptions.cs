// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class ImageExportOptions
    {
        public ExportRange ExportRange { get; set; }
        public FitDirectionType FitDirection { get; set; }
        public ImageFileType HLRandWFViewsFileType { get; set; }
        public ImageFileType ShadowViewsFileType { get; set; }
        public ImageResolution ImageResolution { get; set; }
        public ZoomFitType ZoomType { get; set; }
        public int PixelSize { get; set; }
        public string FilePath { get; set; }
        private System.Collections.Generic.IList<ElementId> _views = new System.Collections.Generic.List<ElementId>();
        public void SetViewsAndSheets(System.Collections.Generic.IList<ElementId> viewsAndSheets) => _views = viewsAndSheets;
        public static string GetFileName(Document document, ElementId viewId) => viewId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
