/*
 * Pick filters for rebar, rebar hosts, and supports or terrain that may sit in linked models. Most
 * test only the element's built-in category, while one asks the Revit rebar API whether an element
 * can host rebar. The two linked-model filters admit any link instance in AllowElement so the pick
 * can enter it. AllowReference then resolves the element inside the linked document and applies
 * the same category test used for local elements.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI.Selection;

namespace RalnoVan.Helpers
{
    /// <summary>
    /// Selection filter that allows only Rebar elements (OST_Rebar).
    /// </summary>
    public class RebarSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem) => elem.Category?.Id == new ElementId(BuiltInCategory.OST_Rebar);
        public bool AllowReference(Reference reference, XYZ position) => false;
    }

    /// <summary>
    /// Selection filter that accepts structural columns, framing, foundations, floors, walls, or rebar elements.
    /// </summary>
    public class StructuralOrRebarFilter : ISelectionFilter
    {
        /// <summary>
        /// The set is static and shared by all instances, and a HashSet gives a constant-time
        /// membership test for each hovered element.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<BuiltInCategory> _cats = new()
        {
            BuiltInCategory.OST_StructuralColumns,
            BuiltInCategory.OST_StructuralFraming,
            BuiltInCategory.OST_StructuralFoundation,
            BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_Walls,
            BuiltInCategory.OST_Rebar
        };

        public bool AllowElement(Element elem)
        {
            if (elem.Category == null) return false;
            // The category id value is cast to the enum, so categories that are not built-in match
            // no member of the set and are rejected.
            var catId = (BuiltInCategory)elem.Category.Id.Value;
            return _cats.Contains(catId);
        }
        public bool AllowReference(Reference reference, XYZ position) => false;
    }

    /// <summary>
    /// Allows picking faces of host elements that can receive rebar (columns, framing, foundations, walls). Rejects Rebar.
    /// </summary>
    public class TopFaceSelectionFilter : ISelectionFilter
    {
        private readonly Document _doc;
        public TopFaceSelectionFilter(Document doc) => _doc = doc;

        public bool AllowElement(Element elem)
        {
            if (elem?.Category == null) return false;
            var id = elem.Category.Id;
            return id == new ElementId(BuiltInCategory.OST_StructuralColumns)   ||
                   id == new ElementId(BuiltInCategory.OST_StructuralFraming)   ||
                   id == new ElementId(BuiltInCategory.OST_StructuralFoundation) ||
                   id == new ElementId(BuiltInCategory.OST_Walls);
        }

        /// <summary>Any face of an allowed host may be picked as its top face.</summary>
        public bool AllowReference(Reference reference, XYZ position) => true;
    }

    /// <summary>
    /// Allows picking host elements valid for attached slab rebar.
    /// </summary>
    public class RebarHostSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem)
        {
            if (elem == null) return false;
            try
            {
                // An element passes whenever the API returns host data for it, whatever its
                // category.
                return RebarHostData.GetRebarHostData(elem) != null;
            }
            catch
            {
                // Any exception from the host query is treated as "not a host", so hovering over
                // an unusual element does not interrupt the pick.
                return false;
            }
        }

        public bool AllowReference(Reference reference, XYZ position) => false;
    }

    /// <summary>
    /// Allows structural stair hosts for attached stirrup creation.
    /// </summary>
    public class StairHostSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem) =>
            elem?.Category != null && elem.Category.Id == new ElementId(BuiltInCategory.OST_Stairs);

        public bool AllowReference(Reference reference, XYZ position) => false;
    }

    /// <summary>
    /// Allows structural ramp hosts for attached stirrup creation.
    /// </summary>
    public class RampSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem) =>
            elem?.Category != null && elem.Category.Id == new ElementId(BuiltInCategory.OST_Ramps);

        public bool AllowReference(Reference reference, XYZ position) => false;
    }

    /// <summary>
    /// Allows structural supports in the active model or in loaded RVT links.
    /// For linked elements, AllowReference receives a Reference with LinkedElementId.
    /// </summary>
    public class NaveSupportSelectionFilter : ISelectionFilter
    {
        private readonly Document _doc;
        public NaveSupportSelectionFilter(Document doc) => _doc = doc;

        /// <summary>
        /// Returns false for a null element or a missing category, so AllowReference can pass the
        /// result of a linked-document lookup straight in.
        /// </summary>
        public static bool IsSupportCategory(Element elem)
        {
            ElementId catId = elem?.Category?.Id;
            if (catId == null) return false;
            long id = catId.Value;
            return id == (long)BuiltInCategory.OST_StructuralColumns ||
                   id == (long)BuiltInCategory.OST_StructuralFoundation;
        }

        public bool AllowElement(Element elem)
        {
            // Every link instance is admitted at element level; whether the element inside it
            // qualifies is decided per reference in AllowReference.
            if (elem is RevitLinkInstance) return true;
            return IsSupportCategory(elem);
        }

        public bool AllowReference(Reference reference, XYZ position)
        {
            // A reference to a local element carries an invalid linked id and fails here; only
            // references into a link are judged by this method.
            if (reference == null || reference.LinkedElementId == ElementId.InvalidElementId) return false;

            // The reference's ElementId is the link instance in the active document, while its
            // LinkedElementId indexes into the linked document.
            RevitLinkInstance link = _doc.GetElement(reference.ElementId) as RevitLinkInstance;
            if (link == null) return false;

            Document linkedDoc = link.GetLinkDocument();
            // An unloaded link returns no document, so nothing inside it can be picked.
            return linkedDoc != null && IsSupportCategory(linkedDoc.GetElement(reference.LinkedElementId));
        }
    }

    /// <summary>
    /// Allows Site/Topography surfaces in the active model or in loaded RVT links.
    /// </summary>
    public class NaveTopographySelectionFilter : ISelectionFilter
    {
        private readonly Document _doc;
        public NaveTopographySelectionFilter(Document doc) => _doc = doc;

        public static bool IsTopographyCategory(Element elem)
        {
            ElementId catId = elem?.Category?.Id;
            if (catId == null) return false;
            long id = catId.Value;
            // Only the topography category is tested, with the same null handling as
            // IsSupportCategory.
            if (id == (long)BuiltInCategory.OST_Topography) return true;
            return false;
        }

        public bool AllowElement(Element elem)
        {
            if (elem is RevitLinkInstance) return true;
            return IsTopographyCategory(elem);
        }

        /// <summary>
        /// Uses the same link resolution as NaveSupportSelectionFilter.AllowReference, with the
        /// topography test in place of the support test.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position)
        {
            if (reference == null || reference.LinkedElementId == ElementId.InvalidElementId) return false;

            RevitLinkInstance link = _doc.GetElement(reference.ElementId) as RevitLinkInstance;
            if (link == null) return false;

            Document linkedDoc = link.GetLinkDocument();
            return linkedDoc != null && IsTopographyCategory(linkedDoc.GetElement(reference.LinkedElementId));
        }
    }
}
