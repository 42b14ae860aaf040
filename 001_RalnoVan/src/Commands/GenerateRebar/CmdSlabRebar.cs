/*
 * Slab rebar command: Execute and the static OpenFromUiApp both lead to CmdColumnRebar.Abrir,
 * given the floor filter, the slab dialog, the slab validator and the slab builder.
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
    /// Generate slab rebar (top and bottom mats) on selected floors (SlabRebarWindow, SlabRebarBuilder).
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdSlabRebar : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // A message is copied back only when one was returned, so the host's text is otherwise
            // left alone.
            Result r = OpenFromUiApp(commandData.Application, out string msg);
            if (!string.IsNullOrEmpty(msg)) message = msg;
            return r;
        }

        /// <summary>
        /// The dialog factory discards its fourth value, because SlabRebarWindow takes only three;
        /// CreateSlabRebar is bound to a new SlabRebarBuilder for each document.
        /// </summary>
        public static Result OpenFromUiApp(UIApplication uiApp, out string message)
            => CmdColumnRebar.Abrir<SlabRebarConfig>(uiApp, new FloorFilter(), "Sel_Slabs", "Tx_SlabRebar", nameof(CmdSlabRebar),
                (c, tipos, formas, _) => DialogExtensions.ShowDialogSafe(new SlabRebarWindow(c, tipos, formas)),
                RebarConfigValidator.ValidateSlab, doc => new SlabRebarBuilder(doc).CreateSlabRebar, out message);
    }
}
