/*
 * Coordinates the modeless formwork windows with model changes. Windows never edit the model
 * directly; they raise one of two external events, whose handlers are created once and shared
 * through static properties. Preparar must run before LanzarModelado or LanzarMantenimiento,
 * because those raise the stored events and do nothing while the events are null. Preparar also
 * reloads the wall and floor types of the active document. Only one window is tracked at a time:
 * Modo and Trabajo go through Mostrar, which swaps the tracked window and closes the previous one
 * after the new one is shown.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using MelmeBex.Models.EncofraModelado;
using MelmeBex.UI.Views;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Diagnostics2;

namespace MelmeBex.Helpers.EncofraModelado
{
    /// <summary>
    /// Control del flujo de modelado. Las ventanas no tocan el modelo: cada botón se lo pasa a un
    /// ExternalEvent y la ventana se queda abierta entre llamada y llamada.
    /// </summary>
    public static class EncofraFlujo
    {
        /// <summary>
        /// These lists are replaced whole by Preparar and never edited in place. They stay empty
        /// until a document has been prepared.
        /// </summary>
        private static List<EncofraTipoItem> _tiposMuro = new List<EncofraTipoItem>();
        private static List<EncofraTipoItem> _tiposSuelo = new List<EncofraTipoItem>();

        /// <summary>
        /// Qué ventana está abierta (modo / elementos / caras). Una sola a la vez: abrir otra cierra
        /// la anterior.
        /// </summary>
        private static Window _abierta;

        /// <summary>
        /// False both before the window has loaded and after it has closed.
        /// </summary>
        public static bool HayVentana
        {
            get { return _abierta != null && _abierta.IsLoaded; }
        }

        private static EncofraModeladoHandler _manejadorModelado;
        private static ExternalEvent _eventoModelado;
        private static EncofraMantenimientoHandler _manejadorMantenimiento;
        private static ExternalEvent _eventoMantenimiento;

        public static EncofraModeladoHandler ManejadorModelado
        {
            // Created on first access. The same instance is later wrapped by the external event,
            // so window code and event share one handler.
            get { return _manejadorModelado ?? (_manejadorModelado = new EncofraModeladoHandler()); }
        }

        public static EncofraMantenimientoHandler ManejadorMantenimiento
        {
            get { return _manejadorMantenimiento ?? (_manejadorMantenimiento = new EncofraMantenimientoHandler()); }
        }

        public static IReadOnlyList<EncofraTipoItem> TiposMuro
        {
            get { return _tiposMuro; }
        }

        public static IReadOnlyList<EncofraTipoItem> TiposSuelo
        {
            get { return _tiposSuelo; }
        }

        /// <summary>
        /// Crea los eventos externos una sola vez y recarga los tipos de muro y suelo del documento activo.
        /// </summary>
        public static void Preparar(UIApplication uiApp)
        {
            try
            {
                // Each event is created only once per session. Later calls reuse it, and it keeps
                // wrapping the same handler instance.
                if (_eventoModelado == null) _eventoModelado = ExternalEvent.Create(ManejadorModelado);
                if (_eventoMantenimiento == null) _eventoMantenimiento = ExternalEvent.Create(ManejadorMantenimiento);
            }
            catch (Exception ex)
            { ErrorLogger.LogException("EncofraModelado", "EncofraFlujo.Preparar", ex.Message, ex); }

            // Without an active document, the previous type lists are kept.
            Document doc = uiApp?.ActiveUIDocument?.Document;
            if (doc == null) return;

            _tiposMuro = EncofraTipos.Muros(doc);
            _tiposSuelo = EncofraTipos.Suelos(doc);
        }

        /// <summary>Huella del documento activo, para no arrastrar tipos de uno a otro.</summary>
        public static string ClaveDocumento(Document doc)
        {
            // Joins title and path with "|". An unsaved document has an empty path, so the key
            // then rests on the title alone.
            return doc == null ? string.Empty : (doc.Title ?? string.Empty) + "|" + (doc.PathName ?? string.Empty);
        }

        public static void Lanzar(ExternalEvent evento)
        {
            // A null event, before Preparar has run, is a silent no-op. A failed raise is only
            // logged.
            try { evento?.Raise(); }
            catch (Exception ex)
            { ErrorLogger.LogException("EncofraModelado", "EncofraFlujo.Lanzar", ex.Message, ex); }
        }

        public static void LanzarModelado() { Lanzar(_eventoModelado); }
        public static void LanzarMantenimiento() { Lanzar(_eventoMantenimiento); }

        /// <summary>Enfoca la ventana abierta o no hace nada si no hay.</summary>
        public static void Activar()
        {
            if (_abierta == null) return;
            // The window is restored from minimized first, so that Activate brings up a visible
            // window.
            if (_abierta.WindowState == System.Windows.WindowState.Minimized) _abierta.WindowState = System.Windows.WindowState.Normal;
            _abierta.Activate();
        }

        /// <summary>Ventana 0 — elegir Elementos o Caras.</summary>
        public static void Modo(UIApplication uiApp)
        {
            Mostrar(new EncofraModoWindow(uiApp), uiApp);
        }

        /// <summary>Ventana 1/2 según el modo. Modeless — uiApp solo fija el dueño.</summary>
        public static void Trabajo(UIApplication uiApp, EncofraModo modo)
        {
            // Any mode other than Caras opens the elements window.
            Window nueva = modo == EncofraModo.Caras
                ? (Window)new EncofraCarasWindow(uiApp)
                : new EncofraElementosWindow(uiApp);
            Mostrar(nueva, uiApp);
        }

        /// <summary>
        /// Abre la nueva y cierra la anterior solo cuando esta ya se ve: el cierre de la antigua no
        /// suelta a la nueva porque solo se olvida la ventana si sigue siendo la abierta.
        /// </summary>
        private static void Mostrar(Window nueva, UIApplication uiApp)
        {
            Window anterior = _abierta;
            // The new window is tracked before it is shown, but HayVentana stays false until it
            // has loaded.
            _abierta = nueva;
            nueva.Closed += (s, e) =>
            {
                // This check keeps a late Closed event from an older window from clearing a newer
                // one.
                if (ReferenceEquals(_abierta, nueva)) _abierta = null;
            };

            try
            {
                // Making Revit's main window the owner keeps this one above it. If that fails, the
                // window still opens without an owner.
                IntPtr hwnd = uiApp.MainWindowHandle;
                if (hwnd != IntPtr.Zero) new System.Windows.Interop.WindowInteropHelper(nueva).Owner = hwnd;
            }
            catch (Exception ex)
            { ErrorLogger.LogException("EncofraModelado", "EncofraFlujo.Mostrar", ex); }

            nueva.Show();
            // The previous window closes only after the new one is shown. Its Closed handler finds
            // it is no longer tracked and leaves _abierta alone.
            try { anterior?.Close(); }
            catch (Exception ex)
            { ErrorLogger.LogException("EncofraModelado", "EncofraFlujo.Mostrar", ex); }
        }
    }
}
