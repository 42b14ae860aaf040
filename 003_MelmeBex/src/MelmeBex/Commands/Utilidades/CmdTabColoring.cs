/*
 * Opens the tab-colouring window as a modal dialog owned by the main application window, after the
 * same service check as the other commands. The window receives the UI application and does all
 * the work, and any exception returns Failed with its message.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using MelmeBex.UI.Views;
using Lang = MelmeBex.Localization.Lang;

namespace MelmeBex.Commands.Utilidades
{
    /// <summary>
    /// Colorear pestañas de Revit por nombre de documento (palabras clave + hex).
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public sealed class CmdTabColoring : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            Autodesk.Revit.DB.ElementSet elements)
        {
            using var busy = ContractDocuments.BusyIndicator.Begin2(Lang.Get("Busy_Working"), "");

if (!App.IsServiceActive)
{
    App.ShowServicePortal();
    if (!App.IsServiceActive) return Result.Cancelled;
}
            try
            {
                var uiapp = commandData.Application;
                // Unlike the text tools command, no open document is required before the window
                // opens.
                var vent = new TabColoringWindow(uiapp);
                UtilUi.Own(vent, uiapp);
                vent.ShowDialog();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
