/*
 * A command that opens the processed-models window through SkpVentanas.Abrir, with the static
 * window field passed by reference, a window factory and the title key.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using MelmeBex.UI.Views.Skp;

namespace MelmeBex.Commands.Skp
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class OpenSkpProcessedCommand : IExternalCommand
    {
        /// <summary>
        /// The field is static and passed by ref, so Abrir can replace the window it holds across
        /// runs. The factory builds that window with a null constructor argument.
        /// </summary>
        private static SkpProcessedWindow _window;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
            => SkpVentanas.Abrir(commandData, ref message, ref _window,
                () => new SkpProcessedWindow(null), "MisFamilias_WindowTitle");
    }
}
