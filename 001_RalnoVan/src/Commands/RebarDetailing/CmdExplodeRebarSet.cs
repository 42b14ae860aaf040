/*
 * Manual-transaction command that takes the current or picked rebar elements and asks the service
 * to explode the rebar system sets among them into independent bars. The service call runs inside
 * one transaction and under a busy overlay, and the dialog then reports how many sets were
 * exploded. The command returns Succeeded whatever the count, so a selection with no system sets
 * still ends successfully with zero.
 */
using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using RalnoVan.Helpers;
using RalnoVan.UI.Views;

namespace RalnoVan.Commands.RebarDetailing
{
    /// <summary>
    /// Explota RebarInSystem (armadura estructural convertida a barras independientes).
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdExplodeRebarSet : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
            => SelectionToolBase.Run(data, ref message, "CmdExplodeRebarSet", (uidoc, svc) =>
            {
                // The prompt asks for a rebar set rather than a single bar, unlike the other rebar
                // commands.
                List<ElementId> sel = SelectionToolBase.RebarSelectionOrPick(
                    uidoc, Localization.Lang.Get("SelR_PickRebarSet"));
                if (sel.Count == 0) return Result.Cancelled;

                Autodesk.Revit.DB.Document doc = uidoc.Document;
                // The transaction reuses the isolate name, so an explode also appears under that
                // name in the undo list.
                using (Autodesk.Revit.DB.Transaction t = new Autodesk.Revit.DB.Transaction(doc, Localization.Lang.Get("Tx_IsolateRebar")))
                {
                    t.Start();
                    using (BusyOverlay.Show(Localization.Lang.Get("Busy_Working"), ""))
                    {
                        int exploded = svc.ExplodeSystemSet(sel);
                        // Commit comes straight after the service call; if ExplodeSystemSet
                        // throws, Commit is skipped and disposing the transaction rolls back any
                        // partial changes.
                        t.Commit();
                        Log.Info($"CmdExplodeRebarSet: {exploded} system set(s) explotados");
                        EvvilinDialog.Show(
                            Localization.Lang.Get("Btn_ExplodeRebarSet").Replace("\n", " "),
                            string.Format(Localization.Lang.Get("SelR_ExplodeDone"), exploded));
                        return Result.Succeeded;
                    }
                }
            });
    }
}
