/*
 * The window is a thin view over RevitNavisworksViewModel. It sets the view model as DataContext
 * and gives the view model a reference back to the window before the XAML loads, so bindings
 * resolve on first load. It also handles dragging, minimizing and closing, and routes a
 * double-click in the clash grid to the view model's show-clash command.
 */
using System;
using System.Windows;
using System.Windows.Input;
using MelmeBex.Helpers.RevitNavisworks;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Vista del Revit↔Navisworks: ventana propia (pestañas + colores de botones).
    /// ViewModel puro, sin lógica.
    /// </summary>
    public partial class RevitNavisworksWindow : Window
    {
        private readonly RevitNavisworksViewModel _viewModel;

        public RevitNavisworksWindow(RevitNavisworksViewModel viewModel)
        {
            _viewModel = viewModel;
            DataContext = viewModel;
            viewModel.Ventana = this;
            InitializeComponent();
            // An empty name list is passed to the state persistence helper.
            ContractDocuments.ControlStatePersistence.AttachPersistence(this, Array.Empty<string>());
        }

        // Arrastre de ventana sin barra de título estándar
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Pressed state is checked because DragMove throws when the left button is not down.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
        private void BtnMinimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        // Doble clic sobre un choque = mostrar en 3D (mismo comando que el botón "Ver 3D").
        private void GridChoques_MouseDoubleClick(object sender, MouseButtonEventArgs e)
            => _viewModel.MostrarChoqueCommand.Execute(null);
    }
}
