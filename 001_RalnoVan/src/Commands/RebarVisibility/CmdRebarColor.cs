/*
 * Opens a modal window for colouring rebar by partition and connects it to a RebarQuery over the
 * active document. The window gets the partition names up front and a callback that lists bar type
 * names for a chosen partition. It also gets two write callbacks: one applies a colour map to a
 * partition and the other resets that partition's overrides. Each write callback runs in its own
 * transaction, commits, and refreshes the active view. Errors inside a callback are shown in a
 * dialog, so the window stays open. Errors while building or showing the window are logged and
 * returned as Failed.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalnoVan.UI.Views;
using RebarPlacement;

namespace RalnoVan.Commands.RebarVisibility;

[Transaction(TransactionMode.Manual)]
public sealed class CmdRebarColor : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uidoc = commandData.Application.ActiveUIDocument;
        var doc = uidoc.Document;

        try
        {
            if (!App.IsActivated())
            {
                App.ShowServicePortal();
                if (!App.IsActivated()) return Result.Cancelled;
            }

            var service = new RebarQuery(doc);
            var partitions = service.ListRebarNames();

            var colorWindow = new RebarColorWindow(
                partitions,
                (partition) => service.ListRebarTypeNamesByPartition(partition),
                (colorMap, partition) =>
                {
                    try
                    {
                        // Each callback call opens its own transaction because the command uses
                        // manual mode. An exception before Commit leaves that transaction
                        // uncommitted when the using block disposes it.
                        using var trans = new Transaction(doc, Localization.Lang.Get("Tx_RebarColor"));
                        trans.Start();
                        service.ApplyColorOverrides(colorMap, partition);
                        trans.Commit();
                        uidoc.RefreshActiveView();
                    }
                    catch (System.Exception ex)
                    {
                        TaskDialog.Show("RalnoVan", ex.Message);
                    }
                },
                (partition) =>
                {
                    try
                    {
                        using var trans = new Transaction(doc, Localization.Lang.Get("Tx_RebarColor"));
                        trans.Start();
                        service.ResetRebarOverrides(partition);
                        trans.Commit();
                        uidoc.RefreshActiveView();
                    }
                    catch (System.Exception ex)
                    {
                        TaskDialog.Show("RalnoVan", ex.Message);
                    }
                });

            DialogExtensions.ShowDialogSafe(colorWindow);
            return Result.Succeeded;
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
        catch (System.Exception ex)
        {
            RebarLogger.LogExceptionWithContext("CmdRebarColor failed", ex);
            message = ex.Message;
            return Result.Failed;
        }
    }
}
