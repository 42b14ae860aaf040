/*
 * Command that opens the reinforcement-review window modally for the active document, guarded like
 * the progress-map command. An inactive service triggers the service portal, and the command
 * cancels if the service stays inactive after it. A missing document shows a message and cancels.
 * Revit cancellations map to Cancelled, while other exceptions are logged, passed back through
 * message and turned into Failed.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using RalnoVan.Helpers;
using RalnoVan.UI.Views;

namespace RalnoVan.Commands.RebarAnalysis
{
    /// <summary>
    /// Revisión de armadura.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdRevisionArmadura : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            try
            {
                if (!App.IsServiceActive)
                {
                    App.ShowServicePortal();
                    if (!App.IsServiceActive) return Result.Cancelled;
                }

                Autodesk.Revit.UI.UIDocument uidoc = commandData.Application.ActiveUIDocument;
                // The null-conditional check covers both no active UI document and one without a
                // document.
                if (uidoc?.Document == null)
                {
                    EvvilinDialog.Show("RalnoVan", Localization.Lang.Get("Common_NoDocument"));
                    return Result.Cancelled;
                }

                RevisionArmaduraWindow win = new RevisionArmaduraWindow(uidoc);
                new System.Windows.Interop.WindowInteropHelper(win).Owner
                    = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                // ShowDialog blocks until the window closes, so Succeeded is returned only after
                // the user leaves the review.
                win.ShowDialog();
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex) { Log.Error("CmdRevisionArmadura fallo", ex); message = ex.Message; return Result.Failed; }
        }
    }
}
