/*
 * Revit command for the column tool: Execute delegates to OpenFromUiApp and copies any non-empty
 * message back to Revit. ColumnFilter limits interactive picking to whole structural column
 * elements.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Core;
using A = Autodesk.Revit.DB;

namespace Evvilin.Structural.Commands.RecorColum
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public partial class PushButton : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var resultado = OpenFromUiApp(commandData.Application, out string mensaje);
            if (!string.IsNullOrEmpty(mensaje)) message = mensaje;
            return resultado;
        }

        private class ColumnFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem)
            {
                // A null category is rejected first; otherwise the numeric id must equal
                // OST_StructuralColumns.
                return elem.Category != null && RevitApiExtensions.ElementIdToLong(elem.Category.Id) == (long)BuiltInCategory.OST_StructuralColumns;
            }
            /// <summary>
            /// Always false, so references to faces or edges cannot be picked.
            /// </summary>
            public bool AllowReference(A.Reference reference, A.XYZ position) => false;
        }
    }
}
