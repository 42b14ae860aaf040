/*
 * Gives windows a short fade-in the first time they load, using one class-level Loaded handler
 * registered for every Window in the process. Instalar must run before those windows open. A
 * marker in the AppDomain data turns repeated calls into no-ops. The handler acts only on windows
 * whose type comes from an assembly named with the Evvilin prefix and that do not allow
 * transparency. An attached flag limits the fade to each window's first load.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Media.Animation;

namespace RalnoVan.Helpers
{
    /// <summary>
    /// Red de seguridad de UX: toda ventana del plugin entra en escena con un
    /// fundido de ~140 ms al cargar.
    ///
    /// Un único handler de clase cubre todas las ventanas del plugin; las que
    /// usan transparencia conservan su propia animación.
    /// </summary>
    internal static class VentanasVivas
    {
        private static readonly Duration Entrada =
            new Duration(TimeSpan.FromMilliseconds(140));

        private static readonly DependencyProperty AtendidaProperty =
            DependencyProperty.RegisterAttached(
                "Atendida", typeof(bool), typeof(VentanasVivas), new PropertyMetadata(false));

        /// <summary>
        /// AppDomain data slot used as the once-per-process marker. It stores the assembly name,
        /// but only whether the value is non-null is checked.
        /// </summary>
        private const string Clave = "Evvilin.VentanasVivas";

        /// <summary>Instala la red una sola vez por proceso. Seguro de llamar repetido.</summary>
        internal static void Instalar()
        {
            // Marca por proceso en el AppDomain: evita registrar el handler dos veces.
            if (System.AppDomain.CurrentDomain.GetData(Clave) != null) return;
            System.AppDomain.CurrentDomain.SetData(
                Clave, typeof(VentanasVivas).Assembly.GetName().Name);

            // WPF class handlers cannot be unregistered, so the marker check above is what
            // prevents a second registration.
            EventManager.RegisterClassHandler(
                typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(AlCargar));
        }

        private static bool EsNuestra(Window v)
        {
            var ens = v.GetType().Assembly.GetName().Name;
            return ens != null && ens.StartsWith("Evvilin", StringComparison.Ordinal);
        }

        private static void AlCargar(object remitente, RoutedEventArgs e)
        {
            // Transparent windows are skipped so that their own entrance animation is not
            // overridden.
            if (!(remitente is Window v) || v.AllowsTransparency || !EsNuestra(v)) return;
            // Reentradas y ventanas cacheadas (Show/Hide en bucle) no animan:
            // fade solo en la primera activación de la sesión.
            if (v.GetValue(AtendidaProperty) is true) return;
            // The window is marked before animating, so a reentrant Loaded, or a later Show after
            // Hide, returns early.
            v.SetValue(AtendidaProperty, true);

            var fade = new DoubleAnimation(0, 1, Entrada)
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            // El Opacity local se libera al final para no dejar el valor
            // fijado bajo la animación.
            fade.Completed += (_, _) =>
            {
                // Clearing the animation and then setting a local 1 leaves Opacity as an ordinary
                // value that later code can change.
                v.BeginAnimation(UIElement.OpacityProperty, null);
                v.Opacity = 1;
            };
            // Set to 0 before the animation starts so the window does not show at full opacity for
            // a frame.
            v.Opacity = 0;
            v.BeginAnimation(UIElement.OpacityProperty, fade);
        }
    }
}
