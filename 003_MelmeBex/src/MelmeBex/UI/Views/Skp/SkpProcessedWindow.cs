/*
 * The processed-families window, built in code: one card per family in the SketchUp catalogue
 * (ProcessedFamiliesService) with its thumbnail, name and category; the family just made is
 * selected. Colocar queues the chosen family's placement in the model.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MelmeBex.Localization;
using MelmeBex.Services.Skp;

namespace MelmeBex.UI.Views.Skp
{
    /// <summary>
    /// Code-built window that shows the processed-family catalogue as cards and starts placement of
    /// the selected family.
    /// </summary>
    public sealed class SkpProcessedWindow : Window
    {
        private readonly ListBox _lista = new ListBox { MinHeight = 300 };

        public SkpProcessedWindow(string resaltar)
        {
            Title = Lang.Get("MisFamilias_WindowTitle");
            Width = 520;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // Each catalogue entry becomes one card view model, in the order the service returns
            // them.
            var cards = ProcessedFamiliesService.Load().Select(ProcessedFamilyCardVm.From).ToList();
            _lista.ItemsSource = cards;
            _lista.ItemTemplate = Plantilla();
            // The first card whose family name equals resaltar is selected; with no match, or a
            // null name that matches no card, nothing is selected.
            _lista.SelectedItem = cards.FirstOrDefault(c => c.FamilyName == resaltar);
            // Scrolling only happens when a card was found, so the highlighted family is visible
            // when the window opens.
            if (_lista.SelectedItem != null) _lista.ScrollIntoView(_lista.SelectedItem);

            var colocar = new Button { Content = Lang.Get("Skp_Colocacion"), Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
            colocar.Click += (s, e) => Colocar();

            var raiz = new StackPanel { Margin = new Thickness(12) };
            raiz.Children.Add(_lista);
            raiz.Children.Add(colocar);
            Content = raiz;
        }

        /// <summary>
        /// Builds the card template in code: a horizontal row with a 64×64 thumbnail, then a stack
        /// holding the family name in semibold over its category in grey.
        /// </summary>
        private static DataTemplate Plantilla()
        {
            var fila = new FrameworkElementFactory(typeof(StackPanel));
            fila.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            var img = new FrameworkElementFactory(typeof(Image));
            img.SetValue(Image.WidthProperty, 64.0);
            img.SetValue(Image.HeightProperty, 64.0);
            img.SetBinding(Image.SourceProperty, new System.Windows.Data.Binding(nameof(ProcessedFamilyCardVm.ThumbImage)));
            var textos = new FrameworkElementFactory(typeof(StackPanel));
            textos.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 0, 0, 0));
            var nombre = new FrameworkElementFactory(typeof(TextBlock));
            nombre.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(ProcessedFamilyCardVm.FamilyName)));
            nombre.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            var cat = new FrameworkElementFactory(typeof(TextBlock));
            cat.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(ProcessedFamilyCardVm.Category)));
            cat.SetValue(TextBlock.ForegroundProperty, Brushes.Gray);
            textos.AppendChild(nombre);
            textos.AppendChild(cat);
            fila.AppendChild(img);
            fila.AppendChild(textos);
            return new DataTemplate { VisualTree = fila };
        }

        private void Colocar()
        {
            // Without a selected card the button does nothing.
            if (!(_lista.SelectedItem is ProcessedFamilyCardVm vm)) return;
            // Placement is queued rather than run here; the request carries the family file path
            // and name.
            FamilyPlacementLauncher.Queue(new PlacementRequest
            {
                RfaPath = vm.RfaPath,
                FamilyName = vm.FamilyName,
                OnError = msg => Dispatcher.Invoke(() =>
                    Diagnostics2.Dialogs.Show(Lang.Get("Skp_Colocacion"), msg, Diagnostics2.Dialogs.MessageIcon.Warning))
            });
        }
    }
}
