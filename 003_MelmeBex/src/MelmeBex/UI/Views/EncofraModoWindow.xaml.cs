/*
 * Lets the user choose between elements and faces before starting formwork through
 * EncofraFlujo.Trabajo. It also runs maintenance actions (reload, send, delete) on the whole
 * document through a shared handler exposed by EncofraFlujo. For each maintenance run, the window
 * writes the action and a completion callback onto that handler, disables the three maintenance
 * buttons, and launches it. The callback re-enables the buttons and shows the summary on the
 * window's thread. Delete runs only after a Yes/No confirmation.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.UI;
using MelmeBex.Helpers.EncofraModelado;
using MelmeBex.Localization;
using MelmeBex.Models.EncofraModelado;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Ventana inicial de Encofra: elige si el encofrado se trabaja sobre los elementos Encofra o sobre sus CARAS y desde
    /// aquí se lanza el flujo. Esta ventana sólo lee la elección, dispara el flujo y refleja el resultado.
    /// </summary>
    public partial class EncofraModoWindow : Window
    {
        private readonly UIApplication _uiApp;
        private const string TITULO = "Encofra";

        public EncofraModoWindow(UIApplication uiApp)
        {
            InitializeComponent();
            ContractDocuments.ControlStatePersistence.AttachPersistence(this);
            _uiApp = uiApp ?? throw new ArgumentNullException(nameof(uiApp));
        }

        private void BtnAceptar_Click(object sender, RoutedEventArgs e)
        {
            // Any state other than Caras being checked, including null, selects SinCaras.
            var modo = RbCaras.IsChecked == true ? EncofraModo.Caras : EncofraModo.Elementos;
            // Trabajo is started without disabling any button or waiting for a result.
            EncofraFlujo.Trabajo(_uiApp, modo);
        }

        /// <summary>Recargar desde los parámetros los Encofra del documento, sin seleccionar.</summary>
        private void BtnRecargar_Click(object sender, RoutedEventArgs e) => Mantener(EncofraAccion.Recargar);

        /// <summary>Enviar a cuantificación el Encofra del documento, sin seleccionar (omite lo ya enviado).</summary>
        private void BtnEnviar_Click(object sender, RoutedEventArgs e) => Mantener(EncofraAccion.Enviar);

        /// <summary>Borrar los Encofra del documento entero; piden confirmación por ser irreversible.</summary>
        private void BtnBorrar_Click(object sender, RoutedEventArgs e)
        {
            var confirmar = new TaskDialog(TITULO)
            {
                MainInstruction = Lang.Get("EncofraM_ConfirmarBorrado"),
                CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                DefaultButton = TaskDialogResult.No
            };
            // Only an explicit Yes continues; No, which is the default, or closing the dialog
            // cancels.
            if (confirmar.Show() != TaskDialogResult.Yes) return;
            Mantener(EncofraAccion.Borrar);
        }

        /// <summary>
        /// Pone en cola la operación y la lanza. El servicio la ejecuta y al terminar entrega un resumen que se muestra
        /// en un aviso; los botones quedan desactivados mientras corre.
        /// </summary>
        private void Mantener(EncofraAccion accion)
        {
            // The handler is shared, so Accion and AlTerminar are overwritten on every call and
            // must be set before LanzarMantenimiento. Disabling the buttons first keeps another
            // maintenance click from replacing them mid-run.
            var tarea = EncofraFlujo.ManejadorMantenimiento;
            tarea.Accion = accion;
            tarea.AlTerminar = Terminado;
            Habilitar(false);
            EncofraFlujo.LanzarMantenimiento();
        }

        private void Terminado(string resumen)
        {
            // Invoke runs the update on the window's thread, whichever thread calls the callback.
            Dispatcher.Invoke(() =>
            {
                if (!IsLoaded) return; // la ventana pudo cerrarse antes de que terminara el proceso
                Habilitar(true);
                // An empty or whitespace summary shows no message, but the buttons are still
                // re-enabled.
                if (!string.IsNullOrWhiteSpace(resumen)) TaskDialog.Show(TITULO, resumen);
            });
        }

        private void Habilitar(bool activo)
        {
            BtnRecargar.IsEnabled = activo;
            BtnEnviar.IsEnabled = activo;
            BtnBorrar.IsEnabled = activo;
        }

        // Permite arrastrar la ventana sin marco del sistema.
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A failed drag is logged, not shown to the user.
            try { DragMove(); } catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Views", "EncofraModoWindow.TitleBar_MouseLeftButtonDown", ex); }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
    }
}
