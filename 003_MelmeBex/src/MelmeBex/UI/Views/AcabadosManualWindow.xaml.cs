/*
 * Builds a borderless window that hosts the finish-editing view and hands it what it needs to push
 * changes into Revit. The constructor creates one ApplyHandler wrapped in an ExternalEvent, plus
 * an ExternalEventDispatcher. It passes these, the window itself and any preselected host rooms,
 * linked rooms or face references to AcabadosManualCrearView, which becomes the window's content.
 * The window reads no document data itself. The remaining handlers run the custom title bar: a
 * left-button drag moves the window, and two buttons minimize or close it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Input; // Necesario para MouseButtonEventArgs
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Diagnostics2;
using MelmeBex.Models.AcabadosManual;
using Finishes;
using MelmeBex.Localization;
namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Ventana de edición de acabados manuales - Guarda o actualiza datos
    /// </summary>
    public partial class AcabadosManualWindow : Window
    {
        private readonly UIApplication _uiApp;

        // --- Handlers Externos ---
        private readonly ApplyHandler _applyHandler;
        private readonly ExternalEvent _applyEvent;
        private readonly ExternalEventDispatcher _acciones;

        // --- Control de Contenido ---
        private AcabadosManualCrearView _crearView;

        /// <summary>
        /// Constructor principal. No carga datos del documento.
        /// </summary>
        /// <param name="uiApp">Aplicación de Revit</param>
        /// <param name="preselectedHostRooms">Lista de ElementIds de rooms del host seleccionados previamente (opcional)</param>
        /// <param name="preselectedLinkedRooms">Lista de rooms de vinculados seleccionados previamente (doc id + id + nombres)</param>
        public AcabadosManualWindow(UIApplication uiApp,
            List<ElementId> preselectedHostRooms = null,
            List<LinkedRoomRef> preselectedLinkedRooms = null,
            List<Reference> caras = null)
        {
            // The null check runs before the handler and event are created, so a missing
            // UIApplication fails before anything is registered with Revit.
            _uiApp = uiApp ?? throw new System.ArgumentNullException(nameof(uiApp));

            // 1. HANDLERS EXTERNOS
            _applyHandler = new ApplyHandler();
            // Revit only accepts ExternalEvent.Create from a valid API context, so this window
            // must be built while a command is running.
            _applyEvent = ExternalEvent.Create(_applyHandler);

            // 2. INICIALIZAR ACCIONES
            _acciones = new ExternalEventDispatcher();

            // TxtTitulo and HostCrear are only assigned by InitializeComponent, so they must not
            // be used before this call.
            InitializeComponent();
            // A null or empty face list keeps the default title from the XAML.
            if (caras != null && caras.Count > 0)
                TxtTitulo.Text = Lang.Get("Btn_AcabadosCaras");
            // The view gets the same handler and event instances created above; null preselection
            // lists are passed through unchanged.
            _crearView = new AcabadosManualCrearView(
                _uiApp,                                         // Argumento 1
                _applyHandler,                                  // Argumento 2
                _applyEvent,                                    // Argumento 3 
                this,                                           // Argumento 4
                preselectedHostRooms,                           // Argumento 5 
                preselectedLinkedRooms,                         // Argumento 6
                caras,                                          // Argumento 7
                _acciones                                       // Argumento 8
            );

            HostCrear.Content = _crearView;
        }

        // --- EVENTOS VENTANA ---
        private void Header_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                // DragMove throws if the left button is no longer pressed, so the exception is
                // logged instead of reaching WPF.
                try { DragMove(); }
                catch (Exception ex) { ErrorLogger.LogException("Views", "AcabadosManualWindow.Header_MouseDown", ex); }
            }
        }

        private void CustomTitleBar_MouseDown(object sender, MouseButtonEventArgs e) => Header_MouseDown(sender, e);
        private void Header_MouseEnter(object sender, MouseEventArgs e) { }
        private void Header_MouseLeave(object sender, MouseEventArgs e) { }

        // Evita que el clic en los botones llegue al borde principal
        private void StopPropagation(object sender, MouseButtonEventArgs e)
        {
            // Marks the button clicks as handled so their MouseLeftButtonUp does not bubble up to
            // MainBorder.
            e.Handled = true;
        }

        private void MainBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) { }
        private void MinimizeWindow_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void CloseWindow_Click(object sender, RoutedEventArgs e) => Close();
    }
}
