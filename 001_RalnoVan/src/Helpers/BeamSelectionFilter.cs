/*
 * Pick filters for linear structural members and strip footings, each judging an element by
 * category, structural type and the slope of its location line. Slope is the absolute Z share of
 * the straight segment between the curve's end points, so it ignores curvature and which end comes
 * first. The level filters reject members with more than 30% vertical share, while the inclined
 * filter rejects only nearly vertical ones. Strip footings are recognised by the aspect ratio of
 * their plan bounding box rather than by their geometry.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI.Selection;

namespace RalnoVan.Helpers
{
    /// <summary>
    /// Selection filter for structural beams only.
    /// Used by comandoEstribosBeam.
    /// Filters out slanted beams.
    /// </summary>
    public class BeamSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem)
        {
            if (elem?.Category == null) return false;
            if (elem.Category.Id != new ElementId(BuiltInCategory.OST_StructuralFraming))
                return false;

            // Accept only Beam or UnknownFraming structural types
            if (elem is FamilyInstance fi)
            {
                // Framing that is not a family instance skips this check and goes straight to the
                // slope test.
                StructuralType st = fi.StructuralType;
                if (st != StructuralType.Beam && st != StructuralType.UnknownFraming)
                    return false; // Exclude Brace, Footing, Column, etc.
            }

            // Exclude slanted beams by Z-component of the location line
            if (elem.Location is LocationCurve lc)
            {
                XYZ diff = lc.Curve.GetEndPoint(1) - lc.Curve.GetEndPoint(0);
                double len = diff.GetLength();
                // A zero-length curve would divide by zero below, so degenerate members are
                // rejected.
                if (len < 1e-6) return false;
                // zFrac is the sine of the angle to the horizontal, and 0.3 is about 17.5 degrees.
                // A beam running 10 ft and rising 2 ft gives 0.196 and passes; one rising 4 ft
                // gives 0.371 and is rejected.
                double zFrac = Math.Abs(diff.Z / len);
                if (zFrac > 0.3)
                    return false;
            }
            else
            {
                return false; // No location → can't determine slope
            }

            return true;
        }

        public bool AllowReference(Reference reference, XYZ position) => false;
    }

    /// <summary>
    /// Selection filter for foundation beams (structural framing or structural foundation elements with a straight location line).
    /// Used by comandoEstribosFoundationBeams.
    /// Excludes slanted beams.
    /// </summary>
    public class FoundationBeamSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem)
        {
            // Family instance with a straight location line
            if (!(elem is FamilyInstance fi) || !(fi.Location is LocationCurve lc) || !(lc.Curve is Line)) return false;

            // An element with no category maps to 0, which matches neither accepted category.
            long cat = fi.Category?.Id?.Value ?? 0L;
            bool isBeam = (cat == (long)BuiltInCategory.OST_StructuralFraming) ||
                          (cat == (long)BuiltInCategory.OST_StructuralFoundation);
            if (!isBeam) return false;

            // Exclude slanted beams
            XYZ diff = ((Line)lc.Curve).GetEndPoint(1) - ((Line)lc.Curve).GetEndPoint(0);
            double len = diff.GetLength();
            if (len <= 1e-6) return false;

            double zFrac = Math.Abs(diff.Z / len);
            // Only the Z share is tested, so a horizontal member passes in any plan orientation.
            if (zFrac > 0.3) // Same threshold as BeamSelectionFilter
                return false;

            return true;
        }

        public bool AllowReference(Reference reference, XYZ position) => false;
    }

    /// <summary>
    /// Selection filter for framing members, excluding near-vertical ones (|dir.Z| > 0.98).
    /// Used by comandoEstribosInclinados.
    /// </summary>
    public class InclinedBeamSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem)
        {
            if (elem?.Category == null) return false;
            if (elem.Category.Id != new ElementId(BuiltInCategory.OST_StructuralFraming))
                return false;

            // Check StructuralType
            if (elem is FamilyInstance fi)
            {
                StructuralType st = fi.StructuralType;
                // Braces are accepted here, unlike in BeamSelectionFilter.
                if (st != StructuralType.Beam && st != StructuralType.Brace && st != StructuralType.UnknownFraming)
                    return false;
            }

            // Check slope: EXCLUDE near-vertical members (dir.Z > 0.98)
            if (!(elem.Location is LocationCurve lc))
                return false;

            XYZ dir = lc.Curve.GetEndPoint(1) - lc.Curve.GetEndPoint(0);
            double len = dir.GetLength();
            if (len < 1e-6) return false;

            double zFrac = Math.Abs(dir.Z / len);
            // A zFrac of 0.98 is about 78.5 degrees from horizontal. A member rising 10 ft over 1
            // ft of run gives 0.995 and is rejected; one rising 4 ft over 1 ft gives 0.970 and
            // passes.
            if (zFrac > 0.98)
                return false; // Exclude near-vertical members

            return true;
        }

        public bool AllowReference(Reference reference, XYZ position) => false;
    }

    /// <summary>
    /// Selection filter for structural foundation elements that look like wall/strip footings.
    /// </summary>
    public class StripFootingSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem)
        {
            if (elem == null) return false;
            // Wall foundations are accepted by type, before any category or shape test.
            if (elem is Autodesk.Revit.DB.WallFoundation) return true;
            if (elem.Category?.Id != new ElementId(BuiltInCategory.OST_StructuralFoundation)) return false;

            // Passing null asks for the model bounding box rather than the box in a particular
            // view.
            var bb = elem.get_BoundingBox(null);
            if (bb == null) return false;

            double dx = Math.Abs(bb.Max.X - bb.Min.X);
            double dy = Math.Abs(bb.Max.Y - bb.Min.Y);
            double longSpan = Math.Max(dx, dy);
            double shortSpan = Math.Min(dx, dy);
            // Only plan extents count. A 12 ft by 3 ft footing has a ratio of 4 and passes; a 6 ft
            // by 3 ft pad has a ratio of 2 and is rejected. A zero short side fails the first
            // test, which also prevents division by zero.
            return shortSpan > 1e-6 && (longSpan / shortSpan) >= 3.0;
        }

        public bool AllowReference(Reference reference, XYZ position) => false;
    }
}
