/*
 * Opens the cost window for a project document, with at most one open at a time. Execute checks
 * the service and rejects a missing document or a family document. AbrirDesdeSuite handles reuse
 * and creation, so callers that already have a document can skip those checks. The static field is
 * cleared when the window closes, and that is what allows a new window to be opened.
 */
using System;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Budgeting;
using ContractDocuments;
using Diagnostics2;
using MelmeBex.Localization;
using MelmeBex.UI.Views;

namespace MelmeBex.Commands.Costos
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    internal class PushButton : IExternalCommand
    {
        /// <summary>
        /// Holds the open window; set to null by the Closed handler.
        /// </summary>
        private static CostosWindow _mainWindow;

        public static void AbrirDesdeSuite(UIApplication uiApp, Document doc)
        {
            // A loaded window is restored and activated whatever document is passed in; doc is
            // used only when a new window is created.
            if (_mainWindow != null && _mainWindow.IsLoaded)
            {
                if (_mainWindow.WindowState == WindowState.Minimized) _mainWindow.WindowState = WindowState.Normal;
                _mainWindow.Activate();
                return;
            }

            new FileLogger().Info("Abriendo Costos para: " + doc.Title);
            _mainWindow = new CostosWindow(uiApp, doc);
            // Clearing the field on close lets the next call build a fresh window rather than
            // reuse a closed one.
            _mainWindow.Closed += (s, e) => _mainWindow = null;
            _mainWindow.Show();
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                try
                {
                    if (!App.IsServiceActive) { App.ShowServicePortal(); if (!App.IsServiceActive) return Result.Cancelled; }
                    UIApplication uiApp = commandData.Application;
                    Document doc = uiApp.ActiveUIDocument?.Document;
                    // The two checks give different messages: no document at all, or a family
                    // document, which this tool does not accept.
                    if (doc == null)
                    {
                        Dialogs.Show(Lang.Get("Costos_Title"), Lang.Get("Common_NoDocument"),
                            Dialogs.MessageIcon.Warning);
                        return Result.Cancelled;
                    }

                    if (doc.IsFamilyDocument)
                    {
                        Dialogs.Show(Lang.Get("Costos_Title"), Lang.Get("Costos_NoFamilia"),
                            Dialogs.MessageIcon.Warning);
                        return Result.Cancelled;
                    }

                    // Si la ventana ya esta abierta, mostrarla y salir — evita duplicar ventana.
                    AbrirDesdeSuite(uiApp, doc);
                    return Result.Succeeded;
                }
                catch (Exception ex)
                {
                    // Every exception from the checks or from the opening is logged, shown to the
                    // user and returned to Revit as its message.
                    new FileLogger().LogException("Error al abrir EVVILIN Costos: " + ex.Message, ex);
                    Dialogs.Show(Lang.Get("Costos_Title"), string.Format(Lang.Get("Costos_NoSePudoAbrir"), ex.Message),
                        Dialogs.MessageIcon.Error);
                    message = ex.Message;
                    return Result.Failed;
                }
            }
        }
    }
}
