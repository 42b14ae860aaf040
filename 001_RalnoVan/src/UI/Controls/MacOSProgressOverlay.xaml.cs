/*
 * Drives a dimmed overlay card that shows either a spinning arc or a percentage bar above a
 * message. Two dependency properties hold the state: setting Message rewrites the text block, and
 * setting ProgressValue switches between the spinner (NaN) and the bar (any other number, read as
 * a 0–1 fraction). The show methods set both properties and fade the control in, while HideOverlay
 * fades it out and then collapses it. The spin storyboard runs only while the control is visible;
 * the visibility-change handler starts and stops it once Loaded has fetched it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Linq;

namespace RalnoVan.UI.Controls
{
    /// <summary>
    /// Overlay de progreso al estilo macOS.
    /// Se puede mostrar sobre cualquier ventana o panel.
    /// 
    /// Uso:
    ///   ProgressOverlay.ShowIndeterminate("Cargando datos...");  // spinner giratorio
    ///   ProgressOverlay.ShowDeterminate(0.5, "50% completado");  // barra con porcentaje
    ///   ProgressOverlay.HideOverlay();
    /// </summary>
    public partial class MacOSProgressOverlay : UserControl
    {
        // Dependency Properties
        public static readonly DependencyProperty MessageProperty =
            DependencyProperty.Register(nameof(Message), typeof(string), typeof(MacOSProgressOverlay),
                new PropertyMetadata("Procesando...", OnMessageChanged));

        /// <summary>
        /// NaN as the default matches the XAML's starting layout, where the spinner is shown and
        /// the bar is collapsed, so no callback has to run before the first show.
        /// </summary>
        public static readonly DependencyProperty ProgressValueProperty =
            DependencyProperty.Register(nameof(ProgressValue), typeof(double), typeof(MacOSProgressOverlay),
                new PropertyMetadata(double.NaN, OnProgressValueChanged)); // NaN = indeterminate

        // Storyboard para la animación del spinner
        private Storyboard _spinStoryboard;

        public string Message
        {
            get => (string)GetValue(MessageProperty);
            set => SetValue(MessageProperty, value);
        }

        public double ProgressValue
        {
            get => (double)GetValue(ProgressValueProperty);
            set => SetValue(ProgressValueProperty, value);
        }

        public MacOSProgressOverlay()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            IsVisibleChanged += OnIsVisibleChanged;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The storyboard is fetched only here, so visibility changes that happen before Loaded
            // do not start the spinner.
            _spinStoryboard = (Storyboard)Resources["SpinStoryboard"];
        }

        /// <summary>
        /// Muestra el overlay en modo indeterminado (spinner).
        /// </summary>
        public void ShowIndeterminate(string message = "Procesando...")
        {
            Message = message;
            ProgressValue = double.NaN;
            FadeIn();
        }

        /// <summary>
        /// Muestra el overlay en modo determinado (barra de progreso).
        /// </summary>
        public void ShowDeterminate(double progress, string message = "Procesando...")
        {
            Message = message;
            // progress is a fraction, not a percentage: passing 0.5 shows 50%.
            ProgressValue = progress;
            FadeIn();
        }

        /// <summary>
        /// Actualiza el progreso del overlay.
        /// </summary>
        public void UpdateProgress(double progress, string message)
        {
            // Unlike the show methods this does not fade in, so it only has a visible effect once
            // ShowDeterminate or ShowIndeterminate has made the overlay visible.
            ProgressValue = progress;
            Message = message;
        }

        /// <summary>
        /// Oculta el overlay con animación de fade-out.
        /// </summary>
        public void HideOverlay()
        {
            FadeOut();
        }

        // ========================================
        // ANIMACIONES
        // ========================================

        private void FadeIn()
        {
            Visibility = Visibility.Visible;
            // The fade always starts from 0, even if a fade-out is still running, so calling a
            // show method again restarts the fade-in.
            Opacity = 0;
            var anim = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180));
            BeginAnimation(OpacityProperty, anim);
        }

        private void FadeOut()
        {
            var anim = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150));
            // Collapsing only after the animation ends lets the fade be seen; the collapse then
            // raises IsVisibleChanged, which stops the spinner.
            anim.Completed += (_, _) => Visibility = Visibility.Collapsed;
            BeginAnimation(OpacityProperty, anim);
        }

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_spinStoryboard == null) return;

            if ((bool)e.NewValue)
                _spinStoryboard.Begin(this, true);
            else
                _spinStoryboard.Stop(this);
        }

        // ========================================
        // PROPERTY CHANGED HANDLERS
        // ========================================

        private static void OnMessageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is MacOSProgressOverlay overlay)
            {
                overlay.MessageText.Text = e.NewValue as string ?? "";
            }
        }

        private static void OnProgressValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not MacOSProgressOverlay overlay) return;

            var value = (double)e.NewValue;

            if (double.IsNaN(value))
            {
                // Modo indeterminado: spinner
                overlay.SpinnerContainer.Visibility = Visibility.Visible;
                overlay.DeterminateContainer.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Modo determinado: barra de progreso
                overlay.SpinnerContainer.Visibility = Visibility.Collapsed;
                overlay.DeterminateContainer.Visibility = Visibility.Visible;

                // The value is scaled and clamped to 0–100: 0.456 becomes 45.6 and is shown as
                // 46%, while 1.3 becomes 130 and is clamped to 100.
                var pct = Math.Min(100, Math.Max(0, value * 100));
                overlay.DeterminateBar.Value = pct;
                overlay.PercentageText.Text = $"{pct:F0}%";
            }
        }
    }
}
