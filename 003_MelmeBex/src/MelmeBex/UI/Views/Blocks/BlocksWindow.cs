/*
 * The block library's window, built in code as no XAML exists: a header with the user's name and
 * the ways to the start page, the saved and the recent families and the settings, over a frame
 * that opens on HomePage. Ctrl + mouse wheel zooms the shown page (BlocksContext.LayoutScale, from
 * 0.6 to 1.6). A clicked family is fetched off the UI thread (a cloud family is downloaded), then
 * loaded into the model through BlocksFamilyLauncher and put first in the history.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using MelmeBex.Localization;
using MelmeBex.Models.Blocks;
using MelmeBex.Services.Blocks;
using MelmeBex.UI.Views.Blocks.Pages;

namespace MelmeBex.UI.Views.Blocks
{
    public sealed class BlocksWindow : Window
    {
        private readonly Frame _marco = new Frame { NavigationUIVisibility = NavigationUIVisibility.Hidden };
        private readonly TextBlock _avatar = new TextBlock { FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        private readonly HomePage _inicio;

        /// <summary>The settings the pages read and change; read again from the store before the settings page.</summary>
        public BlocksSettings Settings { get; private set; } = BlocksSettingsStore.Load();

        public BlocksWindow()
        {
            Title = "Blocks BIM";
            Width = 900;
            Height = 640;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            var cabecera = new DockPanel { Margin = new Thickness(12, 8, 12, 0) };
            cabecera.Children.Add(_avatar);
            var accesos = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            accesos.Children.Add(Acceso("Blocks_Inicio", () => _marco.Navigate(_inicio)));
            accesos.Children.Add(Acceso("Blocks_Guardados", () => NavigateToFamilyGrid(Lang.Get("Blocks_Guardados"), BlocksLibraryService.FavoritesSource, null)));
            accesos.Children.Add(Acceso("Blocks_Recientes", () => NavigateToFamilyGrid(Lang.Get("Blocks_Recientes"), BlocksLibraryService.HistorySource, null)));
            accesos.Children.Add(Acceso("Blocks_Configuracion", NavigateToSettings));
            cabecera.Children.Add(accesos);
            DockPanel.SetDock(cabecera, Dock.Top);
            Content = new DockPanel { Children = { cabecera, _marco } };

            PreviewMouseWheel += (s, e) =>
            {
                if (Keyboard.Modifiers != ModifierKeys.Control) return;
                e.Handled = true;
                BlocksContext.LayoutScale = Math.Max(0.6, Math.Min(1.6, Math.Round(BlocksContext.LayoutScale + (e.Delta > 0 ? 0.1 : -0.1), 1)));
                (_marco.Content as IBlocksZoomable)?.ApplyLayoutScale(BlocksContext.LayoutScale);
            };

            ActualizarAvatar();
            _inicio = new HomePage(this);
            // A frame keeps its pages from the window's resources, so the page gets the style itself.
            _inicio.Resources["BloquesPastilla"] = Pastilla();
            _marco.Navigate(_inicio);
        }

        public void NavigateToFamilyGrid(string title, string source, string? searchTerm) =>
            _marco.Navigate(new FamilyGridPage(this, title, source, searchTerm));

        public void NavigateToSettings()
        {
            // History and favourites change in the store while the window is open; the settings
            // page saves this object whole.
            Settings = BlocksSettingsStore.Load();
            _marco.Navigate(new SettingsPage(this));
        }

        public void ActualizarAvatar() =>
            _avatar.Text = string.IsNullOrWhiteSpace(Settings.UserName) ? Lang.Get("Blocks_UsuarioPorDefecto") : Settings.UserName.Trim();

        /// <summary>Places the family in the active model; the page's status shows the progress, then the outcome or the error.</summary>
        public async Task ColocarFamiliaAsync(BlocksFamilyItem familia, Action<string?> estado)
        {
            try
            {
                estado(string.Format(Lang.Get("Blocks_Colocando"), familia.Name));
                var ruta = await Task.Run(() => BlocksLibraryService.DescargarFamilia(familia));
                var cargada = new TaskCompletionSource<bool>();
                BlocksFamilyLauncher.Load(ruta, () => cargada.TrySetResult(true), familia.CategoryName);
                await cargada.Task;
                BlocksSettingsStore.AddHistory(ruta);
                estado(string.Format(Lang.Get("Blocks_Colocada"), familia.Name));
            }
            catch (Exception ex)
            {
                BlocksLog.Error("No se pudo colocar " + familia.Name, ex);
                estado(Lang.Get("Blocks_ErrorColocar") + ex.Message);
            }
        }

        private static Button Acceso(string clave, Action alPulsar)
        {
            var boton = new Button { Content = Lang.Get(clave), Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(10, 2, 10, 2) };
            boton.Click += (s, e) => alPulsar();
            return boton;
        }

        /// <summary>The category pills' style (HomePage): the pill tagged "sel" is bold.</summary>
        private static Style Pastilla()
        {
            var estilo = new Style(typeof(Button));
            estilo.Setters.Add(new Setter(MarginProperty, new Thickness(0, 0, 6, 0)));
            estilo.Setters.Add(new Setter(PaddingProperty, new Thickness(12, 3, 12, 3)));
            var seleccionada = new Trigger { Property = TagProperty, Value = "sel" };
            seleccionada.Setters.Add(new Setter(FontWeightProperty, FontWeights.Bold));
            estilo.Triggers.Add(seleccionada);
            return estilo;
        }
    }
}
