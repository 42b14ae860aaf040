/*
 * Revit command entry point that forwards to OpenFromUiApp and passes the returned message back to
 * Revit only when it is non-empty.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SelreTix.Helpers;
using SelreTix.UI.Views;
using SelreTix.Localization;

namespace SelreTix.Commands.Electrico
{
    [Transaction(TransactionMode.Manual)]
    public sealed partial class CmdColocarIluminarias : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // An empty message leaves whatever Revit supplied untouched.
            var result = OpenFromUiApp(commandData.Application, out string internalMessage);
            if (!string.IsNullOrEmpty(internalMessage)) message = internalMessage;
            return result;
        }

        /// <summary>Abre la ventana de luminarias sobre el ambiente seleccionado o pedido.</summary>
        public static Result OpenFromUiApp(UIApplication uiApp, out string message)
            => FiltroAmbiente.AbrirSobreAmbiente(uiApp, "CmdColocarIluminarias", Lang.Get("Ilu_PideAmbiente"),
                ambiente => new ColocarIluminariasWindow(uiApp, ambiente), out message);
    }
}
