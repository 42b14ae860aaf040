/*
 * Gates an interactive Revit pick so that only structural foundations, or framing family instances
 * typed as beam or unknown framing, can be chosen; every reference pick is refused.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace RalnoVan.Commands.Procesos;

/// <summary>
/// Selection filter ensuring the user only picks footings (Structural
/// Foundations) or beams (Structural Framing) when placing rebar on a
/// zapata or viga.
/// </summary>
public class FootingOrBeamFilter : ISelectionFilter
{
    public bool AllowElement(Element elem)
    {
        // A null element, or one without a category, is rejected before its id is read.
        if (elem?.Category == null) return false;
        long id = elem.Category.Id.IntegerValue;
        if (id == (long)BuiltInCategory.OST_StructuralFoundation) return true;
        if (id == (long)BuiltInCategory.OST_StructuralFraming)
        {
            // Framing that is not a family instance falls through to the final rejection.
            if (elem is FamilyInstance fi)
            {
                StructuralType st = fi.StructuralType;
                // Beam or unknown framing — accept either
                return st == StructuralType.Beam || st == StructuralType.UnknownFraming;
            }
        }
        return false;
    }

    public bool AllowReference(Reference reference, XYZ position) => false;
}
