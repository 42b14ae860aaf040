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
        public static void Install(string b)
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
                AppDomain.CurrentDomain.SetData(StringTable.GetString5(), string.IsNullOrWhiteSpace(b) ? StringTable.GetString6() : b);
                // Passing true means the handler still runs when a key event was already marked
                // handled.
                EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewKeyDownEvent, new KeyEventHandler(OnPreviewKeyDown), true);
                Logger.LogWarning(b ?? StringTable.GetString7(), StringTable.GetString8());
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
        private static void OnPreviewKeyDown(object b, KeyEventArgs c)
        {
            var d = b as Window;
            if (d == null || !IsOwnWindow(d)) return;
            // Focus in a text field resets the counter without updating UltimaTecla, so typing "cc
            // " in a text box never toggles.
            if (IsTextInput(Keyboard.FocusedElement)) { ResetCounter(d); return; }
            var r = _estados.GetOrCreateValue(d);
            var d2 = DateTime.UtcNow; var t = (d2 - r.UltimaTecla).TotalMilliseconds; r.UltimaTecla = d2;
            // Example: C, then C 400 ms later gives 2, then Space 700 ms after that toggles. If
            // Space comes 1000 ms later instead, the else branch sets the count to 0.
            if (c.Key == Key.C) r.ContadorC = r.ContadorC >= 1 && t <= MsEntreLetras ? 2 : 1;
            else if (c.Key == Key.Space && r.ContadorC >= 2 && t <= MsHastaEspacio) { r.ContadorC = 0; Toggle(d, r); c.Handled = true; }
            else r.ContadorC = 0;
        }
        private static void Toggle(Window b, WindowState c)
        {
            try
            {
                // The theme is detected from resources only on the first toggle. After that the
                // stored value is trusted.
                var d = c.Oscuro ?? DetectDarkTheme(b);
                var r = !d;
                ApplyTheme(b, r); c.Oscuro = r;
                Toast.ShowInfo(r ? StringTable.GetString11() : StringTable.GetString10(), StringTable.GetString12(), 1.1);
            }
            catch (Exception ex) { Logger.LogThrottled(StringTable.GetString7(), StringTable.GetString13(), ex); }
        }
        private sealed class WindowState { public DateTime UltimaTecla = DateTime.MinValue; public int ContadorC; public bool? Oscuro; }
        /// <summary>
        /// ServicePortal windows get a palette instead of dictionaries and return early, so their
        /// Frames are never hooked.
        /// </summary>
        private static void ApplyTheme(Window b, bool c)
        {
            if (b is Evvilin.Core.Services.ServicePortal sp) { ThemeBrushes.ApplyPalette(sp, c); return; }
            var d = BuildThemeUri(b, c); ReplaceThemeDictionary(b.Resources, d);
            foreach (var r in FindDescendants<Frame>(b))
            {
                if (r.Content is FrameworkElement e) ReplaceThemeDictionary(e.Resources, d);
                HookFrame(r);
            }
        }
        /// <summary>
        /// The two marker strings chosen here are the same ones ReplaceThemeDictionary searches
        /// for, so the next toggle can find and remove this dictionary.
        /// </summary>
        private static string BuildThemeUri(Window b, bool c)
        {
            string d = b.GetType().Assembly.GetName().Name ?? StringTable.GetString14();
            string e = c ? StringTable.GetString16() : StringTable.GetString15();
            return StringTable.GetString17() + d + StringTable.GetString18() + e + StringTable.GetString19();
        }
        private static void ReplaceThemeDictionary(ResourceDictionary b, string c)
        {
            var d = b.MergedDictionaries;
            // Walking backwards keeps RemoveAt from shifting entries not yet checked.
            for (int i = d.Count - 1; i >= 0; i--)
            {
                string s = d[i].Source?.ToString() ?? string.Empty;
                if (s.IndexOf(StringTable.GetString16(), StringComparison.OrdinalIgnoreCase) >= 0 || s.IndexOf(StringTable.GetString15(), StringComparison.OrdinalIgnoreCase) >= 0)
                    d.RemoveAt(i);
            }
            // The Uri must be absolute or this throws, and Toggle catches the exception. Added
            // last, the new dictionary wins lookups over earlier merged ones.
            d.Add(new ResourceDictionary { Source = new Uri(c, UriKind.Absolute) });
        }
        private static void HookFrame(Frame b)
        {
            var cc = new FrameHook { frame = b };
            // ConditionalWeakTable.Add throws on a duplicate key, so this check must come first.
            if (_framesEnganchados.TryGetValue(cc.frame, out _)) return;
            _framesEnganchados.Add(cc.frame, new object());
            cc.frame.Navigated += new System.Windows.Navigation.NavigatedEventHandler(cc.OnNavigated);
        }
        private sealed class FrameHook { public Frame frame; internal void OnNavigated(object b, System.Windows.Navigation.NavigationEventArgs c)
            {
                try
                {
                    var window = Window.GetWindow(frame);
                    // Pages are only re-themed once the window has been toggled, because Oscuro
                    // stays null until then.
                    if (window == null || !_estados.TryGetValue(window, out var estado) || estado.Oscuro == null) return;
                    if (c.Content is FrameworkElement fe) ReplaceThemeDictionary(fe.Resources, BuildThemeUri(window, estado.Oscuro.Value));
                }
                catch (Exception ex) { Logger.LogThrottled(StringTable.GetString7(), StringTable.StringAt913(), ex); }
            } }
        /// <summary>
        /// Walks the visual tree depth-first and keeps descending below a match, so nested Frames
        /// are found. Elements not yet in the visual tree are missed.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<T> FindDescendants<T>(DependencyObject b) where T : DependencyObject
        {
            int d = VisualTreeHelper.GetChildrenCount(b);
            for (int i = 0; i < d; i++)
            {
                var child = VisualTreeHelper.GetChild(b, i);
                if (child is T match) yield return match;
                foreach (var next in FindDescendants<T>(child)) yield return next;
            }
        }
        private static bool DetectDarkTheme(Window b)
        {
            if (b is Evvilin.Core.Services.ServicePortal sp) return ThemeBrushes.IsDarkTheme(sp);
            try
            {
                // Takes the first of three resource keys that resolves.
                var r = b.TryFindResource(StringTable.GetString20()) ?? b.TryFindResource(StringTable.GetString21()) ?? b.TryFindResource(StringTable.GetString22());
                Color t;
                if (r is SolidColorBrush colorBrush) t = colorBrush.Color;
                else if (r is Color directColor) t = directColor;
                else return false;
                // Luma weighting: (30,30,30) gives 30, so dark. White gives 255, so light.
                double u = (0.299 * t.R) + (0.587 * t.G) + (0.114 * t.B); return u < 128;
            }
            catch { return false; }
        }
        private static bool IsOwnWindow(Window b)
        {
            // This prefix is also the default value Install stores when its argument is blank.
            try { var d = b.GetType().Assembly.GetName().Name; return d != null && d.StartsWith(StringTable.GetString6(), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }
        /// <summary>
        /// A ComboBox counts as a text field only when it is editable.
        /// </summary>
        private static bool IsTextInput(IInputElement b) => b is TextBoxBase || b is PasswordBox || (b is ComboBox cc && cc.IsEditable);
        private static void ResetCounter(Window b) { if (_estados.TryGetValue(b, out var estado)) estado.ContadorC = 0; }
    }
}
