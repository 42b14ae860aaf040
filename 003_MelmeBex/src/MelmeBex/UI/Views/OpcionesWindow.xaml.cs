/*
 * Shows a modal dialog with one card button per option, in the order received, plus a cancel
 * button. The static Preguntar methods build the window, attach it to an owner only if that owner
 * is visible, show it modally and convert the result into an index. A card click stores its index
 * and closes the dialog with a true result. Cancelling, closing the window or any exception yields
 * -1. Card text colours are bound to theme resource keys, so they follow the active theme.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using ContractDocuments;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Ventana de elección entre varios caminos. Se abre centrada sobre la
    /// ventana que la invoca cuando se indica una.
    /// </summary>
    public partial class OpcionesWindow : Window
    {
        /// <summary>Opción elegida (índice en el orden recibido), o -1 si se cierra sin elegir.</summary>
        public int Elegida { get; private set; } = -1;

        /// <summary>
        /// Private, so instances are created only through Preguntar.
        /// </summary>
        private OpcionesWindow(string titulo, string pregunta,
                               IReadOnlyList<(string Titulo, string Apoyo)> opciones)
        {
            InitializeComponent();
            Title = titulo;
            TxtPregunta.Text = pregunta;

            for (int i = 0; i < opciones.Count; i++)
            {
                // The loop variable is shared by every closure. Without this copy, every card
                // would report opciones.Count, for example 3 instead of 0, 1 or 2.
                int indice = i;
                var boton = new Button
                {
                    Style   = (Style)FindResource("TarjetaOpcion"),
                    Content = Contenido(opciones[i].Titulo, opciones[i].Apoyo)
                };
                // A true DialogResult is what makes ShowDialog return true, and only card clicks
                // set it.
                boton.Click += (_, _) => { Elegida = indice; DialogResult = true; Close(); };
                PanelOpciones.Children.Add(boton);

                // Focus is deferred to Loaded because a button that is not yet in the visual tree
                // cannot take keyboard focus.
                if (i == 0)
                    boton.Loaded += (s, _) => ((Button)s).Focus();
            }
        }

        /// <summary>Contenido de una tarjeta: el camino en grande y su apoyo debajo.</summary>
        private UIElement Contenido(string texto, string? apoyo)
        {
            var grid = new Grid();
            // The first column sizes to the arrow, and the second takes the remaining width so the
            // long text wraps.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());

            var flecha = ConColorTema(new TextBlock
            {
                Text = "→", FontSize = 17,
                Margin = new Thickness(0, 0, 11, 0),
                VerticalAlignment = VerticalAlignment.Top
            }, "MacOSBlue");
            Grid.SetColumn(flecha, 0);
            grid.Children.Add(flecha);

            var bloque = new StackPanel();
            bloque.Children.Add(ConColorTema(new TextBlock
            {
                Text = texto, TextWrapping = TextWrapping.Wrap, FontSize = 14
            }, "MacOSText"));
            // The secondary line is added only when the support text is non-blank.
            if (!string.IsNullOrWhiteSpace(apoyo))
                bloque.Children.Add(ConColorTema(new TextBlock
                {
                    Text = apoyo, TextWrapping = TextWrapping.Wrap, FontSize = 12,
                    Margin = new Thickness(0, 3, 0, 0)
                }, "MacOSTextSecondary"));
            Grid.SetColumn(bloque, 1);
            grid.Children.Add(bloque);
            return grid;
        }

        /// <summary>
        /// Pregunta entre varios caminos. Devuelve el índice de la opción
        /// elegida (0-based) o -1 si el usuario cierra la ventana.
        /// </summary>
        public static int Preguntar(string titulo, string pregunta,
                                    params (string Titulo, string Apoyo)[] opciones)
            => Preguntar(null, titulo, pregunta, opciones);

        /// <summary>Como <see cref="Preguntar(string, string, (string, string)[])"/>, pero centrada sobre <paramref name="dueno"/>.</summary>
        public static int Preguntar(Window? dueno, string titulo, string pregunta,
                                    params (string Titulo, string Apoyo)[] opciones)
        {
            try
            {
                var ventana = new OpcionesWindow(titulo, pregunta, opciones);
                // An owner that is missing or hidden leaves the XAML default, which centres the
                // window on screen.
                if (dueno != null && dueno.IsVisible)
                {
                    ventana.Owner = dueno;
                    ventana.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                }
                WindowHelper.ApplyRoundedCorners(ventana);
                // A false or null dialog result becomes -1, so Elegida is used only after a card
                // click.
                return ventana.ShowDialog() == true ? ventana.Elegida : -1;
            }
            catch (Exception ex)
            {
                // Failures while building or showing the window are logged and reported as -1, the
                // same as a cancel.
                Diagnostics2.ErrorLogger.Excepcion("MelmeBex", "OpcionesWindow", ex);
                return -1;
            }
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>Enlaza el color del texto con la clave del tema activo.</summary>
        private static TextBlock ConColorTema(TextBlock texto, string clave)
        {
            // The resource reference is dynamic, so the brush is looked up by key and updates when
            // the theme's resource changes.
            texto.SetResourceReference(TextBlock.ForegroundProperty, clave);
            return texto;
        }
    }
}
