// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public enum ImageResolution { DPI_150, DPI_300, DPI_600 }
}
