// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public enum PDFExportQualityType { DPI72, DPI144, DPI300, DPI600, DPI1200, DPI2400, DPI4000 }
}
