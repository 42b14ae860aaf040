/*
 * Opens the room-creation window, or brings the open one forward, and keeps it following the view
 * the user activates. One external action dispatcher and one view-activated subscription are
 * created on the first press and shared by every later press. The window's own static Actual
 * property decides whether a window already exists.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using MelmeBex.Localization;
using MelmeBex.UI.Views;
using Diagnostics2;
using Finishes;

namespace MelmeBex.Commands.CrearAmbientes
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class PushButton : IExternalCommand
    {
        // Estado COMPARTIDO entre todos los tabs que usen esta herramienta.
        // Singleton: abrir la herramienta desde un tab existente (re-Execute) reusa la instancia ya
        // abierta — no hay que “abrirla de cero”. El handler se crea para que el external event viva
        // todo el tiempo que esté abierta.
        private static ExternalActionDispatcher _handler;
        /// <summary>
        /// Set once the view-activated handler is attached; nothing in this class sets it back to
        /// false.
        /// </summary>
        private static bool _suscrito;

        public Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            var uiApp = commandData.Application;
            if (!App.IsServiceActive) { App.ShowServicePortal(); if (!App.IsServiceActive) return Result.Cancelled; }
            UIDocument uidoc = uiApp.ActiveUIDocument;
            if (uidoc?.Document == null || uidoc.Document.IsFamilyDocument)
            {
                Dialogs.Show(Lang.Get("CRA_Title"),
                    Lang.Get("CRA_NoDoc"), Dialogs.MessageIcon.Warning);
                return Result.Cancelled;
            }

            // The dispatcher is created once and given to every window opened later, so all of
            // them raise actions through the same external event.
            if (_handler == null) _handler = new ExternalActionDispatcher();
            Suscribir(uiApp);

            // On reuse, the window is refreshed with the current document and active view, as a
            // new window would be.
            var existente = CrearAmbientesWindow.Actual;
            if (existente != null)
            {
                if (existente.WindowState == WindowState.Minimized) existente.WindowState = WindowState.Normal;
                existente.Activate();
                existente.Actualizar(uidoc.Document, uidoc.ActiveView);
                return Result.Succeeded;
            }

            var w = new CrearAmbientesWindow(_handler);
            // Making Revit the owner keeps the window in front of the main window; with no main
            // window handle, it is shown without an owner.
            if (uiApp.MainWindowHandle != IntPtr.Zero)
                new WindowInteropHelper(w).Owner = uiApp.MainWindowHandle;
            w.Show();
            w.Actualizar(uidoc.Document, uidoc.ActiveView);
            return Result.Succeeded;
        }

        private static void Suscribir(UIApplication uiApp)
        {
            if (_suscrito) return;   // una sola suscripción aunque se abra por varios tabs
            uiApp.ViewActivated += AlActivarVista; _suscrito = true;
        }

        private static void AlActivarVista(object sender, ViewActivatedEventArgs e)
        {
            var w = CrearAmbientesWindow.Actual;
            // Family documents and events with no window open are skipped; the handler stays
            // attached and does nothing until a window exists again.
            if (w == null || e.Document == null || e.Document.IsFamilyDocument) return;  // sigue la vista hasta que se cierre
            try { w.Actualizar(e.Document, e.CurrentActiveView); }
            catch (Exception ex) { ErrorLogger.LogException("CrearAmbientes", "AlActivarVista", ex); }
        }
    }
}
