/*
 * Shared first step of the CAD-to-model commands: the user picks the imported or linked CAD
 * drawing the window will read. Esc raises the host's cancellation, which the commands catch.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RalnoVan.Localization;

namespace RalnoVan.Commands.AutoCADToRevit
{
    internal static class CADCommandHelper
    {
        /// <summary>The picked CAD drawing; null when the pick gives no CAD instance.</summary>
        public static ImportInstance? PickCADImport(UIDocument uidoc)
        {
            Reference picked = uidoc.Selection.PickObject(ObjectType.Element, new FiltroCad(), Lang.Get("Sel_CadImport"));
            return picked == null ? null : uidoc.Document.GetElement(picked) as ImportInstance;
        }

        private sealed class FiltroCad : ISelectionFilter
        {
            public bool AllowElement(Element elem) => elem is ImportInstance;
            public bool AllowReference(Reference reference, XYZ position) => false;
        }
    }
}
