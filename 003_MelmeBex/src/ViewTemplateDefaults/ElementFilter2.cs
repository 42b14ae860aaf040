/*
 * Decides whether an element counts as main-design content. It rejects nulls, deleted elements,
 * elements in a non-primary option, and elements whose design-option parameter holds any valid id.
 */
using Autodesk.Revit.DB;
namespace ViewTemplateDefaults
{
    public static class ElementFilter2
    {
        public static bool IsPrimaryDesignElement(Element e)
        {
            if (e == null || !e.IsValidObject) return false;

            // 1) Solo primario
            var opt = e.DesignOption;
            if (opt != null && !opt.IsPrimary) return false;

            var hasDisabled = e.get_Parameter(BuiltInParameter.DESIGN_OPTION_PARAM);
            // Even a primary option's id fails this test, so only elements with no option id in
            // that parameter reach true.
            if (hasDisabled != null && hasDisabled.HasValue && hasDisabled.AsElementId() != ElementId.InvalidElementId) return false;

            return true;
        }
    }
}
