/*
 * Hosts the unit-price editor in a separate modal window for one budget item. Guardar writes the
 * editor's analysis into that item, and Cancelar closes without calling the editor, while Editar
 * reports which button closed the window.
 */
using System.Windows;
using MelmeBex.Models.Costos;
using MelmeBex.Localization;
using ContractDocuments;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Ventana detachada de edición del APU de una partida. Envuelve al
    /// <see cref="CostosAPUEditorControl"/> con Guardar/Cancelar propios, para
    /// que el APU se trabaje a pantalla completa en lugar de comprimido dentro
    /// de la hoja de tiempo.
    /// </summary>
    public partial class CostosAPUWindow : Window
    {
        /// <summary>
        /// Each window gets its own editor instance, loaded in the constructor and placed in the
        /// Contenido host.
        /// </summary>
        private readonly CostosAPUEditorControl _editor = new CostosAPUEditorControl();

        private CostosAPUWindow(Partida partida)
        {
            InitializeComponent();
            Title = string.Format(Lang.Get("Costos_EditAPUTitle"), partida.Codigo);
            _editor.CargarPartida(partida);
            Contenido.Content = _editor;
        }

        /// <summary>
        /// Abre la ventana de edición del APU de la partida. Devuelve true si el
        /// usuario guardó (cambios aplicados en memoria; el "Guardar" final del
        /// presupuesto las persiste).
        /// </summary>
        public static bool Editar(Window dueno, Partida partida)
        {
            var ventana = new CostosAPUWindow(partida);
            // Owner is set only when the passed window is visible; otherwise the window is centred
            // on screen.
            if (dueno != null && dueno.IsVisible)
                ventana.Owner = dueno;
            else
                ventana.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            WindowHelper.ApplyRoundedCorners(ventana);

            // Closing the window any other way than Guardar, such as Cancelar or the close box,
            // yields false.
            return ventana.ShowDialog() == true;
        }

        private void Guardar_Click(object sender, RoutedEventArgs e)
        {
            // Copies the analysis and its positive total into the item before DialogResult ends
            // the dialog.
            _editor.GuardarEnPartida();
            DialogResult = true;
            Close();
        }

        private void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
