/*
 * Hosts the contracts view on the given ContractViewModel, which becomes the DataContext, and
 * provides its own title bar actions for drag, minimize, maximize toggle and close.
 */
using System;
using System.Windows;
using App.BrickEdges;
using MelmeBex.Localization;

namespace MelmeBex.UI.Views
{
    public partial class ContratosWindow : Window
    {
        private readonly ContractViewModel _viewModel;

        public ContratosWindow(ContractViewModel viewModel)
        {
            // Null is rejected before InitializeComponent, so bindings never see a missing view
            // model.
            _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            InitializeComponent();

            DataContext = _viewModel;
            Title = Lang.Get("Contratos_Title");
            // The window calls Shutdown on the view model when it closes, so the view model's
            // lifetime is tied to this window.
            Closed += (_, __) => _viewModel.Shutdown();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            {
                DragMove();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            // Toggles between maximized and normal; a minimized window also goes to maximized.
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }
    }
}
