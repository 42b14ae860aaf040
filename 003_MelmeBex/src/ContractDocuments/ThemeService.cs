/*
 * Keeps the add-in's WPF colour resources in step with the host's theme. Initialize detects the
 * host theme, maps it to a plugin theme with GetPluginTheme, and swaps the matching colour
 * dictionary into Application.Resources. It then queues StartPolling on the current dispatcher.
 * From then on, a timer re-detects the host theme every two seconds and calls SetTheme only when
 * the theme has changed; SetTheme swaps the dictionaries, updates CurrentTheme and raises
 * ThemeChanged. Detection tries public static properties in two loaded host assemblies, then the
 * sources of the merged dictionaries, then a registry value.
 */
#pragma warning disable ENC0045, EPS06, ENC0020

using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ComponentModel;
using System.Windows;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using Annotations;
using App.Resources;

namespace ContractDocuments;

public sealed class ThemeService : INotifyPropertyChanged, IDisposable
{
    private const string LightUri = "pack://application:,,,/MelmeBex;component/UI/Styles/Themes/ThemeLightColors.xaml";

    private const string DarkUri = "pack://application:,,,/MelmeBex;component/UI/Styles/Themes/ThemeDarkColors.xaml";

    /// <summary>
    /// Created by StartPolling on the thread whose dispatcher ran Initialize. Dispose stops the
    /// timer and drops it.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer _pollTimer;

    /// <summary>
    /// Set by the first Initialize call, so any later call does nothing and no second timer is
    /// created.
    /// </summary>
    private bool _initialized;

    private bool _disposed;

    /// <summary>
    /// The constructor is private, so every caller shares this one instance and its state.
    /// </summary>
    public static ThemeService Instance { get; } = new ThemeService();

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Raised only from SetTheme, after the resources and CurrentTheme are updated. Initialize sets
    /// the first theme without raising it.
    /// </summary>
    public event EventHandler<AppTheme> ThemeChanged;

    public AppTheme CurrentTheme
    {
        get
        {
            return _currentTheme;
        }
        private set
        {
            // PropertyChanged fires only when the value really changes.
            if (_currentTheme == value)
                return;
            _currentTheme = value;
            OnPropertyChanged(StringTable.GetCachedString4149());
        }
    }

    private AppTheme _currentTheme = AppTheme.Dark;

    /// <summary>
    /// Last host theme the poller saw. While detection keeps returning this value, a tick does
    /// nothing.
    /// </summary>
    private AppTheme _lastRevitTheme = AppTheme.Light;

    private ThemeService()
    {
    }

    public void Initialize()
    {
        if (_initialized)
            return;
        _initialized = true;
        // The order is detect, apply resources, then set CurrentTheme. Listeners woken by
        // PropertyChanged therefore already find the new colours in place.
        _lastRevitTheme = DetectRevitTheme();
        AppTheme theme = GetPluginTheme(_lastRevitTheme);
        ApplyTheme(theme, _lastRevitTheme);
        CurrentTheme = theme;
        try
        {
            // Timer creation is deferred to the dispatcher queue. The timer belongs to the thread
            // that runs StartPolling, which is the thread that called Initialize.
            System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeAsync(new Action(StartPolling));
        }
        catch (Exception ex)
        {
            Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetCachedString4150(), StringTable.GetCachedString4151() + ex.Message, ex);
        }
    }

    private static void ApplyTheme(AppTheme theme, AppTheme revitTheme = AppTheme.Light)
    {
        try
        {
            System.Windows.Application application = EnsureApplication();
            if (application == null)
                return;
            // Two string-table sources are chosen by theme: the one for the requested theme is
            // added and the other is removed.
            string newUri = theme == AppTheme.Light ? StringTable.GetCachedString4153() : StringTable.GetCachedString4152();
            string oldUri = theme == AppTheme.Light ? StringTable.GetCachedString4152() : StringTable.GetCachedString4153();
            Collection<ResourceDictionary> mergedDictionaries = application.Resources.MergedDictionaries;
            // Copies of both sources are removed before the add. Repeated calls therefore leave
            // only one dictionary of the pair, and it sits last in MergedDictionaries, where its
            // keys take precedence over those of earlier dictionaries.
            List<ResourceDictionary> list = mergedDictionaries.Where(rd => rd.Source?.ToString() == oldUri || rd.Source?.ToString() == newUri).ToList();
            foreach (ResourceDictionary rd in list)
                mergedDictionaries.Remove(rd);
            mergedDictionaries.Add(new ResourceDictionary()
            {
                Source = new Uri(newUri, UriKind.Absolute)
            });
            // These two lookups only feed a diagnostic message, which also reports each value (or
            // a placeholder) and the number of merged dictionaries.
            object obj1 = application.TryFindResource(StringTable.GetCachedString4154());
            object obj2 = application.TryFindResource(StringTable.GetCachedString4155());
            string message = string.Concat(new string[]
            {
                string.Format(StringTable.GetCachedString4157(), (object)revitTheme, (object)theme),
                StringTable.GetCachedString4158(),
                obj1 == null ? StringTable.GetCachedString4159() : obj1.ToString(),
                StringTable.GetCachedString4160(),
                obj2 == null ? StringTable.GetCachedString4159() : obj2.ToString(),
                StringTable.DecodedString199(),
                string.Format(StringTable.GetCachedString4161(), (object)mergedDictionaries.Count)
            });
            Diagnostics2.ErrorLogger.LogException(StringTable.GetCachedString4156(), message);
        }
        catch (Exception ex)
        {
            Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetCachedString4162(), StringTable.GetCachedString4163() + ex.Message, ex);
            Diagnostics2.ErrorLogger.LogMessage(StringTable.GetCachedString4156(), StringTable.GetCachedString4164() + ex.Message);
        }
    }

    /// <summary>
    /// Returns Application.Current when it exists. Otherwise it creates an Application with
    /// OnExplicitShutdown, so that closing windows never shuts it down. If construction throws, it
    /// falls back to Application.Current, which may be null; ApplyTheme then returns without
    /// changing anything.
    /// </summary>
    private static System.Windows.Application EnsureApplication()
    {
        if (System.Windows.Application.Current != null)
            return System.Windows.Application.Current;
        try
        {
            System.Windows.Application application1 = new System.Windows.Application()
            {
                ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown
            };
            Diagnostics2.ErrorLogger.LogException(StringTable.GetCachedString4156(), StringTable.GetCachedString4165());
            System.Windows.Application application2 = System.Windows.Application.Current;
            return application2 ?? application1;
        }
        catch (Exception ex)
        {
            Diagnostics2.ErrorLogger.LogMessage(StringTable.GetCachedString4156(), StringTable.GetCachedString4166() + ex.Message);
            return System.Windows.Application.Current;
        }
    }

    public void SetTheme(AppTheme theme)
    {
        try
        {
            // The second argument feeds only the log message, so passing Light here does not
            // change which dictionary is applied.
            ApplyTheme(theme, AppTheme.Light);
            CurrentTheme = theme;
            ThemeChanged?.Invoke(this, theme);
        }
        catch (Exception ex)
        {
            Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetCachedString4167(), StringTable.GetCachedString4168() + ex.Message, ex);
        }
    }

    private void OnPollTimerTick(object sender, EventArgs e)
    {
        try
        {
            AppTheme revitTheme = DetectRevitTheme();
            // Unchanged host theme means no work, so SetTheme runs only on a change and not on
            // every two-second tick.
            if (revitTheme == _lastRevitTheme)
                return;
            _lastRevitTheme = revitTheme;
            AppTheme pluginTheme = GetPluginTheme(revitTheme);
            // Runs SetTheme synchronously on the Application's dispatcher. If Application.Current
            // is null, the new host theme is still recorded in _lastRevitTheme but never applied;
            // it is not tried again until the host theme changes once more.
            System.Windows.Application.Current?.Dispatcher.Invoke(new Action(() => SetTheme(pluginTheme)));
        }
        catch (Exception ex)
        {
            Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetCachedString4169(), StringTable.GetCachedString4170() + ex.Message, ex);
        }
    }

    /// <summary>
    /// The sources are tried in order and the first non-null answer wins. The registry fallback
    /// never returns null, so a theme is always produced.
    /// </summary>
    private static AppTheme DetectRevitTheme()
    {
        AppTheme? nullable = ReadThemeFromAssembly(StringTable.GetCachedString4171(), new string[3]
        {
            StringTable.GetCachedString4172(),
            StringTable.GetCachedString4173(),
            StringTable.GetCachedString4174()
        }, new string[4]
        {
            StringTable.GetCachedString4149(),
            StringTable.GetCachedString4156(),
            StringTable.GetCachedString4175(),
            StringTable.GetCachedString4176()
        });
        if (nullable.HasValue)
            return nullable.GetValueOrDefault();
        nullable = ReadThemeFromAssembly(StringTable.GetCachedString4177(), new string[3]
        {
            StringTable.GetCachedString4178(),
            StringTable.GetCachedString4179(),
            StringTable.GetCachedString4180()
        }, new string[3]
        {
            StringTable.GetCachedString4149(),
            StringTable.GetCachedString4181(),
            StringTable.GetCachedString4156()
        });
        if (nullable.HasValue)
            return nullable.GetValueOrDefault();
        nullable = DetectThemeFromResources();
        if (nullable.HasValue)
            return nullable.GetValueOrDefault();
        return DetectThemeFromRegistry();
    }

    /// <summary>
    /// Looks only among assemblies already loaded, matching the simple name regardless of case; it
    /// never loads one itself. It tries each type name, then each public static property on it, and
    /// the first value that gives a verdict wins. The value's text is checked against four
    /// string-table markers in order, as case-insensitive substrings: the first and third mean
    /// Dark, the second and fourth mean Light. Otherwise the value is converted to a number.
    /// </summary>
    private static AppTheme? ReadThemeFromAssembly(string assemblyName, string[] typeNames, string[] propertyNames)
    {
        try
        {
            Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(x => string.Equals(x.GetName().Name, assemblyName, StringComparison.OrdinalIgnoreCase));
            if (assembly == null)
                return new AppTheme?();
            foreach (string typeName in typeNames)
            {
                Type type = assembly.GetType(typeName);
                if (type == null)
                    continue;
                foreach (string propertyName in propertyNames)
                {
                    PropertyInfo property = type.GetProperty(propertyName, BindingFlags.Static | BindingFlags.Public);
                    if (property == null)
                        continue;
                    try
                    {
                        object value = property.GetValue(null);
                        if (value == null)
                            continue;
                        string text = value.ToString() ?? string.Empty;
                        if (StringMatcher.Contains(text, StringTable.GetCachedString4182(), StringComparison.OrdinalIgnoreCase))
                            return new AppTheme?(AppTheme.Dark);
                        if (StringMatcher.Contains(text, StringTable.GetCachedString4183(), StringComparison.OrdinalIgnoreCase))
                            return new AppTheme?(AppTheme.Light);
                        if (StringMatcher.Contains(text, StringTable.GetCachedString4184(), StringComparison.OrdinalIgnoreCase))
                            return new AppTheme?(AppTheme.Dark);
                        if (StringMatcher.Contains(text, StringTable.GetCachedString4185(), StringComparison.OrdinalIgnoreCase))
                            return new AppTheme?(AppTheme.Light);
                        try
                        {
                            // Works for ints, enums and numeric strings. A value whose text
                            // matches no marker and converts to 1 gives Dark, and 0 gives Light.
                            // Any other number, or a failed conversion (which is logged), moves on
                            // to the next property.
                            int number = Convert.ToInt32(value);
                            if (number == 1)
                                return new AppTheme?(AppTheme.Dark);
                            if (number == 0)
                                return new AppTheme?(AppTheme.Light);
                        }
                        catch (Exception ex)
                        {
                            Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetCachedString4186(), ex);
                        }
                    }
                    catch (Exception ex)
                    {
                        Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetCachedString4186(), ex);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetCachedString4186(), ex);
        }
        return new AppTheme?();
    }

    /// <summary>
    /// Scans the sources of the merged dictionaries. Empty sources are skipped, and so are sources
    /// containing either of two exclusion markers. Any remaining source that contains one of three
    /// markers counts as belonging to the host.
    /// </summary>
    private static AppTheme? DetectThemeFromResources()
    {
        try
        {
            System.Windows.Application application = System.Windows.Application.Current;
            if (application == null)
                return new AppTheme?();
            bool matched = false;
            bool dark = false;
            foreach (ResourceDictionary mergedDictionary in application.Resources.MergedDictionaries)
            {
                string source = mergedDictionary.Source?.ToString() ?? string.Empty;
                if (source.Length == 0)
                    continue;
                if (StringMatcher.Contains(source, StringTable.GetCachedString4187(), StringComparison.OrdinalIgnoreCase))
                    continue;
                // This exclusion marker is the same string-table value that this class uses as its
                // log category.
                if (StringMatcher.Contains(source, StringTable.DecodedString210(), StringComparison.OrdinalIgnoreCase))
                    continue;
                // The first of these markers is the same value as the second assembly name tried
                // in DetectRevitTheme.
                bool isThemeSource = StringMatcher.Contains(source, StringTable.GetCachedString4177(), StringComparison.OrdinalIgnoreCase)
                    || StringMatcher.Contains(source, StringTable.GetString670(), StringComparison.OrdinalIgnoreCase)
                    || StringMatcher.Contains(source, StringTable.ResourceString2179(), StringComparison.OrdinalIgnoreCase);
                if (isThemeSource)
                {
                    matched = true;
                    if (StringMatcher.Contains(source, StringTable.GetCachedString4188(), StringComparison.OrdinalIgnoreCase))
                        dark = true;
                }
            }
            // Returns null when no source matched, so that DetectRevitTheme falls through to the
            // registry. Otherwise the result is Dark if any matching source also contains the
            // further marker. For example, two matching sources with the marker in only one still
            // give Dark.
            if (matched)
                return new AppTheme?(dark ? AppTheme.Dark : AppTheme.Light);
        }
        catch (Exception ex)
        {
            Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetCachedString4189(), ex);
        }
        return new AppTheme?();
    }

    private static AppTheme DetectThemeFromRegistry()
    {
        try
        {
            using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(StringTable.GetCachedString4190()))
            {
                object value = registryKey?.GetValue(StringTable.GetCachedString4191());
                // Only an int of 0 gives Dark. A missing key, a missing value, a non-int value or
                // any other number gives Light.
                if (value is int number && number == 0)
                    return AppTheme.Dark;
            }
        }
        catch (Exception ex)
        {
            Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetCachedString4192(), ex);
        }
        return AppTheme.Light;
    }

    private static AppTheme GetPluginTheme(AppTheme revitTheme)
    {
        // Maps the host theme to the opposite plugin theme: a Light host gives Dark and a Dark
        // host gives Light.
        return revitTheme == AppTheme.Light ? AppTheme.Dark : AppTheme.Light;
    }

    /// <summary>
    /// Only stops the timer. Events stay subscribed and _initialized stays set, so calling
    /// Initialize after Dispose will not restart polling.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _pollTimer?.Stop();
        _pollTimer = null;
    }

    private void OnPropertyChanged([CallerMemberName] string name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    private void StartPolling()
    {
        if (_disposed)
            return;
        // Background priority means ticks run only after higher-priority dispatcher work, such as
        // input and rendering.
        _pollTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(2.0)
        };
        _pollTimer.Tick += OnPollTimerTick;
        _pollTimer.Start();
    }
}
