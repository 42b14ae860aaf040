/*
 * Opens the quantity-takeoff tool window from the ribbon button or from other code, and keeps at
 * most one window alive per Revit session. OpenFromUiApp checks the service, reuses a loaded
 * window, then validates the active project and clears any state left by a previous opening. After
 * that it builds an external event handler and a dependency-injection container around that
 * document and shows the window. The static fields tie the window to one document path, and the
 * document-closing and view-activated handlers compare against that path. Cerrar is the single
 * teardown path. It runs when the window closes and when opening fails, and it unsubscribes the
 * events and disposes the handler and container.
 */
using Addin.BrickPlacement;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Helpers.Cuantificacion;
using MelmeBex.Localization;
using MelmeBex.Models.Metrados.Regional;   // <- necesario para setear UnidadesPais.EsImperial
using MelmeBex.Models.Cuantificacion;
using MelmeBex.UI.Views;
using ContractDocuments;
using Diagnostics2;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Windows;
using System.Text;
using System.IO;                                  // <- RegistrarFalloDeApertura

namespace MelmeBex.Commands.Cuantificacion
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class Command : IExternalCommand
    {
        /// <summary>
        /// Static so that a later button press finds the window opened earlier; all five fields are
        /// set together during opening and cleared together by Cerrar.
        /// </summary>
        private static CuantificacionWindow _window;
        private static ScheduleExternalEventHandler _eventHandler;
        private static ServiceProvider _serviceProvider;
        private static UIApplication _uiApp;
        private static string _docPathAbierto;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The busy indicator is disposed when the using block ends, which is after
            // OpenFromUiApp returns on every path, including a failure.
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                // The error text is copied to message only when it is non-empty, so Revit's
                // message stays untouched on success or cancel.
                var result = OpenFromUiApp(commandData.Application, out var m);
                if (!string.IsNullOrEmpty(m)) message = m;
                return result;
            }
        }

        /// <summary>
        /// Apertura reutilizable desde la Suite: aplica el mismo gateo (servicio activo + validación
        /// del proyecto + configuración de unidades) que el botón de la cinta y deja la ventana activa
        /// si ya estaba abierta. Devuelve en <paramref name="message"/> el detalle del error cuando falla la apertura.
        /// </summary>
        public static Result OpenFromUiApp(UIApplication uiApp, out string message)
        {
            message = string.Empty;

            try
            {
                // If the service is inactive, the portal gets one chance to activate it; the state
                // is checked again afterwards, and the command cancels if it is still off.
                if (!App.IsServiceActive) { App.ShowServicePortal(); if (!App.IsServiceActive) return Result.Cancelled; }

                // The reuse check runs before project validation, so pressing the button again
                // only brings the existing window forward and restores it if it is minimised.
                if (_window != null && _window.IsLoaded)
                {
                    _window.Activate();
                    if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
                    return Result.Succeeded;
                }

                // Unidades del motor de MÉTRADOS activo.
                try { RegionDetector.EnsureInitialized();
                      // The lambda reads RegionProfileContext.Current each time it is called, so
                      // the unit system is taken when units are needed, not frozen at opening; if
                      // initialisation throws, the error is logged and opening goes on.
                      UnidadesPais.EsImperial = () => RegionProfileContext.Current.Units.System
                                                      == Models.Metrados.Regional.UnitSystem.Imperial; }
                catch (Exception ex) { ErrorLogger.LogException("Cuantificacion", "Command.Execute", ex); }

                Document doc = uiApp.ActiveUIDocument?.Document;

                // The validator's message is shown whether it failed or the document is null; the
                // extra null check stops a null document going further even if the validator
                // accepts it.
                var (ok, mensajeGate) = new ProjectValidator().Validate(doc);
                if (!ok || doc == null)
                {
                    Dialogs.Show("Cuantificacion", mensajeGate);
                    return Result.Cancelled;
                }

                // Limpia estado y suscripciones de una apertura anterior.
                Cerrar();

                // This must come after Cerrar, which sets _uiApp and _docPathAbierto to null; the
                // path stored here is what the two event handlers compare against.
                _uiApp = uiApp;
                _docPathAbierto = doc.PathName;

                // Solo una instancia activa por sesion de Revit.
                _eventHandler = new ScheduleExternalEventHandler();
                _eventHandler.Initialize();

                // The container is built around this document, this application and this handler;
                // Cerrar disposes it, so services resolved from it belong to this opening only.
                _serviceProvider = DependencyInjection.Configure(doc, uiApp, _eventHandler);

                var mainVM = _serviceProvider.GetRequiredService<MainViewModel>();

                _window = new CuantificacionWindow(mainVM);
                // Closing the window by any route runs the full teardown, including the
                // unsubscriptions made just below.
                _window.Closed += (s, e) => Cerrar();

                SuscribirCierreDeDocumento(uiApp);

                _window.Show();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Cerrar also releases whatever was created before the exception, such as the
                // handler, the container or the subscriptions, so the next press starts from
                // scratch.
                Cerrar();
                RegistrarFalloDeApertura(ex);
                // Only the outer message and the first inner message go to Revit; the complete
                // chain is written by RegistrarFalloDeApertura into the log folder named here.
                message = "Error al abrir Cuantificacion: " + ex.Message
                    + (ex.InnerException != null ? "\nInterna: " + ex.InnerException.Message : "")
                    + "\nDetalle en: " + Constants.LOG_DIR;
                return Result.Failed;
            }
        }

        // --- Eventos del modelo ---------------------------------------------

        /// <summary>
        /// Escucha <c>DocumentClosing</c> y <c>ViewActivated</c> para: (a) cerrar la ventana si el
        /// usuario cierra el documento sin dejarla huérfana; (b) avisar si la vista activa pertenece
        /// a otro modelo que el abierto, para que no se asuma el modelo equivocado.
        /// </summary>
        private static void SuscribirCierreDeDocumento(UIApplication uiApp)
        {
            try
            {
                uiApp.Application.DocumentClosing += OnDocumentClosing;
                uiApp.ViewActivated += OnViewActivated;
            }
            catch (Exception ex) { ErrorLogger.Error("MelmeBex", "Command.SuscribirCierreDeDocumento", $"[Cuantificacion] No se pudo suscribir a los eventos de documento: {ex}", ex); }
        }

        private static void OnDocumentClosing(object sender, Autodesk.Revit.DB.Events.DocumentClosingEventArgs e)
        {
            try
            {
                // The window is null between openings, so events that arrive after teardown are
                // ignored.
                if (_window == null) return;
                // Si el documento que cierra no es el del proyecto abierto, no es nuestra ventana.
                if (!string.Equals(e.Document?.PathName, _docPathAbierto, StringComparison.OrdinalIgnoreCase))
                    return;

                // Closing the window raises Closed, which runs Cerrar and unsubscribes this very
                // handler while it is still running.
                Dialogs.Show("Cuantificacion", Lang.Get("Cuantificacion_CierreProyecto"));
                _window.Close();
            }
            catch (Exception ex) { ErrorLogger.LogException("Cuantificacion", "Command.OnDocumentClosing", ex); }
        }

        private static void OnViewActivated(object sender, Autodesk.Revit.UI.Events.ViewActivatedEventArgs e)
        {
            try
            {
                if (_window == null) return;
                // Paths are compared with OrdinalIgnoreCase, so the same file path in different
                // letter case counts as the same model.
                string pathDoc = e.Document?.PathName;
                if (string.Equals(pathDoc, _docPathAbierto, StringComparison.OrdinalIgnoreCase))
                {
                    _window.MarcarDocumentoDistinto(false);
                    return; // mismo modelo: nada que señalar
                }

                // The window is only marked; it stays open and bound to the original document.
                _window.MarcarDocumentoDistinto(true);
            }
            catch (Exception ex) { ErrorLogger.LogException("Cuantificacion", "Command.OnViewActivated", ex); }
        }

        // --- Cierre y limpieza ----------------------------------------------

        private static void Cerrar()
        {
            try
            {
                // _uiApp is null before the first opening, so the first call to Cerrar skips the
                // unsubscribing; each removal has its own try so one failure does not stop the
                // other.
                if (_uiApp != null)
                {
                    try { _uiApp.Application.DocumentClosing -= OnDocumentClosing; }
                    catch (Exception ex) { ErrorLogger.LogException("Cuantificacion", "Command.Cerrar", ex); }
                    try { _uiApp.ViewActivated -= OnViewActivated; }
                    catch (Exception ex) { ErrorLogger.LogException("Cuantificacion", "Command.Cerrar", ex); }
                }
            }
            catch (Exception ex) { ErrorLogger.LogException("Cuantificacion", "Command.Cerrar", ex); }

            // Each dispose is guarded separately, so the fields below are always set to null even
            // if a dispose throws.
            try { _eventHandler?.Dispose(); } catch (Exception ex) { ErrorLogger.LogException("Cuantificacion", "Command.Cerrar", ex); }
            try { _serviceProvider?.Dispose(); } catch (Exception ex) { ErrorLogger.LogException("Cuantificacion", "Command.Cerrar", ex); }

            _eventHandler = null;
            _serviceProvider = null;
            _window = null;
            _uiApp = null;
            _docPathAbierto = null;
        }

        /// <summary>
        /// Registra en disco por que fallo la apertura de Cuantificacion: crea el directorio si hace
        /// falta y vuelca tipo, mensaje y traza (con hasta 10 excepciones internas) a un .log del dia.
        /// </summary>
        private static void RegistrarFalloDeApertura(Exception ex)
        {
            try
            {
                if (!Directory.Exists(Constants.LOG_DIR))
                    Directory.CreateDirectory(Constants.LOG_DIR);

                var sb = new StringBuilder();
                sb.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Error al abrir Cuantificacion");
                sb.AppendLine("Tipo: " + ex.GetType().FullName);
                sb.AppendLine("Mensaje: " + ex.Message);
                sb.AppendLine("Traza: " + ex.StackTrace);

                // Inner exceptions are walked up to ten levels; a chain of twelve writes levels 1
                // to 10 and drops the last two.
                var inner = ex.InnerException;
                int nivel = 1;
                while (inner != null && nivel <= 10)
                {
                    sb.AppendLine($"--- Interna #{nivel} ---");
                    sb.AppendLine("Tipo: " + inner.GetType().FullName);
                    sb.AppendLine("Mensaje: " + inner.Message);
                    sb.AppendLine("Traza: " + inner.StackTrace);
                    inner = inner.InnerException;
                    nivel++;
                }

                // One file per calendar day, named like yyyy-MM-dd.log; failures on the same day
                // are appended to the same file.
                string ruta = Path.Combine(Constants.LOG_DIR,
                    DateTime.Now.ToString("yyyy-MM-dd") + ".log");
                // Any error while writing is only passed to ErrorLogger, so logging can never
                // replace the Failed result with a new exception.
                File.AppendAllText(ruta, sb + Environment.NewLine);
            }
            catch (Exception e) { ErrorLogger.LogException("Cuantificacion", "Command.RegistrarFalloDeApertura", e); }
        }
    }

    /// <summary>
    /// Habilita el botón solo cuando hay un documento válido abierto (NO familia).
    /// </summary>
    public class PushButtonAvailability : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            try
            {
                var doc = applicationData?.ActiveUIDocument?.Document;
                // An exception while reading the active document disables the button instead of
                // letting the error reach Revit.
                return doc != null && !doc.IsFamilyDocument;
            }
            catch { return false; }
        }
    }
}
