// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class PDFExportOptions
    {
        public string FileName { get; set; } = string.Empty;
        public bool Combine { get; set; }
        public bool AlwaysUseRaster { get; set; }
        public ColorDepthType ColorDepth { get; set; } = ColorDepthType.Color;
        public PDFExportQualityType ExportQuality { get; set; } = PDFExportQualityType.DPI300;
        public bool HideCropBoundaries { get; set; }
        public bool HideReferencePlane { get; set; }
        public bool HideScopeBoxes { get; set; }
        public bool HideUnreferencedViewTags { get; set; }
        public bool MaskCoincidentLines { get; set; }
        public RasterQualityType RasterQuality { get; set; } = RasterQualityType.High;
        public bool ReplaceHalftoneWithThinLines { get; set; }
        public bool StopOnError { get; set; }
        public bool ViewLinksInBlue { get; set; }
        public ZoomType ZoomType { get; set; } = ZoomType.Zoom;
        public int ZoomPercentage { get; set; } = 100;
        public ExportPaperFormat PaperFormat { get; set; } = ExportPaperFormat.Default;
        public PageOrientationType PaperOrientation { get; set; } = PageOrientationType.Auto;
    }
}
