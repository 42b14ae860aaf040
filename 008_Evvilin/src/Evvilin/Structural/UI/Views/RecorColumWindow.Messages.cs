/*
 * Message boxes and dragging for the borderless column window.
 */
using System.Windows;
using System.Windows.Input;

namespace Evvilin.Structural.UI.Views
{
    public partial class RecorColumWindow
    {
        private void ShowError(string mensaje) =>
            MessageBox.Show(this, mensaje, Title, MessageBoxButton.OK, MessageBoxImage.Error);

        private void ShowWarning(string mensaje) =>
            MessageBox.Show(this, mensaje, Title, MessageBoxButton.OK, MessageBoxImage.Warning);

        /// <summary>
        /// Starts dragging the borderless window from a left-button press. DragMove is only valid
        /// while the left button is down, and the ChangedButton check makes sure it is.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }
    }
}
