/*
 * Builds the chat view's visual elements in code, with no XAML. Every colour comes from a resource
 * key through SetResourceReference, so a theme swap repaints existing bubbles. Bot and Usuario
 * wrap a selectable TextBox in a rounded Globo and pass it to Fila, which adds the avatar column.
 * Texto later walks back down that same tree to reach the TextBox for live updates. Chips, code
 * blocks, the typing indicator and the status badge reuse the same margins, so they line up with
 * the bot bubble's text column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Burbujas del chat del recibidor de Abastecimientos con el mismo lenguaje visual
    /// del resto del Centro de Comunicaciones: macOS blancuzco, lucide/Segoe MDL2,
    /// fuente metálica, microinteracciones sutiles y sin emojis.
    /// Construidas en código (sin XAML) como el resto de la app.
    /// </summary>
    internal static class BurbujasChat
    {
        /// <summary>
        /// Upper bound on bubble width, so long messages wrap at 520 px instead of stretching
        /// across the chat; Codigo allows 40 px more.
        /// </summary>
        private const double AnchoGlobo = 520;
        /// <summary>
        /// 34 comes from the 26 px avatar plus its 8 px gap. Chip rows and code blocks indent by
        /// this value so they start where the bubble starts.
        /// </summary>
        private const double Sangria = 34; // avatar + margen
        /// <summary>
        /// Segoe MDL2 Assets glyph codes drawn inside Avatar for the assistant and the user.
        /// </summary>
        private const string GlifoBot = "\uE99A";
        private const string GlifoUsuario = "\uE77B";

        // ===================== TEMA =====================

        private static T Tema<T>(T elemento, DependencyProperty propiedad, string clave) where T : FrameworkElement
        {
            // A resource reference, unlike a one-time lookup, keeps the property tied to the key,
            // so changing the resource later updates the element. Returning the element lets the
            // call sit inline inside object initialisers.
            elemento.SetResourceReference(propiedad, clave);
            return elemento;
        }

        public static Border Avatar(string glifo, bool aLaDerecha = false)
        {
            // A 26×26 size with corner radius 13 gives a circle. The 8 px margin always sits on
            // the side facing the bubble: on the left when the avatar is on the right, and the
            // reverse.
            var avatar = new Border
            {
                Width = 26,
                Height = 26,
                CornerRadius = new CornerRadius(13),
                VerticalAlignment = VerticalAlignment.Top,
                Margin = aLaDerecha ? new Thickness(8, 1, 0, 0) : new Thickness(0, 1, 8, 0),
                Child = Tema(new TextBlock
                {
                    Text = glifo,
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 12,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }, TextBlock.ForegroundProperty, "MacOSBlue")
            };
            return Tema(avatar, Border.BackgroundProperty, "BadgeBlueBg");
        }

        /// <summary>
        /// TextBox solo-lectura que parece texto plano: permite seleccionar y copiar
        /// (ChatGPT-like) sin el recuadro blanco del TextBox por defecto, y devuelve
        /// tamaño deseado bien calculado (MinHeight=0, sin espacio extra por debajo).
        /// </summary>
        public static TextBox TextoSeleccionable(string mensaje, string claveColor)
        {
            // A null message becomes an empty string, so the TextBox always receives text. Style =
            // null stops an implicit TextBox style from the application resources from applying,
            // which keeps the bare, borderless look set here. Read-only with an I-beam cursor
            // still allows selecting and copying. Hidden vertical scrolling with wrapping lets the
            // box grow to its content's height.
            var tb = new TextBox
            {
                Text = mensaje ?? string.Empty,
                FontSize = 13,
                FontWeight = FontWeights.Normal,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                MinHeight = 0,
                MinWidth = 0,
                IsReadOnly = true,
                IsReadOnlyCaretVisible = false,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                Cursor = Cursors.IBeam,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
                Style = null,
                VerticalContentAlignment = VerticalAlignment.Top
            };
            // The text colour key is passed in because bot and user bubbles need different
            // foregrounds on different backgrounds.
            tb.SetResourceReference(Control.ForegroundProperty, claveColor);
            // Selección en azul macOS (el TextBox por defecto la pinta en gris al perder foco).
            tb.SetResourceReference(TextBoxBase.SelectionBrushProperty, "MacOSBlue");
            return tb;
        }

        /// <summary>Envuelve un elemento en un globo redondeado (usuario a la derecha, bot a la izquierda).</summary>
        public static Border Globo(UIElement contenido, bool deUsuario)
        {
            // CornerRadius runs top-left, top-right, bottom-right, bottom-left. The user bubble
            // gets its 4 px tail at bottom-right and the bot bubble gets it at bottom-left, next
            // to each avatar. Only the bot bubble has a 1 px border.
            var globo = new Border
            {
                Padding = new Thickness(12, 8, 12, 9),
                MaxWidth = AnchoGlobo,
                CornerRadius = deUsuario
                    ? new CornerRadius(14, 14, 4, 14)
                    : new CornerRadius(14, 14, 14, 4),
                BorderThickness = new Thickness(deUsuario ? 0 : 1),
                HorizontalAlignment = deUsuario ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                Child = contenido
            };
            globo.SetResourceReference(Border.BackgroundProperty, deUsuario ? "MacOSBlue" : "MacOSSurface");
            // The user bubble has zero border thickness, so it never receives a border brush.
            if (!deUsuario) globo.SetResourceReference(Border.BorderBrushProperty, "CardBorderBrush");
            return globo;
        }

        private static StackPanel Fila(UIElement contenido, bool deUsuario, Thickness margen)
        {
            // Mirrors the layout by sender. The star column takes the remaining width and the auto
            // column holds the avatar, so the avatar always sits on the outer edge.
            var avatar = Avatar(deUsuario ? GlifoUsuario : GlifoBot, deUsuario);
            var grid = new Grid();
            if (deUsuario)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                Grid.SetColumn(contenido, 0);
                Grid.SetColumn(avatar, 1);
            }
            else
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                Grid.SetColumn(avatar, 0);
                Grid.SetColumn(contenido, 1);
            }
            // A Grid places children by the attached Column value, so the order they are added in
            // does not change where they appear.
            grid.Children.Add(avatar);
            grid.Children.Add(contenido);

            // The 12 px shift points outward: +12 for the user and −12 for the bot. A
            // RenderTransform does not affect layout, so the row is drawn offset until something
            // replaces or clears the transform.
            var panel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = margen,
                RenderTransform = new TranslateTransform(deUsuario ? 12 : -12, 0)
            };
            panel.Children.Add(grid);
            return panel;
        }

        // ===================== BURBUJAS =====================

        /// <summary>Mensaje del asistente (izquierda, gris macOS).</summary>
        public static StackPanel Bot(string mensaje) =>
            Fila(Globo(TextoSeleccionable(mensaje, "MacOSText"), false), false, new Thickness(2, 4, Sangria + 6, 4));

        /// <summary>Mensaje del usuario (derecha, azul macOS).</summary>
        public static StackPanel Usuario(string mensaje) =>
            Fila(Globo(TextoSeleccionable(mensaje, "MenuSelectionText"), true), true, new Thickness(Sangria + 6, 4, 2, 4));

        /// <summary>
        /// Devuelve el <see cref="TextBox"/> seleccionable de una burbuja creada
        /// por <see cref="Bot"/>/<see cref="Usuario"/>, para poder actualizar su
        /// texto más adelante (prompt rico, streaming en curso, etc.).
        /// </summary>
        public static TextBox Texto(StackPanel fila)
        {
            // The null-conditional makes the whole chain return null for a null row. The avatar is
            // also a Border, but its child is a TextBlock, so OfType<TextBox> filters it out. A
            // row from Escribiendo, whose bubble holds a StackPanel, yields null. So does the
            // container from BotConOpciones, which has no Grid child; pass its first child
            // instead.
            return fila?.Children.OfType<Grid>()
                .SelectMany(g => g.Children.OfType<Border>())
                .Select(b => b.Child)
                .OfType<TextBox>()
                .LastOrDefault();
        }

        /// <summary>Mensaje neutro/sistema (centrado, gris, sin globo).</summary>
        public static StackPanel Sistema(string mensaje)
        {
            // The centred origin makes the 0.96 scale shrink the note toward its middle rather
            // than toward its top-left corner.
            var panel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(24, 10, 24, 10),
                RenderTransform = new ScaleTransform(0.96, 0.96),
                RenderTransformOrigin = new Point(0.5, 0.5)
            };
            panel.Children.Add(Tema(new TextBlock
            {
                Text = mensaje,
                FontSize = 11,
                FontWeight = FontWeights.Medium,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center
            }, TextBlock.ForegroundProperty, "MacOSTextTertiary"));
            return panel;
        }

        /// <summary>Chip de opción rápida (eyebrow macOS, clickeable, lleva un código).</summary>
        public static Border Opcion(string texto, string codigo)
        {
            // Tag carries the option code for whoever handles clicks. The initial MarcarOpcion
            // call gives the chip its unselected look.
            var chip = new Border
            {
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(12, 5, 12, 6),
                Margin = new Thickness(0, 0, 6, 6),
                Cursor = Cursors.Hand,
                Tag = codigo,
                Child = Tema(new TextBlock
                {
                    Text = texto,
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold
                }, TextBlock.ForegroundProperty, "BadgeBlueFg")
            };
            MarcarOpcion(chip, false);
            return chip;
        }

        /// <summary>
        /// When a chip is unselected, its border brush matches its background, so the 1 px border
        /// is invisible but still takes space. Selecting it widens the border to 1.5 px, which
        /// grows the chip by 1 px in each dimension.
        /// </summary>
        public static void MarcarOpcion(Border chip, bool seleccionada)
        {
            chip.SetResourceReference(Border.BackgroundProperty, seleccionada ? "MacOSBlueLight" : "BadgeBlueBg");
            chip.SetResourceReference(Border.BorderBrushProperty, seleccionada ? "MacOSBlue" : "BadgeBlueBg");
            chip.BorderThickness = new Thickness(seleccionada ? 1.5 : 1);
        }

        /// <summary>
        /// Changes only the background. The border brush and thickness set by MarcarOpcion stay as
        /// they are. With encima false, it always writes the unselected background key.
        /// </summary>
        public static void ResaltarOpcion(Border chip, bool encima)
        {
            chip.SetResourceReference(Border.BackgroundProperty, encima ? "MacOSBlueLight" : "BadgeBlueBg");
        }

        /// <summary>
        /// Mensaje del asistente tipo FAQ: burbuja del bot (a la izquierda) +
        /// debajo, los chips de opciones alineados con el texto (sangría del
        /// avatar), como los follow-up suggestions de Claude.
        /// </summary>
        public static StackPanel BotConOpciones(string mensaje, IEnumerable<FrameworkElement> chips)
        {
            // The container carries the −12 px outward shift for the whole group. The inner
            // bubble's own −12 transform is cleared so the bubble is not shifted twice, which
            // would be −24.
            var contenedor = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = new Thickness(0, 0, 0, 4),
                RenderTransform = new TranslateTransform(-12, 0)
            };
            var burbuja = Bot(mensaje);
            burbuja.RenderTransform = null;
            contenedor.Children.Add(burbuja);

            // Left margin 36 = Sangria 34 + 2. The bot row's 2 px left margin + 26 px avatar + 8
            // px gap also equals 36, so chips start exactly under the bubble. The right margin of
            // 40 matches the bot row.
            var fila = new WrapPanel
            {
                Margin = new Thickness(Sangria + 2, 4, Sangria + 6, 0),
                Orientation = Orientation.Horizontal
            };
            // Chips are enumerated once here. A chip that already has a parent panel cannot be
            // added again; WPF throws.
            foreach (var chip in chips) fila.Children.Add(chip);
            contenedor.Children.Add(fila);
            return contenedor;
        }

        /// <summary>Sobrecarga para el caso habitual: chips construidos desde (texto, código).</summary>
        public static StackPanel BotConOpciones(string mensaje, (string texto, string codigo)[] opciones) =>
            BotConOpciones(mensaje, opciones.Select(o => (FrameworkElement)Opcion(o.texto, o.codigo)));

        /// <summary>
        /// Bloque de código estilo editor (monoespaciada, fondo diferente, scroll
        /// horizontal, ajustada al contenido). Sin botón de copiar.
        /// </summary>
        public static StackPanel Codigo(string codigo)
        {
            // Uses the same 36/40 side margins as the chip row, so the code block lines up with
            // the bot bubble's text even though it has no avatar.
            var contenedor = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = new Thickness(Sangria + 2, 4, Sangria + 6, 4)
            };

            // The comma-separated font family is a fallback list: Cascadia Code is used if
            // installed, otherwise Consolas. NoWrap with automatic scrollbars keeps long lines
            // intact and scrollable. MaxHeight 260 makes long listings scroll vertically instead
            // of growing.
            var editor = new TextBox
            {
                Text = codigo,
                FontFamily = new FontFamily("Cascadia Code, Consolas"),
                FontSize = 11,
                FontWeight = FontWeights.Normal,
                IsReadOnly = true,
                TextWrapping = TextWrapping.NoWrap,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                MaxHeight = 260,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                Style = null,
                VerticalContentAlignment = VerticalAlignment.Top
            };
            editor.SetResourceReference(Control.ForegroundProperty, "MacOSText");

            var marco = new Border
            {
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 10, 12, 10),
                MaxWidth = AnchoGlobo + 40,
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = editor
            };
            marco.SetResourceReference(Border.BackgroundProperty, "MacOSBackgroundSecondary");
            marco.SetResourceReference(Border.BorderBrushProperty, "CardBorderBrush");

            contenedor.Children.Add(marco);
            return contenedor;
        }

        /// <summary>Indicador "IA escribiendo…" tipo consola: puntos que palpitan.</summary>
        public static StackPanel Escribiendo()
        {
            var puntos = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2, 4, 2, 3) };
            // Three dots each pulse from 0.35 to 1.0 in 420 ms and reverse, an 840 ms cycle. Start
            // times of 0, 160 and 320 ms make the pulse travel from left to right. The base
            // Opacity of 0.35 matches From, so a dot waiting for its start time already looks dim.
            for (int i = 0; i < 3; i++)
            {
                var punto = new Ellipse
                {
                    Width = 6,
                    Height = 6,
                    Margin = new Thickness(2, 0, 2, 0),
                    Opacity = 0.35
                };
                punto.SetResourceReference(Shape.FillProperty, "MacOSTextSecondary");
                punto.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation
                {
                    From = 0.35,
                    To = 1.0,
                    Duration = TimeSpan.FromMilliseconds(420),
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    BeginTime = TimeSpan.FromMilliseconds(i * 160)
                });
                puntos.Children.Add(punto);
            }

            // Reuses the bot row layout so the indicator sits where the next reply will appear.
            // The Name lets callers find and remove it. Clearing the transform shows it at its
            // final position with no 12 px shift.
            var fila = Fila(Globo(puntos, false), false, new Thickness(2, 4, Sangria + 6, 4));
            fila.Name = "TypingIndicator";
            fila.RenderTransform = null;
            return fila;
        }

        // ===================== INSIGNIA DE ESTADO IA =====================

        public enum EstadoIA { Activa, Pausada, Inactiva }

        /// <summary>
        /// The caller owns both elements and their text; only the two colour references change
        /// here. Any value other than Activa or Pausada, including Inactiva or an undefined cast,
        /// falls to the gray pair.
        /// </summary>
        public static void Insignia(Border insignia, TextBlock texto, EstadoIA estado)
        {
            string fondo, frente;
            switch (estado)
            {
                case EstadoIA.Activa: (fondo, frente) = ("BadgeGreenBg", "BadgeGreenFg"); break;
                case EstadoIA.Pausada: (fondo, frente) = ("BadgeOrangeBg", "BadgeOrangeFg"); break;
                default: (fondo, frente) = ("BadgeGrayBg", "BadgeGrayFg"); break;
            }
            insignia.SetResourceReference(Border.BackgroundProperty, fondo);
            texto.SetResourceReference(TextBlock.ForegroundProperty, frente);
        }
    }
}
