/*
 * The bridge window has no XAML: this part builds its layout in code. A title bar carries the
 * title, minimize and close (dragging moves the window); below it the connection and sync status,
 * one button per command of PuenteCsiViewModel, and the event log. Captions come from Lang under
 * the CSI_ keys.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using MelmeBex.Localization;

namespace MelmeBex.UI.Views
{
    public partial class PuenteCsiWindow : Window
    {
        /// <summary>
        /// Builds the whole layout, and every binding resolves against the DataContext: each
        /// button's caption is CSI_Btn plus its name, and its command is the property of that name
        /// plus Command, e.g. Connect binds ConnectCommand.
        /// </summary>
        private void InitializeComponent()
        {
            Width = 560;
            Height = 640;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.CanResizeWithGrip;
            SetBinding(TitleProperty, new Binding("Titulo"));

            var barra = new DockPanel { Margin = new Thickness(8) };
            barra.MouseLeftButtonDown += Window_MouseLeftButtonDown;
            var cerrar = new Button { Content = "✕", Width = 28 };
            cerrar.Click += BtnClose_Click;
            var minimizar = new Button { Content = "—", Width = 28 };
            minimizar.Click += BtnMinimize_Click;
            DockPanel.SetDock(cerrar, Dock.Right);
            DockPanel.SetDock(minimizar, Dock.Right);
            barra.Children.Add(cerrar);
            barra.Children.Add(minimizar);
            var titulo = new TextBlock { FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            titulo.SetBinding(TextBlock.TextProperty, new Binding("Titulo"));
            barra.Children.Add(titulo);

            var estado = new StackPanel { Margin = new Thickness(8, 0, 8, 8) };
            foreach (var ruta in new[] { "ConnectionStatusText", "SyncStatusText" })
            {
                var t = new TextBlock { TextWrapping = TextWrapping.Wrap };
                t.SetBinding(TextBlock.TextProperty, new Binding(ruta));
                estado.Children.Add(t);
            }

            var botones = new WrapPanel { Margin = new Thickness(8, 0, 8, 8) };
            foreach (var nombre in new[] { "Connect", "Disconnect", "BrowseHost", "Desbloquear", "FullSync", "SyncNow", "RevisarDiferencias",
                                           "LlevarARebar", "ImportResults", "Analizar", "ApplyOverlay", "ClearOverlay", "ExportReport", "OpenLogFolder" })
            {
                var b = new Button { Content = Lang.Get("CSI_Btn" + nombre), Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(8, 2, 8, 2) };
                b.SetBinding(Button.CommandProperty, new Binding(nombre + "Command"));
                botones.Children.Add(b);
            }

            var registro = new ListBox { Margin = new Thickness(8, 0, 8, 8) };
            registro.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("EventLog"));

            var raiz = new DockPanel();
            DockPanel.SetDock(barra, Dock.Top);
            DockPanel.SetDock(estado, Dock.Top);
            DockPanel.SetDock(botones, Dock.Top);
            raiz.Children.Add(barra);
            raiz.Children.Add(estado);
            raiz.Children.Add(botones);
            raiz.Children.Add(registro);
            Content = raiz;
        }
    }
}
