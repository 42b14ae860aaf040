/*
 * Opens the room-sector window and keeps it in step with the model. PushButton checks the licence
 * service and the document and creates a shared ExternalEventDispatcher. It subscribes once to
 * view activation and document changes, then refreshes and shows the single window exposed through
 * SectorAmbientesWindow.Actual. Those handlers refresh the window when the user switches view or
 * when rooms change. They skip this while SectorPainter reports it is busy. Quitar clears the
 * sector materials on the level of the active plan view, reports the count, and refreshes the
 * window if it is open.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using Annotations;
using App.BrickEdges;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using MelmeBex.Localization;
using MelmeBex.UI.Views;
using Diagnostics2;
using ViewTemplateDefaults;

namespace MelmeBex.Commands.SectorAmbientes
{
    /// <summary>Botón del ribbon — abre la ventana y se suscribe a sus eventos de Revit vivos.</summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class PushButton : IExternalCommand
    {
        /// <summary>
        /// Created on the first click and passed to every window built afterwards.
        /// </summary>
        private static ExternalEventDispatcher _handler;
        /// <summary>
        /// Guards against subscribing the Revit events twice; it is never reset. The handlers stay
        /// attached for the session after the window closes and simply return while no window
        /// exists.
        /// </summary>
        private static bool _suscrito;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uiApp = commandData.Application;
            if (!App.IsServiceActive)
            {
                App.ShowServicePortal();
                if (!App.IsServiceActive) return Result.Cancelled;
            }
            var uiDoc = uiApp.ActiveUIDocument;
            if (uiDoc?.Document == null || uiDoc.Document.IsFamilyDocument)
            {
                Dialogs.Toast(Lang.Get("SEC_Title"), Lang.Get("SEC_NoDoc"), Dialogs.MessageIcon.Warning);
                return Result.Cancelled;
            }

            _handler ??= new ExternalEventDispatcher();
            // Subscription happens before any window exists; this is harmless because both
            // handlers return when Actual is null.
            Suscribir(uiApp);

            var ventana = SectorAmbientesWindow.Actual;
            if (ventana != null)
            {
                if (ventana.WindowState == WindowState.Minimized) ventana.WindowState = WindowState.Normal;
                ventana.Activate();
                // An already open window is refreshed with the current document and view rather
                // than rebuilt.
                ventana.Actualizar(uiDoc.Document, uiDoc.ActiveView);
                return Result.Succeeded;
            }

            var win = new SectorAmbientesWindow(_handler);
            // Making the Revit main window its owner keeps the tool window tied to Revit; a zero
            // handle leaves it unowned.
            if (uiApp.MainWindowHandle != IntPtr.Zero)
                new WindowInteropHelper(win).Owner = uiApp.MainWindowHandle;
            // Filled before Show so the window first appears with content for the active view.
            win.Actualizar(uiDoc.Document, uiDoc.ActiveView);
            win.Show();
            return Result.Succeeded;
        }

        private static void Suscribir(UIApplication uiApp)
        {
            if (_suscrito) return;
            uiApp.ViewActivated += AlActivarVista;
            uiApp.Application.DocumentChanged += AlCambiarDocumento;
            _suscrito = true;
        }

        private static void AlActivarVista(object sender, ViewActivatedEventArgs e)
        {
            var ventana = SectorAmbientesWindow.Actual;
            // Family documents and a missing document are ignored, matching the check in Execute.
            if (ventana == null || e.Document == null || e.Document.IsFamilyDocument) return;
            try { ventana.Actualizar(e.Document, e.CurrentActiveView); }
            catch (Exception ex) { ErrorLogger.LogException("SectorAmbientes", "AlActivarVista", ex); }
        }

        private static void AlCambiarDocumento(object sender, DocumentChangedEventArgs e)
        {
            var ventana = SectorAmbientesWindow.Actual;
            // Changes made while SectorPainter reports Ocupado are ignored, so no refresh happens
            // during that work.
            if (ventana == null || SectorPainter.Ocupado) return;
            try
            {
                var doc = e.GetDocument();
                // -2000160 = OST_Rooms
                long habitaciones = (long)BuiltInCategory.OST_Rooms;
                // A refresh is needed when any added or modified element is in the Rooms category,
                // compared as a long id. Deleted elements can no longer be looked up, so any
                // deletion counts only while the window holds rooms. For example, deleting a wall
                // while TieneAmbientes is true also refreshes.
                bool cambioHabitaciones =
                    e.GetAddedElementIds().Concat(e.GetModifiedElementIds())
                        .Any(id => { var el = doc.GetElement(id); return el?.Category != null && ModelExtensions.ElementIdToLong(el.Category.Id) == habitaciones; })
                    || (e.GetDeletedElementIds().Count > 0 && ventana.TieneAmbientes);
                // Refreshes with the changed document's own active view.
                if (cambioHabitaciones) ventana.Actualizar(doc, doc.ActiveView);
            }
            catch (Exception ex) { ErrorLogger.LogException("SectorAmbientes", "AlCambiarDocumento", ex); }
        }
    }

    /// <summary>Botón "Quitar" — limpia los sectores del nivel de la vista activa.</summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class Quitar : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!App.IsServiceActive)
            {
                App.ShowServicePortal();
                if (!App.IsServiceActive) return Result.Cancelled;
            }
            var uiDoc = commandData.Application.ActiveUIDocument;
            if (uiDoc?.Document == null || uiDoc.Document.IsFamilyDocument)
            {
                Dialogs.Toast(Lang.Get("SEC_Title"), Lang.Get("SEC_NoDoc"), Dialogs.MessageIcon.Warning);
                return Result.Cancelled;
            }
            try
            {
                // The return value is ignored; when no plan level is found, nivel stays null and a
                // null id is passed to DeleteSectorMaterials.
                SectorPainter.TryGetPlanLevel(uiDoc.ActiveView, out Level nivel);
                int quitados = SectorPainter.DeleteSectorMaterials(uiDoc.Document, nivel?.Id);
                // The toast reports the count returned by DeleteSectorMaterials.
                Dialogs.Toast(Lang.Get("SEC_Title"), string.Format(Lang.Get("SEC_Cleared"), quitados));
                SectorAmbientesWindow.Actual?.Actualizar(uiDoc.Document, uiDoc.ActiveView);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError("SectorAmbientes", "Quitar.Execute", ex.Message, ex);
                Dialogs.Toast(Lang.Get("SEC_Title"), string.Format(Lang.Get("SEC_Error"), ex.Message), Dialogs.MessageIcon.Error);
                return Result.Cancelled;
            }
        }
    }
}
