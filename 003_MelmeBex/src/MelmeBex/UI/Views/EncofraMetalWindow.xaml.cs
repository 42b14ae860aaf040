/*
 * Hosts the metal formwork tools: a header with removal and quantity buttons, a column of module
 * buttons, and a content area that holds one module view at a time. The footing module opens on
 * load, and the other buttons open the module named by their Tag. A single ManejadorMetal is
 * shared across the window: it is wrapped in an ExternalEvent, handed that event back, and passed
 * into every module view, while "remove all" calls it directly. The event is disposed when the
 * window closes, and a double-click on the header folds or unfolds the content.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.UI;
using MelmeBex.Commands.Cuantificacion;
using MelmeBex.Helpers.EncofraMetal;
using MelmeBex.Localization;
using MelmeBex.Models.EncofraMetal;

namespace MelmeBex.UI.Views
{
    public partial class EncofraMetalWindow : Window
    {
        private readonly UIApplication _uiApp;
        private readonly ManejadorMetal _manejador = new ManejadorMetal();
        private readonly ExternalEvent _evento;
        private double _altoDesplegado;
        private bool _plegada;

        public EncofraMetalWindow(UIApplication uiApp)
        {
            _uiApp = uiApp ?? throw new ArgumentNullException(nameof(uiApp));
            InitializeComponent();
            _evento = ExternalEvent.Create(_manejador);
            // The handler can only receive its event after Create has built it from that same
            // handler, so these two lines must keep this order.
            _manejador.Enlazar(_evento);
            Closed += (s, e) => _evento.Dispose();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) => Abrir(ModuloMetal.Zapata);

        private void Modulo_Click(object sender, RoutedEventArgs e)
        {
            // The Tag text must match a ModuloMetal name, for example "Losa". A missing or unknown
            // Tag does nothing.
            if (sender is FrameworkElement fe && Enum.TryParse(fe.Tag?.ToString(), out ModuloMetal modulo)) Abrir(modulo);
        }

        private void Abrir(ModuloMetal modulo)
        {
            // Without an open document, no view is built and only a warning is shown.
            if (_uiApp.ActiveUIDocument?.Document == null)
            {
                Diagnostics2.Dialogs.Show(ManejadorMetal.Titulo, Lang.Get("Common_RevitContextUnavail"), Diagnostics2.Dialogs.MessageIcon.Warning);
                return;
            }
            // If the view constructor throws, the assignment never happens, so the previous module
            // stays on screen while the error is logged and shown.
            try { Anfitrion.Content = new EncofraMetalModuloView(_uiApp, _manejador, modulo); }
            catch (Exception ex) { Diagnostics2.ErrorLogger.Error("EncofraMetal", "EncofraMetalWindow.Abrir", ex.Message, ex);
                Diagnostics2.Dialogs.Show(ManejadorMetal.Titulo, string.Format(Lang.Get("Encofra_ModuleOpenError"), modulo, ex.Message), Diagnostics2.Dialogs.MessageIcon.Warning); }
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double-click folds the window. A single press drags it, and the exception DragMove
            // throws when the button is no longer pressed is ignored.
            if (e.ClickCount == 2) Plegar();
            else try { DragMove(); } catch (InvalidOperationException) { }
        }
        private void Plegar()
        {
            if (!_plegada)
            {
                // The height is captured before collapsing so unfolding can restore it. It is
                // restored only above 60: a stored 600 comes back, while a stored 50 leaves Height
                // unchanged.
                _altoDesplegado = ActualHeight;
                ContenidoPrincipal.Visibility = Visibility.Collapsed;
                StatusIndicator.Background = (System.Windows.Media.Brush)FindResource("MacOSOrange");
            }
            else
            {
                ContenidoPrincipal.Visibility = Visibility.Visible;
                StatusIndicator.Background = (System.Windows.Media.Brush)FindResource("MacOSGreen");
                if (_altoDesplegado > 60) Height = _altoDesplegado;
            }
            _plegada = !_plegada;
        }

        private void EliminarTodo_Click(object sender, RoutedEventArgs e)
        {
            var doc = _uiApp.ActiveUIDocument?.Document;
            // With no active document, the click is ignored.
            if (doc != null) _manejador.Quitar(doc, null, null);
        }

        private void Cuantificacion_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Command.OpenFromUiApp(_uiApp, out var error);
                // An error reported through the out parameter is turned into an exception, so it
                // reaches the same dialog as a thrown failure.
                if (!string.IsNullOrEmpty(error)) throw new InvalidOperationException(error);
            }
            catch (Exception ex)
            {
                Diagnostics2.Dialogs.Show(Lang.Get("Encofra_SendToQuantTitle"), string.Format(Lang.Get("Encofra_CuantificacionError"), ex.Message), Diagnostics2.Dialogs.MessageIcon.Error);
            }
        }

        private void Minimizar_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void Cerrar_Click(object sender, RoutedEventArgs e) => Close();
    }
}
