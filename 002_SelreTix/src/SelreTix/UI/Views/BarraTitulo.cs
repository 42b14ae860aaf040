/*
 * The windows draw their own title bar (WindowStyle None): pressing on it drags the window, and a
 * double click maximizes or restores it. Each window hands its title bar's press here.
 */
using System.Windows;
using System.Windows.Input;

namespace SelreTix.UI.Views
{
    internal static class BarraTitulo
    {
        internal static void Arrastrar(Window ventana, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            if (e.ClickCount == 2)
            {
                ventana.WindowState = ventana.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
                return;
            }
            ventana.DragMove();
        }
    }

    public partial class AutoNumeradoPuntosWindow
    {
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => BarraTitulo.Arrastrar(this, e);
    }

    public partial class VerificarPendientesWindow
    {
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => BarraTitulo.Arrastrar(this, e);
    }
}
