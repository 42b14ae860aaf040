/*
 * Selection filters for Revit pick prompts. Each admits whole elements of a single category, or of
 * a fixed set of six categories in MultiCategoryFilter, and refuses every sub-element reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace RebarPlacement
{
    public class BorePileSelectionFilter : ISelectionFilter
    {
        /// <summary>
        /// Any element in the structural foundation category passes; an element without a category
        /// yields null, which fails the comparison.
        /// </summary>
        public bool AllowElement(Element elem)
            => elem.Category?.Id == new ElementId(BuiltInCategory.OST_StructuralFoundation);
        /// <summary>
        /// Refusing every reference keeps the filter from accepting sub-element picks such as faces
        /// or edges.
        /// </summary>
        public bool AllowReference(Reference refer, XYZ point) => false;
    }

    public class ColumnSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem)
            => elem.Category?.Id == new ElementId(BuiltInCategory.OST_StructuralColumns);
        public bool AllowReference(Reference refer, XYZ point) => false;
    }

    public class BeamSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem)
            => elem.Category?.Id == new ElementId(BuiltInCategory.OST_StructuralFraming);
        public bool AllowReference(Reference refer, XYZ point) => false;
    }

    public class FloorFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem)
            => elem.Category?.Id == new ElementId(BuiltInCategory.OST_Floors);
        public bool AllowReference(Reference refer, XYZ point) => false;
    }

    public class WallFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem)
            => elem.Category?.Id == new ElementId(BuiltInCategory.OST_Walls);
        public bool AllowReference(Reference refer, XYZ point) => false;
    }

    public class RebarSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem)
            => elem.Category?.Id == new ElementId(BuiltInCategory.OST_Rebar);
        public bool AllowReference(Reference refer, XYZ point) => false;
    }

    public class MultiCategoryFilter : ISelectionFilter
    {
        /// <summary>
        /// Categories accepted by MultiCategoryFilter; a HashSet makes each check a single lookup.
        /// </summary>
        private static readonly HashSet<BuiltInCategory> Cats = new HashSet<BuiltInCategory>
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
            // The category id's value is cast straight to BuiltInCategory; any value outside the
            // six listed, including non-built-in categories, fails the lookup.
            BuiltInCategory bic = (BuiltInCategory)elem.Category.Id.Value;
            return Cats.Contains(bic);
        }

        public bool AllowReference(Reference refer, XYZ point) => false;
    }
}
