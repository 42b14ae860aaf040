/*
 * Revit asks AllowElement about each candidate element, which passes only floor-category elements,
 * and AllowReference about sub-element picks, which always refuses.
 */
using Annotations;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Filtro para seleção individual ou por janela de slabs em projeto Revit.
    /// </summary>
    public class SlabSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element e)
        {
            // Categoryless elements are refused before their category id is read.
            if (e.Category == null)
                return false;

            // Compares the converted id with OST_Floors cast to long.
            return ModelExtensions.ElementIdToLong(e.Category.Id) == (long)BuiltInCategory.OST_Floors;
        }

        public bool AllowReference(Reference r, XYZ p) => false;
    }
}
