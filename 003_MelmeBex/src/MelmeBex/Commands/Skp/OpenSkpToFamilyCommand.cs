/*
 * A command that opens the model-import-to-family window through the shared SkpVentanas.Abrir
 * helper. It passes the static window field by reference, a factory that builds a new window and
 * the localization key for the title.
 */
using System. Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using MelmeBex.UI.Views. Skp;

namespace MelmeBex.Commands.Skp
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class OpenSkpToFamilyCommand : IExternalCommand
    {
        /// <summary>
        /// The field is static, so its value lasts across runs of the command, and passing it by
        /// ref lets Abrir read and replace it.
        /// </summary>
        private static SkpToFamilyWindow _window;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
            => SkpVentanas.Abrir(commandData, ref message, ref _window,
                () => new SkpToFamilyWindow(), "Skp_WindowTitle");
    }
}
