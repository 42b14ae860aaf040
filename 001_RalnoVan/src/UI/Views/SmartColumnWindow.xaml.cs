/*
 * Hosts the column and footing placer around its view model, which owns the data and the apply
 * command. Changing mode is two steps: set Mode on the view model, then call AplicarModo, which
 * reads IsColumnMode back to restyle the mode buttons and swap the side panels. Zoom buttons go
 * straight to the canvas. A preview key handler turns Enter into committing the focused field and
 * Ctrl+Enter into the apply command.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using RalnoVan.Helpers;
using RalnoVan.UI.ViewModels;

namespace RalnoVan.UI.Views
{
    /// <summary>
    /// Ventana del placer unificado de columna y zapata. Code-behind acotado al cambio
    /// de modo (dos render-trees swapeados por visibilidad) y al zoom del lienzo.
    /// </summary>
    public partial class SmartColumnWindow : Window
    {
        private readonly SmartColumnViewModel _vm;

        public SmartColumnWindow(SmartColumnViewModel viewModel)
        {
            // The null check runs before InitializeComponent, so a missing view model fails before
            // any bindings are created.
            _vm = viewModel ?? throw new System.ArgumentNullException(nameof(viewModel));
            InitializeComponent();
            DataContext = _vm;
            WindowConfigService.Attach(this);
            // The markup always shows PanelColumna first. Applying the mode on Loaded brings the
            // panels in line with whatever mode the view model starts in.
            Loaded += (_, _) => { AplicarModo(); Lienzo.Focus(); };
        }

        // ------------------------------------------------------------------
        // Chrome
        // ------------------------------------------------------------------

        private void BtnModeColumn_Click(object sender, RoutedEventArgs e)
        {
            // Mode must be set before AplicarModo, which reads IsColumnMode rather than this
            // handler's choice.
            _vm.Mode = PlacerMode.Column;
            AplicarModo();
        }

        private void BtnModeFooting_Click(object sender, RoutedEventArgs e)
        {
            _vm.Mode = PlacerMode.Footing;
            AplicarModo();
        }

        private void AplicarModo()
        {
            // Resalta el modo activo y muestra su panel.
            bool columna = _vm.IsColumnMode;
            // FindResource throws if either style key cannot be found from this window.
            BtnModeColumn.Style = (Style)FindResource(columna ? "PrimaryButton" : "SecondaryButton");
            BtnModeFooting.Style = (Style)FindResource(columna ? "SecondaryButton" : "PrimaryButton");
            PanelColumna.Visibility = columna ? Visibility.Visible : Visibility.Collapsed;
            PanelZapata.Visibility = columna ? Visibility.Collapsed : Visibility.Visible;
            // The fill button appears only in column mode.
            BtnFill.Visibility = columna ? Visibility.Visible : Visibility.Collapsed;
            Lienzo.Focus();
        }

        /// <summary>
        /// 1.25 and 0.8 are reciprocals (1.25 × 0.8 = 1), so one zoom in followed by one zoom out
        /// returns to the same scale.
        /// </summary>
        private void BtnZoomIn_Click(object sender, RoutedEventArgs e) => Lienzo.Zoom(1.25);

        private void BtnZoomOut_Click(object sender, RoutedEventArgs e) => Lienzo.Zoom(0.8);

        private void BtnZoomFit_Click(object sender, RoutedEventArgs e) => Lienzo.Ajustar();

        /// <summary>
        /// Enter confirma el campo con foco y Ctrl+Enter dispara la accion
        /// de la tarea activa.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only Return is handled here. Every other key passes through untouched.
            if (e.Key != Key.Return) return;
            if (Keyboard.FocusedElement is TextBox box)
            {
                // Un Enter suelto dentro de un campo confirma el valor escrito;
                // Ctrl+Enter continua y cae a la rama de abajo.
                box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                // Handled is set even for a plain Enter, so the key goes no further once the
                // field's binding has been pushed.
                e.Handled = true;
                if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
            }
            // This is also reached for Ctrl+Enter with focus outside a text box. When CanExecute
            // is false, the key is left unhandled.
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0 && _vm.AplicarCommand.CanExecute(null))
            {
                _vm.AplicarCommand.Execute(null);
                e.Handled = true;
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
