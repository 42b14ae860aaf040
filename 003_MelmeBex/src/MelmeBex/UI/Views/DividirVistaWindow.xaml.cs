/*
 * Asks for a tile count and a split orientation and hands them back through Partes and Orientacion
 * once the dialog closes with a true result. The count is edited as text. Every path that changes
 * it (buttons, arrow keys, mouse wheel, losing focus, confirming) reads it with Leer and passes it
 * through AxisMath.ClampPartCount, so the box shows a clamped value after each step.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ContractDocuments;
using ViewTemplateDefaults;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Diálogo para elegir los mosaicos deseados y la forma de dividir.
    /// </summary>
    public partial class DividirVistaWindow : Window
    {
        /// <summary>
        /// Cantidad de mosaicos que conservará <c>DividirVista</c>.
        /// </summary>
        public int Partes { get; private set; } = 2;

        /// <summary>
        /// Orientación de los mosaicos.
        /// </summary>
        public SplitOrientation Orientacion { get; private set; } = SplitOrientation.Vertical;

        /// <summary>
        /// Inicializa el selector de mosaicos:
        /// el valor por defecto (2) queda normalizado y el campo recibe foco desde la carga visible.
        /// </summary>
        public DividirVistaWindow(string vista)
        {
            InitializeComponent();

            // A persistence failure is logged and ignored, so the dialog still opens.
            try
            {
                ControlStatePersistence.AttachPersistence(this, Array.Empty<string>());
            }
            catch (System.Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Views", "DividirVistaWindow.DividirVistaWindow", ex);
            }

            TxtVista.Text = vista;
            // The tooltip repeats the view name because the block trims long text with an
            // ellipsis.
            TxtVista.ToolTip = vista;
            Loaded += (_, _) =>
            {
                // Deferred to Loaded so the box is shown before it takes focus; selecting all lets
                // typing replace the default at once.
                Normalizar();
                TxtPartes.Focus();
                TxtPartes.SelectAll();
            };
        }

        private int Leer()
        {
            // Empty, non-numeric or out-of-int-range text falls back to 2 instead of failing.
            return int.TryParse(TxtPartes.Text?.Trim(), out int valor) ? valor : 2;
        }

        private void Normalizar() => TxtPartes.Text = AxisMath.ClampPartCount(Leer()).ToString();

        private void Cambiar(int paso)
        {
            // Steps from the parsed value, then clamps: with text "3" and +1 the box shows
            // ClampPartCount(4); unparsable text steps from 2.
            TxtPartes.Text = AxisMath.ClampPartCount(Leer() + paso).ToString();
            // Moves the caret after the new value so further typing appends to it.
            TxtPartes.CaretIndex = TxtPartes.Text.Length;
        }

        private void BtnMenos_Click(object sender, RoutedEventArgs e) => Cambiar(-1);

        private void BtnMas_Click(object sender, RoutedEventArgs e) => Cambiar(+1);

        /// <summary>
        /// Admite solo caracteres numéricos en el campo (la longitud se limita después, en Normalizar).
        /// </summary>
        private void TxtPartes_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Rejects any input containing a non-digit, including a minus sign, so negative counts
            // cannot be typed.
            e.Handled = !e.Text.All(char.IsDigit);
        }

        private void TxtPartes_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The keys are marked handled so they only step the value and do not also act on the
            // caret.
            if (e.Key == Key.Up) { Cambiar(+1); e.Handled = true; }
            else if (e.Key == Key.Down) { Cambiar(-1); e.Handled = true; }
        }

        private void TxtPartes_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Any positive wheel delta is one step regardless of its size; handling the event
            // stops the wheel from reaching parent controls.
            Cambiar(e.Delta > 0 ? +1 : -1);
            e.Handled = true;
        }

        private void TxtPartes_LostFocus(object sender, RoutedEventArgs e) => Normalizar();

        private void BtnSeleccionar_Click(object sender, RoutedEventArgs e)
        {
            // Partes comes from the clamped text before the box is normalized, so the two end up
            // equal.
            Partes = AxisMath.ClampPartCount(Leer());
            // Anything but a checked Horizontal button gives Vertical.
            Orientacion = RbHorizontal.IsChecked == true
                ? SplitOrientation.Horizontal
                : SplitOrientation.Vertical;
            Normalizar();
            // Setting DialogResult closes the window; on cancel, Partes and Orientacion keep their
            // defaults.
            DialogResult = true;
        }

        /// <summary>
        /// Shared by the Cancelar button and the title-bar ✕; Partes and Orientacion are left
        /// unchanged.
        /// </summary>
        private void BtnCancelar_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is only attempted while the left button is down; other states return early.
            if (e.ButtonState != MouseButtonState.Pressed) return;
            try { DragMove(); }
            catch (System.Exception ex) { Diagnostics2.ErrorLogger.LogException("Views", "DividirVistaWindow.TitleBar_MouseLeftButtonDown", ex); }
        }
    }
}
