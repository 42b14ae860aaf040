/*
 * Opens the revisions window for the active document, but only when the document contains at least
 * one Revision and at least one ViewSheet. The same service-activation gate as the other utility
 * commands runs first. Each missing precondition produces an explanatory result window and ends as
 * Succeeded. When both are present, a RevisionsWindow is built on the document and shown modally.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.UI.Views;
using MelmeBex.Localization;
using ContractDocuments;

namespace MelmeBex.Commands.Utilidades
{
    /// <summary>
    /// Utilidades » Conjuntos de láminas » <b>Revisions</b>.<br />
    ///
    /// Opens the revisions window when the project has both revisions
    /// and sheets.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdSetRevisions : IExternalCommand
    {
        /// <inheritdoc />
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                // The portal gets one chance to activate the service. If the service is still
                // inactive, the command returns Cancelled before reading the document.
                if (!App.IsServiceActive)
                {
                    App.ShowServicePortal();

                    if (!App.IsServiceActive)
                        return Result.Cancelled;
                }

                try
                {
                    UIApplication uiApp = commandData.Application;
                    Document? doc = uiApp.ActiveUIDocument?.Document;

                    // With no active document, the command returns quietly as Cancelled and shows
                    // no message.
                    if (doc == null)
                        return Result.Cancelled;

                    List<Revision> revisiones = new FilteredElementCollector(doc)
                        .OfClass(typeof(Revision))
                        .Cast<Revision>()
                        .ToList();

                    // Revisions are checked before sheets, so a project that lacks both reports
                    // only the missing revisions. The result window shows "0" as its headline
                    // figure.
                    if (revisiones.Count == 0)
                    {
                        UtilUi.Show(uiApp, Lang.Get("Util_REV"), "0", Lang.Get("Util_REV_NoRevisions"), null);
                        return Result.Succeeded;
                    }

                    List<ViewSheet> laminas = new FilteredElementCollector(doc)
                        .OfClass(typeof(ViewSheet))
                        .Cast<ViewSheet>()
                        .ToList();

                    // The sheet query runs only once revisions are known to exist.
                    if (laminas.Count == 0)
                    {
                        UtilUi.Show(uiApp, Lang.Get("Util_REV"), "0", Lang.Get("Util_REV_NoSheets"), null);
                        return Result.Succeeded;
                    }

                    RevisionsWindow dlg = new RevisionsWindow(doc);
                    // The owner is set before ShowDialog, because ShowDialog blocks until the
                    // window closes. The command reports Succeeded however the window is closed.
                    UtilUi.Own(dlg, uiApp);
                    dlg.ShowDialog();
                    return Result.Succeeded;
                }
                catch (Exception ex)
                {
                    // Any exception turns into Failed, and its text goes back to Revit.
                    message = ex.Message;
                    return Result.Failed;
                }
            }
        }
    }
}
