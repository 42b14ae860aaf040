/*
 * Limits interactive picking to elements whose category is structural framing, structural columns
 * or architectural columns, so a selection prompt using it can only return beams and columns.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using Annotations;

namespace Addin.BrickPlacement
{
    /// <summary>
    /// Filtro de selección para Ladrillo - Solo permite:
    /// - Vigas estructurales
    /// - Columnas estructurales
    /// - Columnas arquitectónicas
    /// </summary>
    public class ElementSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem)
        {
            // Elements without a category, and null elements, can never be picked.
            if (elem?.Category == null)
                return false;

            // The category id is read as a long so it can be compared directly with the
            // BuiltInCategory enum values below.
            long categoryId = ModelExtensions.ElementIdToLong(elem.Category.Id);

            // Vigas y columnas
            if (categoryId == (long)BuiltInCategory.OST_StructuralFraming ||
                categoryId == (long)BuiltInCategory.OST_StructuralColumns ||
                categoryId == (long)BuiltInCategory.OST_Columns)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returning false rejects every reference, so only whole elements can be picked.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position)
        {
            // No filtrar referencias, solo elementos
            return false;
        }
    }
}
