/*
 * Fades in each add-in window as it loads. Install registers one class-level Loaded handler for
 * every Window in the process. The handler picks out the add-in's own windows, flags each one so
 * it animates only once, and animates its Opacity from 0 to 1.
 */
#pragma warning disable ENC0045, EPS06, ENC0020

using System;
using System.Windows;
using System.Windows.Media.Animation;
using App.Resources;

namespace ContractDocuments;

internal static class WindowFadeIn
{
    private const string Clave = "Evvilin.VentanasVivas";

    /// <summary>
    /// Per-window flag, so that a Loaded event raised again for the same window does not restart
    /// the fade.
    /// </summary>
    private static readonly DependencyProperty AtendidaProperty = DependencyProperty.RegisterAttached(StringTable.GetCachedString4194(), typeof(bool), typeof(WindowFadeIn), new PropertyMetadata((object)false));

    private static readonly Duration Entrada = new Duration(TimeSpan.FromMilliseconds(140.0));

    internal static void Install()
    {
        // The install flag is kept in AppDomain data rather than a static field. Anything reading
        // the same key in this AppDomain therefore sees it, and the handler is registered only
        // once.
        if (AppDomain.CurrentDomain.GetData(StringTable.GetCachedString4193()) != null)
            return;
        AppDomain.CurrentDomain.SetData(StringTable.GetCachedString4193(), (object)typeof(WindowFadeIn).Assembly.GetName().Name);
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnWindowLoaded));
    }

    private static bool IsOwnWindow(Window window)
    {
        string name = window.GetType().Assembly.GetName().Name;
        return name != null && name.StartsWith(StringTable.DecodedString202(), StringComparison.Ordinal);
    }

    private static void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        Window window = sender as Window;
        // Skips anything that is not a Window, windows with AllowsTransparency, and windows whose
        // type comes from an assembly whose name does not start with the string-table prefix.
        if (!(window != null && !window.AllowsTransparency) || !IsOwnWindow(window))
            return;
        object atendida = window.GetValue(AtendidaProperty);
        if (atendida is bool && (bool)atendida)
            return;
        window.SetValue(AtendidaProperty, (object)true);
        DoubleAnimation doubleAnimation = new DoubleAnimation(0.0, 1.0, Entrada)
        {
            EasingFunction = new CubicEase()
            {
                EasingMode = EasingMode.EaseOut
            }
        };
        doubleAnimation.Completed += (s, args) =>
        {
            // Removing the animation releases its hold on Opacity. Setting 1 afterwards keeps the
            // window fully visible and lets later code set Opacity directly.
            window.BeginAnimation(UIElement.OpacityProperty, null);
            window.Opacity = 1.0;
        };
        // Opacity is set to 0 before starting, so no frame shows at full opacity. The fade then
        // runs from 0 to 1 over 140 ms with a cubic ease-out.
        window.Opacity = 0.0;
        window.BeginAnimation(UIElement.OpacityProperty, doubleAnimation);
    }
}
