/*
 * Selection filter that accepts topography surfaces outright, and any other element only when its
 * category id, read as a long, is the toposolid or floors category; every reference pick is
 * refused, so only whole elements can be chosen.
 */
using Annotations;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI.Selection;

namespace RevitServices;

/// <summary>Deja elegir solo terrenos: superficies topográficas, toposólidos y suelos.</summary>
public sealed class TopoFloorSelectionFilter : ISelectionFilter
{
    public bool AllowElement(Element e)
    {
        if (e is TopographySurface) return true;
        if (e.Category == null) return false;
        var categoria = ModelExtensions.ElementIdToLong(e.Category.Id);
        return categoria == (long)BuiltInCategory.OST_Toposolid || categoria == (long)BuiltInCategory.OST_Floors;
    }

    public bool AllowReference(Reference r, XYZ p) => false;
}
