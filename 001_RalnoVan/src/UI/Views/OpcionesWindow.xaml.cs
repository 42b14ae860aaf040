/*
 * Modal dialog that shows one button card per option and returns the index of the one picked.
 * Preguntar builds the window, which creates one card per tuple. Clicking a card stores its index
 * in Elegida and closes the dialog with DialogResult true. Cancel, Escape or any exception gives
 * -1, so callers only ever test for -1 or a valid index.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using RalnoVan.Helpers;

namespace RalnoVan.UI.Views
{
    /// <summary>
    /// Diálogo modal de elección entre opciones: una tarjeta por opción con su
    /// descripción y, si aporta, una línea de apoyo. Devuelve el índice de la opción
    /// elegida, o -1 si se cancela.
    /// </summary>
    public partial class OpcionesWindow : Window
    {
        /// <summary>
        /// Stays -1 unless a card is clicked, so closing by Cancel, Escape or the window frame all
        /// read as cancelled.
        /// </summary>
        public int Elegida { get; private set; } = -1;

        private OpcionesWindow(string titulo, string pregunta, IReadOnlyList<(string Texto, string Apoyo)> opciones)
        {
            InitializeComponent();
            Title = titulo;
            TxtPregunta.Text = pregunta;

            // With an empty list only the Cancel button shows and the result is -1. A null list
            // throws at Count, and the catch in Preguntar turns that into -1.
            for (int i = 0; i < opciones.Count; i++)
            {
                // Copies the loop variable so each click handler keeps its own index. For three
                // options, the cards report 0, 1 and 2.
                int indice = i;
                var tarjeta = new Button
                {
                    Style = (Style)FindResource("TarjetaOpcion"),
                    Content = Contenido(opciones[i].Texto, opciones[i].Apoyo)
                };
                tarjeta.Click += (_, __) => { Elegida = indice; DialogResult = true; Close(); };
                PanelOpciones.Children.Add(tarjeta);
                // Focus is deferred to Loaded because the card cannot take focus before it is in
                // the visual tree. It makes Enter pick the first option.
                if (i == 0) tarjeta.Loaded += (s, _) => ((Button)s).Focus();
            }
        }

        /// <summary>Descripción corta de la opción (flecha + texto) y la línea de apoyo debajo,
        /// cuando la hay — los colores se toman del tema.</summary>
        private UIElement Contenido(string texto, string apoyo)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The star column takes the remaining width, so long text wraps beside the fixed arrow
            // column.
            grid.ColumnDefinitions.Add(new ColumnDefinition());

            var flecha = ConColorTema(new TextBlock
            {
                Text = "→", FontSize = 17, Margin = new Thickness(0, 0, 11, 0),
                VerticalAlignment = VerticalAlignment.Top
            }, "MacOSBlue");
            Grid.SetColumn(flecha, 0);
            grid.Children.Add(flecha);

            var panel = new StackPanel();
            panel.Children.Add(ConColorTema(new TextBlock
            {
                Text = texto, TextWrapping = TextWrapping.Wrap, FontSize = 14
            }, "MacOSText"));
            // A null, empty or whitespace support line adds no second TextBlock.
            if (!string.IsNullOrWhiteSpace(apoyo))
                panel.Children.Add(ConColorTema(new TextBlock
                {
                    Text = apoyo, TextWrapping = TextWrapping.Wrap, FontSize = 12,
                    Margin = new Thickness(0, 3, 0, 0)
                }, "MacOSTextSecondary"));
            Grid.SetColumn(panel, 1);
            grid.Children.Add(panel);

            return grid;
        }

        /// <summary>Diálogo modal con un botón por opción. La primera es la predeterminada (se enfoca).
        /// Devuelve el índice de la opción elegida, o -1 si se cancela.</summary>
        public static int Preguntar(string titulo, string pregunta,
            params (string Texto, string Apoyo)[] opciones)
            => Preguntar(null, titulo, pregunta, opciones);

        /// <summary>Variante con ventana propietaria: si está visible, el diálogo se abre como su
        /// hija (<see cref="Window.Owner"/>) y se centra sobre ella
        /// (<see cref="WindowStartupLocation.CenterOwner"/>).</summary>
        public static int Preguntar(Window dueno, string titulo, string pregunta,
            params (string Texto, string Apoyo)[] opciones)
        {
            try
            {
                var ventana = new OpcionesWindow(titulo, pregunta, opciones);
                // With no owner, or an owner that is hidden, the dialog is shown through
                // RebarUtils.ShowRevitDialog. It is then not attached to that window.
                if (dueno == null || !dueno.IsVisible)
                    return RebarUtils.ShowRevitDialog(ventana) == true ? ventana.Elegida : -1;
                // Owner and CenterOwner must be set before ShowDialog. They override the
                // CenterScreen set in the XAML.
                ventana.Owner = dueno;
                ventana.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                return ventana.ShowDialog() == true ? ventana.Elegida : -1;
            }
            catch (Exception ex)
            {
                // Si la tarjeta no se puede mostrar, -1 = cancelado: el flujo del llamador lo maneja.
                Log.Warn($"OpcionesWindow: {ex.Message}");
                return -1;
            }
        }

        /// <summary>
        /// Setting DialogResult to false makes ShowDialog return false, which Preguntar maps to -1.
        /// </summary>
        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>Enlaza el color del texto a la clave indicada del tema.</summary>
        private static TextBlock ConColorTema(TextBlock texto, string clave)
        {
            // A resource reference is used instead of a fixed brush, so the text colour follows
            // later theme changes.
            texto.SetResourceReference(TextBlock.ForegroundProperty, clave);
            return texto;
        }
    }
}
