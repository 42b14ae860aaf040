/*
 * Sets the given PuenteCsiViewModel as the DataContext and gives it a reference back to this
 * window. It then attaches control-state persistence with an empty name list and provides close,
 * minimize and drag actions for the custom title bar.
 */
using System;
using MelmeBex.Helpers.RevitETABS;
using System.Windows;
using System.Windows.Input;
using ContractDocuments;

namespace MelmeBex.UI.Views
{
    public partial class PuenteCsiWindow
    {
        public PuenteCsiWindow(PuenteCsiViewModel viewModel)
        {
            DataContext = viewModel;
            viewModel.Ventana = this;
            InitializeComponent();
            ControlStatePersistence.AttachPersistence(this, Array.Empty<string>());
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
        private void BtnMinimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Dragging starts only while the left button is still down.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }
    }
}
