/*
 * Shows small borderless, topmost notification windows stacked in the bottom-right corner of the
 * work area, and always builds them on the UI dispatcher. The public entry points settle on a
 * title, a style (passed in, or guessed from keywords by DetectKind) and a display time
 * (CalcularSegundos), then move to the UI thread. There a core method builds the box with
 * ConstruirToast, wraps it in a transparent window and animates it in. Every live window is kept
 * in the shared _activos list, and Reemplazar recomputes all positions from that list whenever a
 * window loads, renders or closes. Timers start only after the first render and stop while the
 * pointer is over the box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using App.Text;

namespace Licensing;

/// <summary>
/// Notificaciones flotantes estilo macOS. Cada notificación es un borde translúcido con esquinas de 18 px,
/// sombra difusa y animación de entrada/salida; se apilan en la esquina inferior derecha del área de
/// trabajo y el toast cierra solo. Toque para descartar.
/// </summary>
public static partial class Toast
{
    /// <summary>
    /// AnchoToast is the box width. MargenBorde is both the gap from the work-area edges and the
    /// box corner radius. SeparacionToast is the vertical gap between stacked toasts.
    /// </summary>
    private const double AnchoToast = 380, MargenBorde = 18, SeparacionToast = 10;
    /// <summary>
    /// Live toast windows in insertion order. Reemplazar places the last entry lowest on screen, so
    /// a newer toast pushes older ones upward. Only UI-thread code touches this list.
    /// </summary>
    private static readonly List<Window> _activos = new();

    // Tipografía de los textos del toast.
    private static readonly FontFamily FuenteMac = new(StringTable.GetString92());

    /// <summary>
    /// Fallback dispatcher, used only when Application.Current is null.
    /// </summary>
    private static Dispatcher? _ui;

    /// <summary>
    /// Guarda el dispatcher de la interfaz.
    /// </summary>
    /// <param name="d">Dispatcher de la interfaz</param>
    public static void SetDispatcher(Dispatcher d) { if (_ui == null) _ui = d; }

    /// <summary>
    /// Variantes del toast: color, icono y animación.
    /// </summary>
    public enum ToastKind { Exito, Info, Advertencia, Error }

    /// <summary>
    /// Muestra un toast de éxito.
    /// </summary>
    public static void ShowSuccess(string mensaje, string? titulo = null, double? segundos = null) =>
        ShowToast(Titulo(titulo, "Listo"), mensaje, ToastKind.Exito,
            segundos ?? CalcularSegundos(mensaje, ToastKind.Exito));

    /// <summary>
    /// Muestra un toast informativo.
    /// </summary>
    public static void ShowInfo(string mensaje, string? titulo = null, double? segundos = null) =>
        ShowToast(Titulo(titulo, "Información"), mensaje, ToastKind.Info,
            segundos ?? CalcularSegundos(mensaje, ToastKind.Info));

    /// <summary>
    /// Muestra un toast de advertencia.
    /// </summary>
    public static void ShowWarning(string mensaje, string? titulo = null, double? segundos = null) =>
        ShowToast(Titulo(titulo, "Atención"), mensaje, ToastKind.Advertencia,
            segundos ?? CalcularSegundos(mensaje, ToastKind.Advertencia));

    /// <summary>
    /// Muestra un toast de error.
    /// </summary>
    public static void ShowError(string mensaje, string? titulo = null, double? segundos = null) =>
        ShowToast(Titulo(titulo, "No se pudo completar"), mensaje, ToastKind.Error,
            segundos ?? CalcularSegundos(mensaje, ToastKind.Error));

    /// <summary>
    /// Usa el título dado o el texto por defecto cuando no hay uno propio.
    /// </summary>
    private static string Titulo(string? titulo, string porDefecto) =>
        string.IsNullOrWhiteSpace(titulo) ? porDefecto : titulo.Trim();

    /// <summary>
    /// Muestra un toast; si no se indica el estilo, se deduce del texto.
    /// </summary>
    public static void Show(string titulo, string mensaje, ToastKind? tipo = null)
    {
        // A blank or whitespace title is replaced by a stored default, and a null message becomes
        // empty, so the code below never sees null.
        string tituloLimpio = string.IsNullOrWhiteSpace(titulo) ? StringTable.GetString6() : titulo.Trim();
        string mensajeLimpio = (mensaje ?? string.Empty).Trim();
        // The style is guessed from the title and message joined by a space, so keywords in either
        // one count.
        ToastKind estilo = tipo ?? DetectKind(tituloLimpio + " " + mensajeLimpio);
        ShowToast(tituloLimpio, mensajeLimpio, estilo, CalcularSegundos(mensajeLimpio, estilo));
    }

    /// <summary>
    /// Deduce el estilo a partir de palabras clave del texto.
    /// </summary>
    /// <param name="texto">
    /// Texto que se revisa.
    /// </param>
    public static ToastKind DetectKind(string texto)
    {
        // Matches of a stored pattern are removed and the text is lowered with the invariant
        // culture before the keyword checks, which use ordinal Contains.
        string limpio = System.Text.RegularExpressions.Regex.Replace(texto ?? string.Empty, StringTable.GetString28(), string.Empty).ToLowerInvariant();
        // The checks run in a fixed order and the first hit wins: error keywords, then warning,
        // then success. Text that matches both an error keyword and a success keyword is therefore
        // shown as Error.
        if (Incluye(limpio, StringTable.GetString29(), StringTable.GetString30(), StringTable.GetString31(),
            StringTable.GetString32(), StringTable.GetString33(), StringTable.GetString34(), StringTable.GetString35(),
            StringTable.GetString36(), StringTable.GetString37(), StringTable.GetString38()))
            return ToastKind.Error;
        if (Incluye(limpio, StringTable.GetString39(), StringTable.GetString40(), StringTable.GetString41(),
            StringTable.GetString42(), StringTable.GetString43(), StringTable.GetString44(), StringTable.GetString45(),
            StringTable.GetString46(), StringTable.GetString47(), StringTable.GetString48(), StringTable.GetString49(),
            StringTable.GetString50(), StringTable.GetString51(), StringTable.GetString52()))
            return ToastKind.Advertencia;
        if (Incluye(limpio, StringTable.GetString53(), StringTable.GetString54(), StringTable.GetString55(),
            StringTable.GetString56(), StringTable.GetString57(), StringTable.GetString58(), StringTable.GetString59(),
            StringTable.GetString60(), StringTable.GetString61(), StringTable.GetString62(), StringTable.GetString63(),
            StringTable.GetString64(), StringTable.GetString65(), StringTable.GetString66(), StringTable.GetString67(),
            StringTable.GetString68(), StringTable.GetString69(), StringTable.GetString70(), StringTable.GetString71()))
            return ToastKind.Exito;
        // Text with no keyword hit, including null or empty text, falls back to Info.
        return ToastKind.Info;
    }

    /// <summary>
    /// Indica si el texto contiene alguna de las claves.
    /// </summary>
    private static bool Incluye(string texto, params string[] claves) => claves.Any(texto.Contains);

    /// <summary>
    /// Calcula y devuelve el dato de notificaciones de acuerdo con los parámetros recibidos.
    /// </summary>
    private static double CalcularSegundos(string mensaje, ToastKind estilo)
    {
        // Tiempo de lectura: 2,6 segundos más 35 ms por carácter; errores y advertencias reciben unos
        // segundos adicionales. El resultado queda entre 3 y 12 segundos.
        double lectura = 2.6 + ((mensaje?.Length ?? 0) * 0.035);
        // Worked example: a 100-character error message gives 2.6 + 3.5 + 2 = 8.1 seconds. A null
        // message of style Info gives 2.6, which is raised to 3. Any message over roughly 270
        // characters reaches the 12-second cap.
        if (estilo == ToastKind.Error) lectura += 2;
        else if (estilo == ToastKind.Advertencia) lectura += 1;
        // Clamps the reading time to the range 3 to 12 seconds.
        return Math.Max(3, Math.Min(12, lectura));
    }

    /// <summary>
    /// Muestra un toast en el hilo de la interfaz.
    /// </summary>
    public static void ShowToast(string titulo, string mensaje, ToastKind tipo = ToastKind.Info, double segundos = 2.0)
    {
        // Failures while resolving or scheduling on the dispatcher are logged rather than thrown,
        // so a notification never breaks the caller.
        try
        {
            // Dispatcher choice, in order: the application's, then the one stored by
            // SetDispatcher, then the calling thread's. On the owning thread the toast is built
            // synchronously; otherwise it is queued with BeginInvoke and the caller does not wait.
            var ui = Application.Current?.Dispatcher ?? _ui ?? Dispatcher.CurrentDispatcher;
            if (ui.CheckAccess()) MostrarNucleo(titulo, mensaje, tipo, segundos);
            else ui.BeginInvoke((Action)(() => MostrarNucleo(titulo, mensaje, tipo, segundos)));
        }
        catch (Exception ex) { Logger.LogThrottled(StringTable.GetString7(), StringTable.GetString72(), ex); }
    }

    /// <summary>
    /// Crea la ventana del toast con animación de entrada y cierre automático.
    /// </summary>
    private static void MostrarNucleo(string titulo, string mensaje, ToastKind tipo, double segundos)
    {
        // The theme is read once per toast, so a theme change affects only toasts created after
        // it.
        bool oscuro = EsModoOscuro();
        Border caja = ConstruirToast(titulo, mensaje, tipo, oscuro);

        // The window is 24 px wider than the box so the box's 12 px margin on each side leaves
        // room for the drop shadow. It starts fully transparent and is faded in by the Loaded
        // handler.
        var win = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ShowInTaskbar = false,
            ShowActivated = false,
            Topmost = true,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.Height,
            Width = AnchoToast + 24,
            Content = caja,
            Opacity = 0,
            Title = StringTable.GetString6(),
        };
        // The box starts 16 px below its final place and slides up when the window loads.
        var trans = new TranslateTransform(0, 16);
        caja.RenderTransform = trans;

        win.Loaded += (_, _) =>
        {
            // Reemplazar is called again here because the new window's height may still be zero;
            // windows with no height are skipped while stacking.
            Reemplazar();
            DoubleAnimation desliz = new(16, 0, TimeSpan.FromMilliseconds(260))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            };
            DoubleAnimation fade = new(0, 1, TimeSpan.FromMilliseconds(220));
            trans.BeginAnimation(TranslateTransform.YProperty, desliz);
            win.BeginAnimation(UIElement.OpacityProperty, fade);
        };

        // This flag stops a click and the timer tick from starting two fade-outs.
        bool cerrando = false;
        void CerrarConAnimacion()
        {
            if (cerrando) return;
            cerrando = true;

            // The fade starts from the current opacity, so closing during the fade-in does not
            // jump to full opacity first.
            DoubleAnimation fade = new(win.Opacity, 0, TimeSpan.FromMilliseconds(280))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn },
            };
            fade.Completed += (_, _) =>
            {
                // The window is removed from the list before it closes, so the restack that
                // follows no longer leaves a gap for it.
                _activos.Remove(win);
                try { win.Close(); } catch (Exception ex) { Logger.LogThrottled(StringTable.GetString7(), StringTable.StringAt914(), ex); }
                Reemplazar();
            };
            win.BeginAnimation(UIElement.OpacityProperty, fade);
        }

        // Clicking anywhere on the box dismisses the toast.
        caja.MouseLeftButtonUp += (_, _) => CerrarConAnimacion();

        // The interval is at least 1 second, whatever value the caller passes.
        var reloj = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(Math.Max(1, segundos)),
        };
        reloj.Tick += (_, _) => { reloj.Stop(); CerrarConAnimacion(); };

        // Pausa el tiempo de cerrar mientras el cursor está encima, cómo Mac: la notificación no se va
        // mientras la estás leyendo.
        caja.MouseEnter += (_, _) => reloj.Stop();
        // After a hover, the toast closes 1.6 seconds after the pointer leaves, whatever time was
        // left before, unless it is already closing.
        caja.MouseLeave += (_, _) => { if (!cerrando) { reloj.Interval = TimeSpan.FromSeconds(1.6); reloj.Start(); } };

        // Counting starts at the first render, so the reading time begins once the toast is
        // actually visible.
        win.ContentRendered += (_, _) => { Reemplazar(); reloj.Start(); };
        // Closing by any other route also stops the timer and unregisters the window; calling
        // Remove again after the fade handler has run does nothing.
        win.Closed += (_, _) => { reloj.Stop(); _activos.Remove(win); Reemplazar(); };

        _activos.Add(win);
        win.Show();
    }

    private static void Reemplazar()
    {
        // Worked example: work area bottom 1040 gives y = 1022. The newest toast, 120 px tall,
        // gets Top 902 and y moves to 892. The next, 100 px tall, gets Top 792.
        var area = SystemParameters.WorkArea;
        double y = area.Bottom - MargenBorde;
        for (int i = _activos.Count - 1; i >= 0; i--)
        {
            Window w = _activos[i];
            double h = w.ActualHeight;
            // Windows not yet measured are skipped, so they take no space until a later call.
            if (double.IsNaN(h) || h <= 0) continue;
            y -= h;
            // The window's right edge sits 6 px inside the work area. With the box's 12 px margin,
            // the visible box ends 18 px from the edge, the same as the bottom gap.
            w.Left = area.Right - w.Width - 6;
            w.Top = y;
            y -= SeparacionToast;
        }
    }

    /// <summary>
    /// Toast con casilla y barra de tiempo: al agotarse el tiempo se cierra y entrega el estado de la
    /// casilla. Si pasas el mouse por encima, se pausa el tiempo para que tengas lugar de leerla con calma.
    /// </summary>
    public static void ShowCheckbox(string titulo, string textoCasilla, bool marcada, int segundos,
        Action<bool> alTerminar)
    {
        // If showing fails on this thread, the callback still receives the initial state, so the
        // caller always gets an answer.
        try
        {
            var ui = Application.Current?.Dispatcher ?? _ui ?? Dispatcher.CurrentDispatcher;
            void Do() => MostrarConCasillaNucleo(titulo, textoCasilla, marcada, segundos, alTerminar);
            // On the owning thread the toast is built at once; otherwise it is queued to the UI
            // dispatcher.
            if (ui.CheckAccess()) Do(); else ui.BeginInvoke((Action)Do);
        }
        catch (Exception ex)
        {
            Logger.LogThrottled(StringTable.GetString7(), StringTable.GetString73(), ex);
            try { alTerminar(marcada); } catch (Exception ex2) { Logger.LogThrottled(StringTable.GetString7(), StringTable.GetString74(), ex2); }
        }
    }

    /// <summary>
    /// Toast sin animación que se muestra de inmediato y se cierra tras los segundos indicados o al tocarlo.
    /// </summary>
    public static void ShowTimed(string titulo, string? mensaje = null, ToastKind tipo = ToastKind.Info, double segundos = 8)
    {
        try
        {
            var ui = Application.Current?.Dispatcher ?? _ui ?? Dispatcher.CurrentDispatcher;
            if (!ui.CheckAccess())
            {
                // Calls itself again on the UI thread and returns, so everything below runs only
                // on that thread.
                ui.BeginInvoke((Action)(() => ShowTimed(titulo, mensaje, tipo, segundos)));
                return;
            }

            Border caja = ConstruirToast(titulo, mensaje ?? string.Empty, tipo, EsModoOscuro());
            Window win = CrearVentana(caja);
            // Overrides the zero opacity set by CrearVentana, because this variant has no fade-in.
            win.Opacity = 1;

            var reloj = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(Math.Max(1, segundos)),
            };
            reloj.Tick += (_, _) =>
            {
                reloj.Stop();
                try { win.Close(); } catch (Exception ex) { Logger.LogThrottled(StringTable.GetString7(), StringTable.StringAt915(), ex); }
            };
            caja.MouseLeftButtonUp += (_, _) =>
            {
                try { win.Close(); } catch (Exception ex) { Logger.LogThrottled(StringTable.GetString7(), StringTable.StringAt916(), ex); }
            };
            win.Closed += (_, _) => { reloj.Stop(); _activos.Remove(win); Reemplazar(); };

            _activos.Add(win);
            win.Show();
            // Forces layout so ActualHeight is known before Reemplazar positions the window.
            win.UpdateLayout();
            Reemplazar();
            // Espera un pase de render antes de empezar a contar.
            ui.Invoke(DispatcherPriority.Render, new Action(() => { }));
            // From here the toast closes either by the timer or by a click; both paths end in the
            // Closed handler, which stops the timer and restacks.
            reloj.Start();
        }
        catch (Exception ex) { Logger.LogThrottled(StringTable.GetString7(), StringTable.GetString75(), ex); }
    }

    /// <summary>
    /// Ventana transparente y sin bordes que aloja la caja del toast.
    /// </summary>
    private static Window CrearVentana(Border caja) => new Window
    {
        WindowStyle = WindowStyle.None,
        AllowsTransparency = true,
        Background = Brushes.Transparent,
        ShowInTaskbar = false,
        ShowActivated = false,
        Topmost = true,
        ResizeMode = ResizeMode.NoResize,
        SizeToContent = SizeToContent.Height,
        Width = AnchoToast + 24,
        Content = caja,
        Opacity = 0,
        Title = StringTable.GetString6(),
    };

    /// <summary>
    /// Notifica que ayuda a Notificaciones.Mostrar.
    /// </summary>
    private static void MostrarConCasillaNucleo(string titulo, string textoCasilla, bool marcada, int segundos,
        Action<bool> alTerminar)
    {
        // The check box, the countdown bar and the box all use this single theme reading.
        bool oscuro = EsModoOscuro();

        var casilla = ConstruirCasilla(textoCasilla, marcada, oscuro);
        casilla.Margin = new Thickness(0, 9, 0, 0);

        // Barra de tiempo fina debajo de la casilla: se vacía hasta que el toast se cierra solo.
        Color relieve = Color.FromRgb(10, 132, 255); // azul de enfoque macOS
        // The fill is left-aligned inside the track, so as its width shrinks the bar empties from
        // the right.
        var relleno = new Border
        {
            Height = 3,
            CornerRadius = new CornerRadius(1.5),
            Background = new SolidColorBrush(relieve),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // The track is the full-width background of the bar; its ActualWidth is the 100 %
        // reference for the fill.
        var pista = new Border
        {
            Height = 3,
            CornerRadius = new CornerRadius(1.5),
            Margin = new Thickness(0, 11, 0, 1),
            Background = new SolidColorBrush(oscuro ? Color.FromArgb(51, 255, 255, 255)
                : Color.FromArgb(20, 0, 0, 0)),
            Child = relleno,
        };

        var extra = new StackPanel();
        extra.Children.Add(casilla);
        extra.Children.Add(pista);

        // No message body is passed; the check box and bar go in the extra slot under the title,
        // with the Info badge.
        Border caja = ConstruirToast(titulo, string.Empty, ToastKind.Info, oscuro, extra);
        // The arrow cursor replaces the hand set by ConstruirToast, because this variant has no
        // click-to-dismiss handler.
        caja.Cursor = Cursors.Arrow;

        var win = CrearVentana(caja);

        // The countdown is kept in milliseconds, with at least 1 second.
        double total = Math.Max(1, segundos) * 1000.0;
        double restante = total;
        // A 40 ms tick drives both the countdown and the bar width.
        var reloj = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };

        void ActualizarBarra()
        {
            double ancho = pista.ActualWidth;
            // Worked example: total 5000 ms, restante 3000 ms and a 308 px track give a fill of
            // 184.8 px. Before the first layout the width is 0 and the fill is left unchanged.
            if (ancho > 0) relleno.Width = Math.Max(0, ancho * restante / total);
        }

        bool hecho = false;
        void Terminar()
        {
            // The flag makes the callback and the fade-out run only once, whether the countdown
            // ends or the window is closed some other way.
            if (hecho) return;
            hecho = true;
            reloj.Stop();
            bool elegido = casilla.IsChecked == true;
            // The callback gets the check box state before the fade starts; any exception from it
            // is logged and the close still goes ahead.
            try { alTerminar(elegido); } catch (Exception ex) { Logger.LogThrottled(StringTable.GetString7(), StringTable.StringAt917(), ex); }
            DoubleAnimation fade = new(win.Opacity, 0, TimeSpan.FromMilliseconds(240))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn },
            };
            fade.Completed += (_, _) =>
            {
                _activos.Remove(win);
                try { win.Close(); } catch (Exception ex) { Logger.LogThrottled(StringTable.GetString7(), StringTable.StringAt918(), ex); }
                Reemplazar();
            };
            win.BeginAnimation(UIElement.OpacityProperty, fade);
        }

        reloj.Tick += (_, _) =>
        {
            // Each tick subtracts the interval, so the countdown stops wherever the timer is
            // stopped, for example while hovered.
            restante -= reloj.Interval.TotalMilliseconds;
            ActualizarBarra();
            if (restante <= 0) Terminar();
        };

        // A click sets the remaining time to at least 2500 ms. It never shortens it: 1000 ms left
        // becomes 2500, while 4000 ms left stays 4000.
        casilla.Click += (_, _) =>
        {
            // Parón de cortesía: tu clic se pintó y aún alcanzas a arrepentirte.
            restante = Math.Max(restante, 2500);
            ActualizarBarra();
        };
        // Mientras pasas el cursor se paran la barra y el conteo: la notificación no se cierra
        // sola mientras la estás leyendo.
        caja.MouseEnter += (_, _) => reloj.Stop();
        // Leaving the box resumes the countdown from where it stopped, unless the toast is already
        // finished.
        caja.MouseLeave += (_, _) => { if (!hecho) reloj.Start(); };

        var trans = new TranslateTransform(0, 14);
        caja.RenderTransform = trans;
        win.Loaded += (_, _) =>
        {
            Reemplazar();
            trans.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(14, 0, TimeSpan.FromMilliseconds(260))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            });
            win.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)));
        };
        // The bar is sized and the countdown starts only after the first render, when the track
        // width is known.
        win.ContentRendered += (_, _) => { Reemplazar(); ActualizarBarra(); reloj.Start(); };
        // Closing the window directly still runs Terminar, so the callback is invoked even without
        // a timeout.
        win.Closed += (_, _) => { Terminar(); _activos.Remove(win); Reemplazar(); };

        _activos.Add(win);
        win.Show();
    }

    /// <summary>
    /// Casilla estilo macOS con la marca dibujada en una plantilla propia.
    /// </summary>
    /// <param name="texto">Etiqueta de la casilla.</param>
    /// <param name="marcada">Estado inicial de la casilla.</param>
    /// <param name="oscuro">Si el sistema usa modo oscuro.</param>
    private static CheckBox ConstruirCasilla(string texto, bool marcada, bool oscuro)
    {
        // Two color strings are chosen by theme and spliced between stored template fragments.
        string r = oscuro ? "#0A84FF" : "#007AFF";
        string s = oscuro ? "#48484A" : "#C7C7CC";
        string xaml = StringTable.GetString80() + s + StringTable.GetString81() + r + StringTable.GetString82();

        var casilla = new CheckBox
        {
            IsChecked = marcada,
            Cursor = Cursors.Hand,
            Content = new TextBlock { Text = texto, Foreground = new SolidColorBrush(oscuro ? Color.FromRgb(245, 245, 247) : Color.FromRgb(29, 29, 31)), FontSize = 13, FontFamily = FuenteMac }
        };

        // If the template fails to parse, the check box keeps its default look and the error is
        // logged.
        try { casilla.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(xaml); }
        catch (Exception ex) { Logger.LogThrottled(StringTable.GetString7(), StringTable.GetString83(), ex); }
        return casilla;
    }

    /// <summary>
    /// La caja del toast: esquinas de 18 px, borde hairline apenas visible y una sombra difusa, los
    /// tres rasgos que separan una notificación de macOS de un recuadro cualquiera.
    /// </summary>
    /// <param name="titulo">Título de la notificación.</param>
    /// <param name="cuerpo">Cuerpo del mensaje (puede quedar vacío si solo hay título y casilla).</param>
    /// <param name="tipo">Estilo de la notificación: icono y color de fondo.</param>
    /// <param name="oscuro">Indica si el modo oscuro está activo.</param>
    private static Border ConstruirToast(string titulo,
        string cuerpo, ToastKind tipo, bool oscuro, UIElement? extra = null)
    {
        // Picks the badge color and symbol for the style.
        var (color, simbolo) = BadgePara(tipo);

        // Box, title, body and hairline colors come in light and dark pairs; the box background is
        // slightly translucent in both themes.
        Color colorCaja = oscuro ? Color.FromArgb(242, 42, 42, 44) : Color.FromArgb(245, 246, 246, 248);
        Color colorTitulo = oscuro ? Color.FromRgb(245, 245, 247) : Color.FromRgb(29, 29, 31);
        Color colorCuerpo = oscuro ? Color.FromRgb(161, 161, 166) : Color.FromRgb(110, 110, 115);
        Color hairline = oscuro ? Color.FromArgb(41, 255, 255, 255) : Color.FromArgb(26, 0, 0, 0);

        // The 12 px outer margin fits the 24 px extra window width, so the shadow is not clipped.
        var envoltorio = new Border
        {
            Width = AnchoToast,
            Background = new SolidColorBrush(colorCaja),
            CornerRadius = new CornerRadius(MargenBorde),
            BorderBrush = new SolidColorBrush(hairline),
            BorderThickness = new Thickness(0.8),
            Margin = new Thickness(12),
            Padding = new Thickness(14, 13, 16, 13),
            Cursor = Cursors.Hand,
            Effect = new DropShadowEffect
            {
                BlurRadius = 32,
                ShadowDepth = 6,
                Direction = 270,
                Opacity = oscuro ? 0.50 : 0.16,
                Color = Colors.Black,
            },
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // El badge de la izquierda lleva un degradado vertical del color del tipo, aclarado arriba.
        Color luz = Color.FromArgb(255, (byte)Math.Min(255, color.R + 40),
            (byte)Math.Min(255, color.G + 40), (byte)Math.Min(255, color.B + 40));
        // Worked example: the success color (48, 209, 88) lightens to (88, 249, 128) at the top.
        // The error color (255, 69, 58) gives (255, 109, 98), with red capped at 255. The gradient
        // angle of 90 runs it from top to bottom.
        var badge = new Border
        {
            Width = 30,
            Height = 30,
            CornerRadius = new CornerRadius(8),
            Background = new LinearGradientBrush(luz, color, 90),
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = string.IsNullOrWhiteSpace(cuerpo) && extra == null
                ? VerticalAlignment.Center : VerticalAlignment.Top,
            Child = new TextBlock
            {
                Text = simbolo,
                Foreground = Brushes.White,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = new FontFamily(StringTable.GetString84()),
            },
        };
        // The badge is centred when only a title is shown; otherwise it is aligned with the title
        // line at the top.
        grid.Children.Add(badge);
        Grid.SetColumn(badge, 0);

        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // A blank title adds no line at all, rather than an empty one.
        if (!string.IsNullOrWhiteSpace(titulo))
        {
            stack.Children.Add(new TextBlock
            {
                Text = titulo,
                Foreground = new SolidColorBrush(colorTitulo),
                FontSize = 13.5,
                FontWeight = FontWeights.SemiBold,
                FontFamily = FuenteMac,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
        }
        // The body wraps at 308 px, which is 380 minus 30 px of horizontal padding, the 30 px
        // badge and its 12 px gap. Text taller than 320 px is cut off with an ellipsis.
        if (!string.IsNullOrWhiteSpace(cuerpo))
        {
            stack.Children.Add(new TextBlock
            {
                Text = cuerpo,
                Foreground = new SolidColorBrush(colorCuerpo),
                FontSize = 12.5,
                LineHeight = 17,
                FontFamily = FuenteMac,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 308,
                MaxHeight = 320,
                Margin = new Thickness(0, 2, 0, 0),
            });
        }
        // Extra content, such as the check box and bar, goes below the title and body.
        if (extra != null) stack.Children.Add(extra);
        grid.Children.Add(stack);
        Grid.SetColumn(stack, 1);

        envoltorio.Child = grid;
        return envoltorio;
    }

    /// <summary>
    /// Any ToastKind value not listed, including Info, gets the blue "i" badge.
    /// </summary>
    private static (Color color, string simbolo) BadgePara(ToastKind e) => e switch
    {
        ToastKind.Exito => (Color.FromRgb(48, 209, 88), "✓"),
        ToastKind.Advertencia => (Color.FromRgb(255, 159, 10), "!"),
        ToastKind.Error => (Color.FromRgb(255, 69, 58), "✕"),
        _ => (Color.FromRgb(10, 132, 255), "i"),
    };

    /// <summary>
    /// Si el sistema esta en modo oscuro, leido del Registro.
    /// </summary>
    private static bool EsModoOscuro()
    {
        // Any failure while reading the registry is logged and treated as light mode.
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                StringTable.GetString89());
            // A stored integer of 0 means dark mode. A missing key, a missing value or a value
            // that is not an int all fall through to light mode.
            if (key?.GetValue(StringTable.GetString90()) is int i) return i == 0;
        }
        catch (Exception ex) { Logger.LogThrottled(StringTable.GetString7(), StringTable.GetString91(), ex); }
        return false;
    }
}
