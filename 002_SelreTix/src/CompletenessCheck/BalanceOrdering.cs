/*
 * Lists the element categories this balance check covers, namely duct terminals.
 */
using Autodesk.Revit.DB;

namespace CompletenessCheck
{
    public static class BalanceOrdering
    {
        private const string MODULO = "SelreTix";

        public static readonly BuiltInCategory[] Categorias = new BuiltInCategory[1]
        {
            BuiltInCategory.OST_DuctTerminal
        };
    }
}
