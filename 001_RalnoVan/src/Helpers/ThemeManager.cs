/*
 * Keeps one process-wide instance that tracks whether the host UI is light or dark and exposes the
 * result as a bindable CurrentTheme with change notification. Detection runs as a cascade. It
 * first uses reflection over the host's UI assemblies, then scans the application's merged
 * resource dictionaries, then reads the Windows per-user theme from the registry. Each probe
 * returns null to hand control to the next one. StartPolling creates a background-priority
 * dispatcher timer that fires OnPollTick every two seconds, and Dispose stops it. Every probe
 * catches its own exceptions and logs them at debug level, so detection never throws into the
 * host.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;

namespace RalnoVan.Helpers
{
    /// <summary>
    /// Singleton que escucha el tema de Revit y actualiza
    /// los recursos de color del plugin en tiempo de ejecución.
    /// </summary>
    public sealed partial class ThemeManager : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// The instance is built eagerly by the static initializer and hidden from debugger
        /// variable views. Because the constructor is private, Instance is the only way to reach
        /// it.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private static readonly ThemeManager _instance = new ThemeManager();

        /// <summary>
        /// Pack URIs of the light and dark colour dictionaries inside the RalnoVan assembly. They
        /// must match the XAML resource paths exactly, or loading them fails.
        /// </summary>
        private const string LightUri = "pack://application:,,,/RalnoVan;component/UI/Styles/Themes/ThemeLightColors.xaml";
        private const string DarkUri = "pack://application:,,,/RalnoVan;component/UI/Styles/Themes/ThemeDarkColors.xaml";

        /// <summary>
        /// Null until StartPolling runs, and set back to null by Dispose.
        /// </summary>
        private DispatcherTimer? _pollTimer;
        private bool _initialized;
        private bool _disposed;

        public static ThemeManager Instance
        {
            get => _instance;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        public event EventHandler<AppTheme>? ThemeChanged;

        /// <summary>
        /// Starts as Dark. The setter raises PropertyChanged only when the value really changes, so
        /// repeated detections of the same theme do not refresh bindings.
        /// </summary>
        private AppTheme _currentTheme = AppTheme.Dark;
        public AppTheme CurrentTheme
        {
            get => _currentTheme;
            private set
            {
                if (_currentTheme == value) return;
                _currentTheme = value;
                OnPropertyChanged(nameof(CurrentTheme));
            }
        }

        /// <summary>
        /// Initialised to Light while CurrentTheme starts as Dark, so the two fields disagree
        /// before any detection has run.
        /// </summary>
        private AppTheme _lastRevitTheme = AppTheme.Light; // forzar primer sync

        private void StartPolling()
        {
            // DispatcherTimer binds to the dispatcher of the calling thread, so ticks run on that
            // thread. Background priority keeps them below input and rendering work.
            _pollTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(2) };
            _pollTimer.Tick += OnPollTick;
            _pollTimer.Start();
        }

        private ThemeManager()
        {
        }

        /// <summary>
        /// Each tick detects the host theme again; a change from the last one seen updates
        /// CurrentTheme and raises ThemeChanged.
        /// </summary>
        private void OnPollTick(object? sender, EventArgs e)
        {
            var theme = DetectRevitTheme();
            if (theme == _lastRevitTheme) return;
            _lastRevitTheme = theme;
            CurrentTheme = theme;
            ThemeChanged?.Invoke(this, theme);
        }

        // ──────────────────────────────────────────────────────────
        //  Detección del tema, cascada de 4 métodos.
        // ──────────────────────────────────────────────────────────
        private static AppTheme DetectRevitTheme()
        {
            // 1) UIFramework.dll — API moderna (Revit 2022+).
            var fromUi = TryDetectFromAssembly(
                "UIFramework",
                new[] { "UIFramework.UIThemeManager", "UIFramework.ThemeManager", "UIFramework.UITheme" },
                new[] { "CurrentTheme", "Theme", "ActiveTheme", "UITheme" });
            // Each probe returns null when it cannot decide, passing control on. Only the Windows
            // fallback always yields a value, so DetectRevitTheme always returns a theme.
            if (fromUi.HasValue) return fromUi.Value;

            // 2) AdWindows.dll — legacy + builds intermedias.
            var fromAd = TryDetectFromAssembly(
                "AdWindows",
                new[] { "Autodesk.Windows.ColorThemeManager", "Autodesk.Windows.ThemeManager", "Autodesk.Internal.Windows.ColorThemeManager" },
                new[] { "CurrentTheme", "ColorTheme", "Theme" });
            if (fromAd.HasValue) return fromAd.Value;

            // 3) Heurística por merged dictionaries del Application.Current.Resources.
            var fromRes = TryDetectFromRevitResources();
            if (fromRes.HasValue) return fromRes.Value;

            // 4) Fallback: tema de Windows.
            return DetectWindowsTheme();
        }

        /// <summary>
        /// Searches only assemblies already loaded in the domain by simple name, ignoring case, and
        /// loads nothing new. It then tries every class name against every public static property
        /// name, in order, and returns on the first value it can classify.
        /// </summary>
        private static AppTheme? TryDetectFromAssembly(string assemblyName,
            string[] classNames, string[] propNames)
        {
            try
            {
                var asm = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => string.Equals(a.GetName().Name, assemblyName, StringComparison.OrdinalIgnoreCase));
                if (asm == null) return null;

                foreach (var cls in classNames)
                {
                    var type = asm.GetType(cls);
                    if (type == null) continue;

                    foreach (var prop in propNames)
                    {
                        var pi = type.GetProperty(prop,
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                        if (pi == null) continue;
                        try
                        {
                            // The property is static, so the target is null. A getter that throws
                            // is caught below and the next property name is tried.
                            var val = pi.GetValue(null);
                            if (val == null) continue;
                            var s = val.ToString() ?? string.Empty;
                            // Text checks run before the numeric one, and Dark is tested first.
                            // For example, an enum value named DarkGray returns Dark at once.
                            // Black and White are read as the same two themes.
                            if (s.IndexOf("Dark", StringComparison.OrdinalIgnoreCase) >= 0) return AppTheme.Dark;
                            if (s.IndexOf("Light", StringComparison.OrdinalIgnoreCase) >= 0) return AppTheme.Light;
                            if (s.IndexOf("Black", StringComparison.OrdinalIgnoreCase) >= 0) return AppTheme.Dark;
                            if (s.IndexOf("White", StringComparison.OrdinalIgnoreCase) >= 0) return AppTheme.Light;
                            try
                            {
                                // Numeric fallback for values whose text matches none of the
                                // words. 1 maps to Dark and 0 to Light. Any other integer, or a
                                // value that cannot convert, leaves this property undecided and
                                // the loop moves on.
                                var i = Convert.ToInt32(val);
                                if (i == 1) return AppTheme.Dark;
                                if (i == 0) return AppTheme.Light;
                            }
                            catch (Exception ex) { RalnoVan.Helpers.Log.Debug($"ThemeManager.TryDetectFromAssembly: {ex.GetType().Name}: {ex.Message}"); }
                        }
                        catch (Exception ex) { RalnoVan.Helpers.Log.Debug($"ThemeManager.TryDetectFromAssembly: {ex.GetType().Name}: {ex.Message}"); }
                    }
                }
            }
            catch (Exception ex) { RalnoVan.Helpers.Log.Debug($"ThemeManager.TryDetectFromAssembly: {ex.GetType().Name}: {ex.Message}"); }
            // No class and property combination produced a recognisable value.
            return null;
        }

        private static AppTheme? TryDetectFromRevitResources()
        {
            try
            {
                var app = Application.Current;
                // Application.Current is null when the process has no WPF Application object, and
                // then this probe cannot decide.
                if (app == null) return null;

                // Buscamos cualquier MergedDictionary con pistas de Revit
                // que no sea el propio del plugin.
                bool found = false;
                bool sawDark = false;
                foreach (var md in app.Resources.MergedDictionaries)
                {
                    var src = md.Source?.ToString() ?? string.Empty;
                    // Dictionaries without a Source, defined inline, give an empty string and are
                    // ignored.
                    if (src.Length == 0) continue;
                    // The add-in's own theme dictionaries carry RalnoVan in their URIs (see
                    // LightUri). Skipping them stops the plugin's colours from feeding back into
                    // detection.
                    if (src.IndexOf("RalnoVan", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (src.IndexOf("MelmeBex", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    bool revitHints = src.IndexOf("AdWindows", StringComparison.OrdinalIgnoreCase) >= 0
                                   || src.IndexOf("Revit", StringComparison.OrdinalIgnoreCase) >= 0
                                   || src.IndexOf("Autodesk", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!revitHints) continue;
                    found = true;
                    // One hinted source containing "dark" is enough for Dark. Hinted sources
                    // without it give Light. With no hinted source at all, the probe returns null.
                    if (src.IndexOf("dark", StringComparison.OrdinalIgnoreCase) >= 0) sawDark = true;
                }
                if (found) return sawDark ? AppTheme.Dark : AppTheme.Light;
            }
            catch (Exception ex) { RalnoVan.Helpers.Log.Debug($"ThemeManager.TryDetectFromRevitResources: {ex.GetType().Name}: {ex.Message}"); }
            return null;
        }

        private static AppTheme DetectWindowsTheme()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Themes\Personalize");
                // A value of 0 means apps use the dark theme. A value of 1, a missing key, a
                // non-int value or a read failure all end in Light.
                if (key?.GetValue("AppsUseLightTheme") is int v && v == 0) return AppTheme.Dark;
            }
            catch (Exception ex) { RalnoVan.Helpers.Log.Debug($"ThemeManager.DetectWindowsTheme: {ex.GetType().Name}: {ex.Message}"); }
            return AppTheme.Light;
        }

        /// <summary>
        /// Any value other than Dark becomes Dark.
        /// </summary>
        private static AppTheme Inverse(AppTheme t) =>
            t == AppTheme.Dark ? AppTheme.Light : AppTheme.Dark;

        public void Dispose()
        {
            // The flag makes every call after the first return at once.
            if (_disposed) return;
            _disposed = true;
            _pollTimer?.Stop();
            _pollTimer = null;
        }

        /// <summary>
        /// CallerMemberName fills the name when the caller omits it; the CurrentTheme setter passes
        /// its name explicitly.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

    }
}
