/*
 * Read-only command that takes the current rebar selection, or asks the user to pick bars, and
 * replaces the selection with every bar the service reports as sharing their shape. It then shows
 * how many were selected. The work runs in a callback given to SelectionToolBase.Run, which
 * supplies the active UI document and the service object; the callback returns a Result to Run.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using RalnoVan.Helpers;
using RalnoVan.UI.Views;

namespace RalnoVan.Commands.RebarDetailing
{
    /// <summary>
    /// Selecciona todas las barras con la misma forma (RebarShape)
    /// que la/s barra/s seleccionada/s.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public sealed class CmdSelectSameRebarShape : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
            => SelectionToolBase.Run(data, ref message, "CmdSelectSameRebarShape", (uidoc, svc) =>
            {
                List<ElementId> sel = SelectionToolBase.RebarSelectionOrPick(
                    uidoc, Localization.Lang.Get("SelR_PickRebar"));
                // An empty list means no usable bars came back from the selection or the pick, so
                // the command stops as cancelled and leaves the selection untouched.
                if (sel.Count == 0) return Result.Cancelled;

                List<ElementId> same = svc.SelectSameShape(sel, true, false);
                // With no matches the user's selection is left unchanged, and the command reports
                // Cancelled rather than Succeeded.
                if (same.Count == 0)
                {
                    // The button caption doubles as the dialog title; its line breaks become
                    // spaces so a caption written over several lines reads as one line.
                    EvvilinDialog.Show(
                        Localization.Lang.Get("Btn_SelectSameShape").Replace("\n", " "),
                        Localization.Lang.Get("SelR_NoRebarFound"));
                    return Result.Cancelled;
                }
                // Changing the selection through the UI document needs no transaction, so the
                // read-only transaction mode is enough.
                uidoc.Selection.SetElementIds(same);
                Log.Info($"CmdSelectSameRebarShape: {same.Count} barras");
                EvvilinDialog.Show(
                    Localization.Lang.Get("Btn_SelectSameShape").Replace("\n", " "),
                    string.Format(Localization.Lang.Get("SelR_SameShapeDone"), same.Count));
                return Result.Succeeded;
            });
    }
}
