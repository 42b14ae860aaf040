/*
 * Wall rebar command: Execute and the static OpenFromUiApp both lead to CmdColumnRebar.Abrir,
 * given the wall filter, the wall dialog, the wall validator and a wall placer.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalnoVan.Models;
using RalnoVan.UI.Views;
using RebarPlacement;

namespace RalnoVan.Commands.GenerateRebar
{
    /// <summary>
    /// Generate wall rebar on selected straight walls (WallRebarWindow, WallRebarPlacer).
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdWallRebar : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The message is copied back only when one was returned, so otherwise the host's text
            // is kept.
            Result r = OpenFromUiApp(commandData.Application, out string msg);
            if (!string.IsNullOrEmpty(msg)) message = msg;
            return r;
        }

        /// <summary>
        /// The placer factory wraps PlaceRebarInWall in a lambda, because it takes a Wall; the cast
        /// throws for any element that is not a Wall.
        /// </summary>
        public static Result OpenFromUiApp(UIApplication uiApp, out string message)
            => CmdColumnRebar.Abrir<WallRebarConfig>(uiApp, new WallFilter(), "Sel_Walls", "Tx_WallRebar", nameof(CmdWallRebar),
                (c, tipos, formas, nombres) => DialogExtensions.ShowDialogSafe(new WallRebarWindow(c, tipos, formas, nombres)),
                RebarConfigValidator.ValidateWall, doc => (muro, c) => new WallRebarPlacer(doc).PlaceRebarInWall((Wall)muro, c), out message);
    }
}
