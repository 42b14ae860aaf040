/*
 * Lets a key chord (C, C, Space) toggle light and dark theme dictionaries on windows whose
 * assembly name matches a prefix. Install registers one class-level key handler for every Window.
 * Per-window timing and theme state live in a weak table, so closed windows can still be
 * collected. A toggle swaps the merged theme dictionary on the window and on each Frame's current
 * page. It also hooks each Frame so that later navigations get the stored theme.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using App.Text;
using Evvilin.Core.Services;

namespace Licensing
{
    public static class ThemeHotkey
    {
        private static bool _instalado;
        public static void Install(string prefijo)
        {
            if (_instalado) return;
            _instalado = true;
            // A failure in this block clears _instalado in the catch, so Install can be called
            // again.
            try
            {
                // If a string is already stored under this AppDomain key, no handler is
                // registered, but _instalado stays true, so later calls return at once.
                if (AppDomain.CurrentDomain.GetData(StringTable.GetString5()) is string) return;
                AppDomain.CurrentDomain.SetData(StringTable.GetString5(), string.IsNullOrWhiteSpace(prefijo) ? StringTable.GetString6() : prefijo);
                // Passing true means the handler still runs when a key event was already marked
                // handled.
                EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewKeyDownEvent, new KeyEventHandler(OnPreviewKeyDown), true);
                Logger.LogWarning(prefijo ?? StringTable.GetString7(), StringTable.GetString8());
            }
            catch (Exception ex) { _instalado = false; Logger.LogThrottledDetail(StringTable.GetString7(), StringTable.GetString9(), ex.Message, ex); }
        }
        /// <summary>
        /// Weak keys attach state to each window without keeping a closed window alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Window, WindowState> _estados = new ConditionalWeakTable<Window, WindowState>();
        /// <summary>
        /// Records which Frames already have a Navigated handler, so each Frame is hooked at most
        /// once.
        /// </summary>
        private static readonly ConditionalWeakTable<Frame, object> _framesEnganchados = new ConditionalWeakTable<Frame, object>();
        private const double MsEntreLetras = 650;
        private const double MsHastaEspacio = 900;
        /// <summary>
        /// Elapsed time is measured from the previous key of any kind on that window. A window's
        /// first key compares against DateTime.MinValue, so it always counts as a fresh start.
        /// </summary>
        private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            var ventana = sender as Window;
            if (ventana == null || !IsOwnWindow(ventana)) return;
            // Focus in a text field resets the counter without updating UltimaTecla, so typing "cc
            // " in a text box never toggles.
            if (IsTextInput(Keyboard.FocusedElement)) { ResetCounter(ventana); return; }
            var estado = _estados.GetOrCreateValue(ventana);
            var ahora = DateTime.UtcNow; var ms = (ahora - estado.UltimaTecla).TotalMilliseconds; estado.UltimaTecla = ahora;
            // Example: C, then C 400 ms later gives 2, then Space 700 ms after that toggles. If
            // Space comes 1000 ms later instead, the else branch sets the count to 0.
            if (e.Key == Key.C) estado.ContadorC = estado.ContadorC >= 1 && ms <= MsEntreLetras ? 2 : 1;
            else if (e.Key == Key.Space && estado.ContadorC >= 2 && ms <= MsHastaEspacio) { estado.ContadorC = 0; Toggle(ventana, estado); e.Handled = true; }
            else estado.ContadorC = 0;
        }
        private static void Toggle(Window ventana, WindowState estado)
        {
            try
            {
                // The theme is detected from resources only on the first toggle. After that the
                // stored value is trusted.
                var oscuroActual = estado.Oscuro ?? DetectDarkTheme(ventana);
                var oscuro = !oscuroActual;
                ApplyTheme(ventana, oscuro); estado.Oscuro = oscuro;
                Toast.ShowInfo(oscuro ? StringTable.GetString11() : StringTable.GetString10(), StringTable.GetString12(), 1.1);
            }
            catch (Exception ex) { Logger.LogThrottled(StringTable.GetString7(), StringTable.GetString13(), ex); }
        }
        private sealed class WindowState { public DateTime UltimaTecla = DateTime.MinValue; public int ContadorC; public bool? Oscuro; }
        /// <summary>
        /// ServicePortal windows get a palette instead of dictionaries and return early, so their
        /// Frames are never hooked.
        /// </summary>
        private static void ApplyTheme(Window ventana, bool oscuro)
        {
            if (ventana is Evvilin.Core.Services.ServicePortal sp) { ThemeBrushes.ApplyPalette(sp, oscuro); return; }
            var uri = BuildThemeUri(ventana, oscuro); ReplaceThemeDictionary(ventana.Resources, uri);
            foreach (var marco in FindDescendants<Frame>(ventana))
            {
                if (marco.Content is FrameworkElement pagina) ReplaceThemeDictionary(pagina.Resources, uri);
                HookFrame(marco);
            }
        }
        /// <summary>
        /// The two marker strings chosen here are the same ones ReplaceThemeDictionary searches
        /// for, so the next toggle can find and remove this dictionary.
        /// </summary>
        private static string BuildThemeUri(Window ventana, bool oscuro)
        {
            string ensamblado = ventana.GetType().Assembly.GetName().Name ?? StringTable.GetString14();
            string tema = oscuro ? StringTable.GetString16() : StringTable.GetString15();
            return StringTable.GetString17() + ensamblado + StringTable.GetString18() + tema + StringTable.GetString19();
        }
        private static void ReplaceThemeDictionary(ResourceDictionary recursos, string uri)
        {
            var fusionados = recursos.MergedDictionaries;
            // Walking backwards keeps RemoveAt from shifting entries not yet checked.
            for (int i = fusionados.Count - 1; i >= 0; i--)
            {
                string s = fusionados[i].Source?.ToString() ?? string.Empty;
                if (s.IndexOf(StringTable.GetString16(), StringComparison.OrdinalIgnoreCase) >= 0 || s.IndexOf(StringTable.GetString15(), StringComparison.OrdinalIgnoreCase) >= 0)
                    fusionados.RemoveAt(i);
            }
            // The Uri must be absolute or this throws, and Toggle catches the exception. Added
            // last, the new dictionary wins lookups over earlier merged ones.
            fusionados.Add(new ResourceDictionary { Source = new Uri(uri, UriKind.Absolute) });
        }
        private static void HookFrame(Frame marco)
        {
            var gancho = new FrameHook { frame = marco };
            // ConditionalWeakTable.Add throws on a duplicate key, so this check must come first.
            if (_framesEnganchados.TryGetValue(gancho.frame, out _)) return;
            _framesEnganchados.Add(gancho.frame, new object());
            gancho.frame.Navigated += new System.Windows.Navigation.NavigatedEventHandler(gancho.OnNavigated);
        }
        private sealed class FrameHook { public Frame frame; internal void OnNavigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
            {
                try
                {
                    var window = Window.GetWindow(frame);
                    // Pages are only re-themed once the window has been toggled, because Oscuro
                    // stays null until then.
                    if (window == null || !_estados.TryGetValue(window, out var estado) || estado.Oscuro == null) return;
                    if (e.Content is FrameworkElement fe) ReplaceThemeDictionary(fe.Resources, BuildThemeUri(window, estado.Oscuro.Value));
                }
                catch (Exception ex) { Logger.LogThrottled(StringTable.GetString7(), StringTable.StringAt913(), ex); }
            } }
        /// <summary>
        /// Walks the visual tree depth-first and keeps descending below a match, so nested Frames
        /// are found. Elements not yet in the visual tree are missed.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<T> FindDescendants<T>(DependencyObject raiz) where T : DependencyObject
        {
            int cantidad = VisualTreeHelper.GetChildrenCount(raiz);
            for (int i = 0; i < cantidad; i++)
            {
                var child = VisualTreeHelper.GetChild(raiz, i);
                if (child is T match) yield return match;
                foreach (var next in FindDescendants<T>(child)) yield return next;
            }
        }
        private static bool DetectDarkTheme(Window ventana)
        {
            if (ventana is Evvilin.Core.Services.ServicePortal sp) return ThemeBrushes.IsDarkTheme(sp);
            try
            {
                // Takes the first of three resource keys that resolves.
                var recurso = ventana.TryFindResource(StringTable.GetString20()) ?? ventana.TryFindResource(StringTable.GetString21()) ?? ventana.TryFindResource(StringTable.GetString22());
                Color color;
                if (recurso is SolidColorBrush colorBrush) color = colorBrush.Color;
                else if (recurso is Color directColor) color = directColor;
                else return false;
                // Luma weighting: (30,30,30) gives 30, so dark. White gives 255, so light.
                double luma = (0.299 * color.R) + (0.587 * color.G) + (0.114 * color.B); return luma < 128;
            }
            catch { return false; }
        }
        private static bool IsOwnWindow(Window ventana)
        {
            // This prefix is also the default value Install stores when its argument is blank.
            try { var nombre = ventana.GetType().Assembly.GetName().Name; return nombre != null && nombre.StartsWith(StringTable.GetString6(), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }
        /// <summary>
        /// A ComboBox counts as a text field only when it is editable.
        /// </summary>
        private static bool IsTextInput(IInputElement elemento) => elemento is TextBoxBase || elemento is PasswordBox || (elemento is ComboBox cc && cc.IsEditable);
        private static void ResetCounter(Window ventana) { if (_estados.TryGetValue(ventana, out var estado)) estado.ContadorC = 0; }
    }
}
