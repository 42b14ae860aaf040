/*
 * Five pick filters for structural columns, all gated on the structural-columns category and all
 * refusing references, so only whole elements can be picked. Two of them split columns with a
 * case-insensitive substring test on the family name: a family counts as round when its name
 * contains one of three marker words. The rectangular filter is the complement of that test. The L
 * and T filters carry no shape test of their own and accept exactly what ColumnSelectionFilter
 * accepts.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI.Selection;

namespace RalnoVan.Helpers
{
    /// <summary>
    /// Selection filter for structural columns only.
    /// </summary>
    public class ColumnSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem)
            => elem.Category?.Id == new ElementId(BuiltInCategory.OST_StructuralColumns);

        public bool AllowReference(Reference reference, XYZ position) => false;
    }

    /// <summary>
    /// Selection filter for rectangular structural columns only.
    /// Excludes families whose name marks them as round/circular.
    /// </summary>
    public class RectangularColumnFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem)
        {
            // A null category gives a null id, which never equals the column category id, so such
            // elements fall through to the final return false.
            ElementId cat = elem.Category?.Id;

            // Accept structural columns (-2001330)
            if (cat == new ElementId(BuiltInCategory.OST_StructuralColumns))
            {
                // For structural columns, exclude circular/round families
                if (elem is FamilyInstance fi && fi.Symbol is FamilySymbol sym)
                {
                    // Upper-casing with the invariant culture makes the marker test
                    // case-insensitive in any locale; a family named "Col-Round 300" becomes
                    // "COL-ROUND 300" and matches.
                    string familyName = sym.FamilyName.ToUpperInvariant();
                    // This is a substring match, so a marker anywhere in the name excludes the
                    // column, including inside a longer word.
                    if (familyName.Contains("ROUND") || familyName.Contains("CIRCULAR") || familyName.Contains("REDOND"))
                        return false; // exclude round columns
                }
                // Columns that are not family instances, or have no symbol, cannot be tested by
                // name and are accepted as rectangular.
                return true; // include rectangular structural columns
            }

            return false; // exclude all other categories
        }

        public bool AllowReference(Reference reference, XYZ position) => false;
    }

    /// <summary>
    /// Selection filter for circular/round structural columns only.
    /// Excludes rectangular families.
    /// </summary>
    public class CircularColumnFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem)
        {
            ElementId cat = elem.Category?.Id;

            // Only allow structural columns (-2001330) that are circular/round
            if (cat == new ElementId(BuiltInCategory.OST_StructuralColumns))
            {
                if (elem is FamilyInstance fi && fi.Symbol is FamilySymbol sym)
                {
                    // It uses the same three markers as RectangularColumnFilter, so a column with
                    // a readable family symbol passes exactly one of the two shape filters.
                    string familyName = sym.FamilyName.ToUpperInvariant();
                    // INCLUDE circular/round families, EXCLUDE rectangular
                    return familyName.Contains("ROUND") || familyName.Contains("CIRCULAR") || familyName.Contains("REDOND");
                }
                // Unlike the rectangular filter, this filter rejects a column with no readable
                // family symbol, so such columns can be picked only through
                // RectangularColumnFilter.
                return false; // if no symbol info, exclude to be safe
            }

            return false; // exclude all other categories
        }

        public bool AllowReference(Reference reference, XYZ position) => false;
    }

    /// <summary>
    /// Selection filter for L-shaped columns (accepts any structural column).
    /// Used by comandoEstribosL to allow picking L-shaped columns.
    /// </summary>
    public class LColumnFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem)
        {
            ElementId cat = elem.Category?.Id;

            // Accept structural columns (-2001330)
            if (cat == new ElementId(BuiltInCategory.OST_StructuralColumns))
            {
                // No geometry or family name is inspected, so rectangular and round columns both
                // pass.
                return true; // Accept all structural columns - user will identify L-shaped via context
            }

            return false;
        }

        public bool AllowReference(Reference reference, XYZ position) => false;
    }

    /// <summary>
    /// Selection filter for T-shaped columns (accepts any structural column).
    /// Used by comandoEstribosT to allow picking T-shaped columns.
    /// </summary>
    public class TColumnFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem)
        {
            ElementId cat = elem.Category?.Id;

            // Accept structural columns (-2001330)
            if (cat == new ElementId(BuiltInCategory.OST_StructuralColumns))
            {
                // Uses the same acceptance rule as LColumnFilter.
                return true; // Accept all structural columns - user will identify T-shaped via context
            }

            return false;
        }

        public bool AllowReference(Reference reference, XYZ position) => false;
    }
}
