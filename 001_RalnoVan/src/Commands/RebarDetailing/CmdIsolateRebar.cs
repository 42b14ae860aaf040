/*
 * Two manual-transaction commands that hide and restore rebar in the active view. CmdIsolateRebar
 * takes the current or picked bars and asks the service to hide everything else in the active
 * view. CmdRevealRebar needs no selection and asks the service to show bars again in that view.
 * Both run the service call inside one named transaction and a busy overlay, commit before the
 * result dialog opens, and report the counts the service returns.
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
    /// Aísla la/s barra/s seleccionada/s en la vista activa ocultando las demás.
    /// Revela con CmdRevealRebar.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdIsolateRebar : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
            => SelectionToolBase.Run(data, ref message, "CmdIsolateRebar", (uidoc, svc) =>
            {
                List<ElementId> sel = SelectionToolBase.RebarSelectionOrPick(
                    uidoc, Localization.Lang.Get("SelR_PickRebar"));
                // With no bars to keep there is nothing to isolate, so no transaction is opened.
                if (sel.Count == 0) return Result.Cancelled;

                Autodesk.Revit.DB.Document doc = uidoc.Document;
                // Visibility changes in a view modify the document, so they must run inside a
                // started transaction, which the Manual mode on the class allows.
                using (Autodesk.Revit.DB.Transaction t = new Autodesk.Revit.DB.Transaction(doc, Localization.Lang.Get("Tx_IsolateRebar")))
                {
                    t.Start();
                    // The using block disposes the overlay on exit, including on the return inside
                    // it, so the overlay never outlives the command.
                    using (BusyOverlay.Show(Localization.Lang.Get("Busy_Working"), ""))
                    {
                        // hidden is the number of elements the service hid; the dialog pairs it
                        // with the number of kept bars, for example 250 hidden and 3 still
                        // visible.
                        int hidden = svc.IsolateInView(doc.ActiveView, sel);
                        // Committing before the dialog means the view already shows the isolated
                        // state while the message is open. If IsolateInView throws, Commit is
                        // skipped and disposing the started transaction rolls its changes back.
                        t.Commit();
                        Log.Info($"CmdIsolateRebar: {hidden} ocultas, {sel.Count} visibles");
                        EvvilinDialog.Show(
                            Localization.Lang.Get("Btn_IsolateRebar").Replace("\n", " "),
                            string.Format(Localization.Lang.Get("SelR_IsolateDone"),
                                          hidden, sel.Count));
                        return Result.Succeeded;
                    }
                }
            });
    }

    /// <summary>Revela todas las barras que CmdIsolateRebar ocultó en la vista activa.</summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdRevealRebar : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
            => SelectionToolBase.Run(data, ref message, "CmdRevealRebar", (uidoc, svc) =>
            {
                Autodesk.Revit.DB.Document doc = uidoc.Document;
                // Reveal reuses the isolate transaction name, so both commands show the same name
                // in the undo list.
                using (Autodesk.Revit.DB.Transaction t = new Autodesk.Revit.DB.Transaction(doc, Localization.Lang.Get("Tx_IsolateRebar")))
                {
                    t.Start();
                    using (BusyOverlay.Show(Localization.Lang.Get("Busy_Working"), ""))
                    {
                        // Only the active view is passed, and the count the service returns is
                        // reported as it is, zero included.
                        int shown = svc.RevealInView(doc.ActiveView);
                        t.Commit();
                        Log.Info($"CmdRevealRebar: {shown} barras mostradas");
                        EvvilinDialog.Show(
                            Localization.Lang.Get("Btn_RevealRebar").Replace("\n", " "),
                            string.Format(Localization.Lang.Get("SelR_RevealDone"), shown));
                        return Result.Succeeded;
                    }
                }
            });
    }
}
