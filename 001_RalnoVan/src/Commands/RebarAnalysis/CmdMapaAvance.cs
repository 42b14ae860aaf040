/*
 * Command that opens the progress-map window as a modal dialog for the active document. It first
 * requires the add-in service to be active: the service portal is offered once, and the command
 * cancels if the service is still inactive. It then needs an open document. Revit's own
 * cancellation becomes Cancelled; any other exception is logged, its text copied into message, and
 * Failed returned.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using RalnoVan.Helpers;
using RalnoVan.UI.Views;

namespace RalnoVan.Commands.RebarAnalysis
{
    /// <summary>
    /// Mapa de avance de armadura.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdMapaAvance : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            try
            {
                if (!App.IsServiceActive)
                {
                    App.ShowServicePortal();
                    // This second check covers the user closing the portal without activating the
                    // service.
                    if (!App.IsServiceActive) return Result.Cancelled;
                }

                Autodesk.Revit.UI.UIDocument uidoc = commandData.Application.ActiveUIDocument;
                if (uidoc?.Document == null)
                {
                    EvvilinDialog.Show("RalnoVan", Localization.Lang.Get("Common_NoDocument"));
                    return Result.Cancelled;
                }

                MapaAvanceWindow win = new MapaAvanceWindow(uidoc);
                // Making the Revit process main window the owner keeps the modal window in front
                // of Revit and tied to it.
                new System.Windows.Interop.WindowInteropHelper(win).Owner
                    = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                win.ShowDialog();
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex) { Log.Error("CmdMapaAvance fallo", ex); message = ex.Message; return Result.Failed; }
        }
    }
}
