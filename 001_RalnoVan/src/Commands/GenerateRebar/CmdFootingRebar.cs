/*
 * Footing rebar command: the host's Execute and the static OpenFromUiApp both lead to the shared
 * CmdColumnRebar.Abrir, given the footing selection filter, the footing dialog, the footing
 * validator and the footing placer.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalnoVan.Helpers;
using RalnoVan.Models;
using RalnoVan.UI.Views;
using RebarPlacement;

namespace RalnoVan.Commands.GenerateRebar
{
    /// <summary>
    /// Generate footing rebar on selected structural foundations (FootingRebarWindow, FootingRebarPlacer).
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdFootingRebar : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Result r = OpenFromUiApp(commandData.Application, out string msg);
            // The message is copied only when OpenFromUiApp gave one, so an empty result leaves
            // the host's message as it was.
            if (!string.IsNullOrEmpty(msg)) message = msg;
            return r;
        }

        /// <summary>
        /// The dialog factory gets four values and passes all of them to FootingRebarWindow; the
        /// placer factory builds one FootingRebarPlacer per document and returns its
        /// PlaceFootingRebar method.
        /// </summary>
        public static Result OpenFromUiApp(UIApplication uiApp, out string message)
            => CmdColumnRebar.Abrir<FootingRebarConfig>(uiApp, new FootingSelectionFilter(), "Sel_Footings", "Tx_FootingRebar", nameof(CmdFootingRebar),
                (c, tipos, formas, nombres) => DialogExtensions.ShowDialogSafe(new FootingRebarWindow(c, tipos, formas, nombres)),
                RebarConfigValidator.ValidateFooting, doc => new FootingRebarPlacer(doc).PlaceFootingRebar, out message);
    }
}
