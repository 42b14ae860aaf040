/*
 * Frameless window bound to a LiveLocationPanelViewModel, whose own title bar drags the window and
 * whose buttons minimize or close it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RalnoVan.UI.ViewModels;

namespace RalnoVan.UI.Views
{
    public partial class LiveLocationWindow : Window
    {
        /// <summary>ViewModel asociado a la ventana (<c>DataContext</c>).</summary>
        public LiveLocationPanelViewModel Modelo { get; }

        /// <summary>Construye la ventana con su <paramref name="modelo"/> de enlace.</summary>
        public LiveLocationWindow(LiveLocationPanelViewModel modelo)
        {
            InitializeComponent();
            // A null model throws before DataContext is set, so the bindings never see null.
            Modelo = modelo ?? throw new ArgumentNullException(nameof(modelo));
            this.DataContext = Modelo;
        }

        /// <summary>Muestra un aviso interno del panel, coloreado por su tipo.</summary>
        public void Mostrar(string texto, NotifyType tipo)
        {
            TxtAviso.Text = texto;
            TxtAviso.Foreground = tipo switch
            {
                NotifyType.Error => System.Windows.Media.Brushes.Firebrick,
                NotifyType.Warning => System.Windows.Media.Brushes.DarkOrange,
                NotifyType.Success => System.Windows.Media.Brushes.ForestGreen,
                _ => System.Windows.Media.Brushes.DimGray,
            };
        }

        private void CustomTitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove is called only for the left button, because it needs the left button held
            // down when called.
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            {
                this.DragMove();
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void CloseWindow_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
