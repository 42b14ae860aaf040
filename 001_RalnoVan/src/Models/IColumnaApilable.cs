/*
 * IColumnaApilable exposes a read-only MainBarType, a settable IsTopColumn flag, a bar bottom
 * offset in feet and the OlvidarSeccionManual action.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RalnoVan.Helpers;
using RalnoVan.Services;

#nullable enable
namespace RalnoVan.Models
{
    public interface IColumnaApilable
    {
        string MainBarType { get; }
        bool IsTopColumn { get; set; }
        double BarBottomOffsetFt { get; set; }
        void OlvidarSeccionManual();
    }
}
