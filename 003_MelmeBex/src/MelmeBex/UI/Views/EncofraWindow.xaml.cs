/*
 * Hosts the formwork tool window. A sidebar picks one of nine structural element types, and
 * LoadModule builds that type's panel, hands it the Revit application plus a pre-created
 * ExternalEvent and handler, and swaps it into MainContentHost. Model changes go through
 * ExternalEvents, so Revit runs the work later inside its own API context instead of during the
 * WPF click. Clicking the header collapses or expands the window through one Storyboard per
 * toggle, while the header buttons offer delete, reload and send-to-quantification actions that
 * share a single action handler. All events are created once in the constructor and disposed when
 * the window closes.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Localization;
using MelmeBex.Helpers.Encofra;
using MelmeBex.Helpers.EncofraModelado;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using Grid = System.Windows.Controls.Grid;
using Dialogs = Diagnostics2.Dialogs;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Ventana principal del m\u00F3dulo Encofra.
    /// Coordina la carga din\u00E1mica de UserControls espec\u00EDficos por tipo de elemento estructural.
    /// </summary>
    public partial class EncofraWindow : Window
    {
        // ========== CONSTANTES ==========
        private const string LOG_PREFIX = "[Encofra UI]";
        /// <summary>
        /// Must stay equal to the first row height in the XAML grid; both the header hit test and
        /// the collapsed window height use this value.
        /// </summary>
        private const double HEADER_HEIGHT = 45.0;
        /// <summary>
        /// Slack below the header band: with 45 + 5, a release at Y=50 still toggles, while one at
        /// Y=51 is treated as a click in the content.
        /// </summary>
        private const double HEADER_TOLERANCE = 5.0;
        /// <summary>
        /// Length of the height change in both directions. On expand, the 100 ms fade-in delay plus
        /// the 300 ms fade ends at 400 ms, together with the height change.
        /// </summary>
        private const int ANIMATION_DURATION_MS = 400;
        private const int FADE_IN_DELAY_MS = 100;
        /// <summary>
        /// On collapse the height change waits this long, which equals the 200 ms fade-out, so the
        /// content is already transparent when the window starts to shrink.
        /// </summary>
        private const int HIDE_CONTENT_DELAY_MS = 200;

        // ========== ENUMS ==========
        private enum LogLevel { Info, Warning, Error }
        /// <summary>
        /// Selects which panel LoadModule builds; each value has its own sidebar button, its own
        /// view class and its own ExternalEvent and handler pair.
        /// </summary>
        private enum ModuleType 
        { 
            Columna, 
            Viga, 
            Zapata, 
            Losa, 
            Muro, 
            Escalera, 
            Rampa, 
            VigaCimentacion, 
            Sobrecimiento 
        }

        // ========== CAMPOS PRIVADOS ==========
        private readonly UIApplication _uiApp;
        /// <summary>
        /// True while only the header is shown. ToggleWindowSize reads it to choose the direction,
        /// AnimateStatusIndicator reads it for the colour, and the fade-out completion checks it
        /// before collapsing the content.
        /// </summary>
        private bool _isRolledUp = false;
        /// <summary>
        /// Height to return to on expand. It starts from the XAML Height, is replaced by
        /// ActualHeight on Loaded and is refreshed before every collapse.
        /// </summary>
        private double _originalHeight;
        /// <summary>
        /// Storyboard of the toggle being built or run. The animation helpers add their animations
        /// to it, so they may only run after ToggleWindowSize has assigned it.
        /// </summary>
        private Storyboard _currentAnimation;

        // ExternalEvent + Handler por módulo
        private ExternalEvent _columnaExternalEvent;
        /// <summary>
        /// Each module keeps one event and handler pair for the window's lifetime; every new view
        /// of that module receives the same pair.
        /// </summary>
        private ApplyEncofradoColumnaEventHandler _columnaEventHandler;

        private ExternalEvent _vigaExternalEvent;
        private ApplyEncofradoVigaEventHandler _vigaEventHandler;

        private ExternalEvent _zapataExternalEvent;
        private ApplyEncofradoZapataEventHandler _zapataEventHandler;

        private ExternalEvent _losaExternalEvent;
        private ApplyEncofradoLosaEventHandler _losaEventHandler;

        private ExternalEvent _muroExternalEvent;
        private ApplyEncofradoMuroEventHandler _muroEventHandler;

        private ExternalEvent _escaleraExternalEvent;
        private ApplyEncofradoEscaleraEventHandler _escaleraEventHandler;

        private ExternalEvent _rampaExternalEvent;
        private ApplyEncofradoRampaEventHandler _rampaEventHandler;

        private ExternalEvent _vigaCimExternalEvent;
        /// <summary>
        /// VigaCimentacion gets its own Viga-type handler instance, separate from the Viga
        /// module's, so the two panels never share handler state.
        /// </summary>
        private ApplyEncofradoVigaEventHandler _vigaCimEventHandler;

        private ExternalEvent _sobrecimientoExternalEvent;
        /// <summary>
        /// Sobrecimiento likewise gets a separate Viga-type handler instance of its own.
        /// </summary>
        private ApplyEncofradoVigaEventHandler _sobrecimientoEventHandler;

        // Acciones globales sobre el encofrado
        private EncofradoEventHandler _accionEventHandler;
        /// <summary>
        /// Shared by delete, reload and send-to-quantification: each click stores its work with
        /// SetAction on the handler and then raises this event.
        /// </summary>
        private ExternalEvent _accionExternalEvent;

        // ========== PROPIEDADES ==========
        private static string Titulo => Lang.Get("Btn_Encofrado");

        // ========== CONSTRUCTOR ==========
        public EncofraWindow(UIApplication uiApp)
        {
            // Fails at once on null; every context check and every model action later reads this
            // field.
            _uiApp = uiApp ?? throw new ArgumentNullException(nameof(uiApp));
            
            // InitializeComponent must run first so the named XAML elements and the Title property
            // are ready for the steps below.
            InitializeComponent();
            Title = Lang.Get("Encofrado_Title");
            InitializeWindowSettings();
            AttachEventHandlers();
            // The events must exist before Loaded fires, because Loaded immediately opens the
            // Zapata panel, which takes its pair from these fields.
            InitializeExternalEvents();
            Log("Interfaz de usuario inicializada correctamente");
        }
        
        // ========== INICIALIZACI\u00D3N ==========
        /// <summary>
        /// Configura las propiedades iniciales de la ventana
        /// </summary>
        private void InitializeWindowSettings()
        {
            // Only a provisional value taken from the XAML Height; Window_Loaded overwrites it
            // with the measured ActualHeight.
            _originalHeight = Height;
            _isRolledUp = false;
        }

        /// <summary>
        /// Vincula los manejadores de eventos de la ventana
        /// </summary>
        private void AttachEventHandlers()
        {
            // Closing stops the current animation and disposes every ExternalEvent, however the
            // window is closed.
            Closing += Window_Closing;
        }

        /// <summary>
        /// Inicializa los ExternalEvents para cada módulo de encofrado
        /// </summary>
        private void InitializeExternalEvents()
        {
            // A failure stops creation at the step that threw, so later fields stay null; the
            // error is logged and shown, but the window still opens.
            try
            {
                // Columna
                _columnaEventHandler = new ApplyEncofradoColumnaEventHandler();
                _columnaExternalEvent = ExternalEvent.Create(_columnaEventHandler);

                // Viga
                _vigaEventHandler = new ApplyEncofradoVigaEventHandler();
                _vigaExternalEvent = ExternalEvent.Create(_vigaEventHandler);

                // Zapata
                _zapataEventHandler = new ApplyEncofradoZapataEventHandler();
                _zapataExternalEvent = ExternalEvent.Create(_zapataEventHandler);

                // Losa
                _losaEventHandler = new ApplyEncofradoLosaEventHandler();
                _losaExternalEvent = ExternalEvent.Create(_losaEventHandler);

                // Muro
                _muroEventHandler = new ApplyEncofradoMuroEventHandler();
                _muroExternalEvent = ExternalEvent.Create(_muroEventHandler);

                // Escalera
                _escaleraEventHandler = new ApplyEncofradoEscaleraEventHandler();
                _escaleraExternalEvent = ExternalEvent.Create(_escaleraEventHandler);

                // Rampa
                _rampaEventHandler = new ApplyEncofradoRampaEventHandler();
                _rampaExternalEvent = ExternalEvent.Create(_rampaEventHandler);

                // Viga de cimentación (reusa el handler de Viga)
                _vigaCimEventHandler = new ApplyEncofradoVigaEventHandler();
                _vigaCimExternalEvent = ExternalEvent.Create(_vigaCimEventHandler);

                // Sobrecimiento (reusa el handler de Viga)
                _sobrecimientoEventHandler = new ApplyEncofradoVigaEventHandler();
                _sobrecimientoExternalEvent = ExternalEvent.Create(_sobrecimientoEventHandler);

                // Acciones globales
                _accionEventHandler = new EncofradoEventHandler();
                _accionExternalEvent = ExternalEvent.Create(_accionEventHandler);

                Log("ExternalEvents inicializados correctamente (9 módulos + acciones)");
            }
            catch (Exception ex)
            {
                Log($"Error inicializando ExternalEvents: {ex.Message}", LogLevel.Error);
                ShowError(Lang.Get("Encofra_InitError"), ex);
            }
        }
        
        // ========== EVENTOS DE VENTANA ==========
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // ActualHeight is the height after layout, and it is the value the collapse and
                // expand animations work from.
                _originalHeight = ActualHeight;
                // The header Border takes HeaderBackgroundBrush as a DynamicResource, so it picks
                // up the gradient as soon as the key is added; after that the Zapata panel is
                // loaded as the default view.
                InitializeHeaderResources();
                
                // Cargar el módulo de Zapata por defecto
                LoadModule(ModuleType.Zapata);
                
                Log("Ventana cargada correctamente");
            }
            catch (Exception ex)
            {
                ShowError(Lang.Get("Encofra_LoadError"), ex);
            }
        }

        /// <summary>
        /// Inicializa los recursos de color del header
        /// </summary>
        private void InitializeHeaderResources()
        {
            try
            {
                // Both gradients run from top to bottom through CreateLinearGradientBrush, each
                // shading from near white to a slightly darker grey.
                var headerBackgroundBrush = CreateLinearGradientBrush(
                    Color.FromArgb(255, 253, 253, 253),
                    Color.FromArgb(255, 247, 247, 247)
                );

                var headerHoverBrush = CreateLinearGradientBrush(
                    Color.FromArgb(255, 248, 248, 248),
                    Color.FromArgb(255, 242, 242, 242)
                );

                Resources["HeaderBackgroundBrush"] = headerBackgroundBrush;
                Resources["HeaderHoverBrush"] = headerHoverBrush;
            }
            catch (Exception ex)
            {
                // A failure here only costs the header colouring, so it is logged as a warning and
                // loading goes on.
                Log($"Error inicializando recursos del header: {ex.Message}", LogLevel.Warning);
            }
        }
        
        // ========== EVENTOS DE HEADER Y VENTANA ==========
        private void CustomTitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only the left button drags; DragMove throws when the left button is not down, and
            // that case is caught and logged.
            if (e.ChangedButton == MouseButton.Left)
            {
                try
                {
                    DragMove();
                }
                catch (Exception ex)
                {
                    Log($"Error en DragMove: {ex.Message}", LogLevel.Warning);
                }
            }
        }

        /// <summary>
        /// Toggles collapse for a left-button release anywhere on the outer border that lands in
        /// the header band and not on a guarded element. The header's button panel marks its
        /// releases handled in StopPropagation, so those releases never reach this handler.
        /// </summary>
        private void MainBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Position relative to the window, so Y runs from 0 at the top edge of the header.
                var position = e.GetPosition(this);
                
                if (!IsClickInHeaderArea(position))
                    return;

                // Both tests walk up from the element that was hit; a match in either one leaves
                // the window size unchanged.
                if (IsClickInControlButtons(e) || IsClickInUserArea(e))
                {
                    Log("Clic en área protegida - ignorando toggle", LogLevel.Warning);
                    return;
                }

                Log($"Clic válido en header: X={position.X}, Y={position.Y}", LogLevel.Info);
                
                // Stops the previous toggle's Storyboard and drops the reference before a fresh
                // one is built; the new height animation then starts from the current
                // ActualHeight.
                StopCurrentAnimation();
                // The flash runs on its own timer and is not part of the Storyboard.
                AddHeaderClickFeedback();
                ToggleWindowSize();
            }
            catch (Exception ex)
            {
                ShowError(Lang.Get("Encofra_HeaderError"), ex);
            }
        }

        /// <summary>
        /// Verifica si el clic está en el área del header
        /// </summary>
        private bool IsClickInHeaderArea(Point clickPosition)
        {
            // Example: with 45 and 5, Y=30 and Y=50 count as header, Y=60 does not.
            return clickPosition.Y <= HEADER_HEIGHT + HEADER_TOLERANCE;
        }

        /// <summary>
        /// Verifica si el clic está en los botones de control
        /// </summary>
        private bool IsClickInControlButtons(MouseButtonEventArgs e)
        {
            try
            {
                // OriginalSource is the deepest element hit, such as the text inside a button,
                // which is why the check walks up from it.
                var source = e.OriginalSource as FrameworkElement;
                return IsElementInControlArea(source);
            }
            catch (Exception ex)
            {
                Log($"Error verificando botones de control: {ex.Message}", LogLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// Climbs through logical Parent links to the root and returns true as soon as it passes a
        /// control button or a panel holding one.
        /// </summary>
        private bool IsElementInControlArea(FrameworkElement element)
        {
            if (element == null) return false;

            var parent = element;
            while (parent != null)
            {
                if (parent is Button button)
                {
                    if (IsControlButton(button))
                        return true;
                }

                if (IsControlStackPanel(parent))
                    return true;

                // Parent is the logical parent; an element whose parent is not a FrameworkElement
                // ends the walk.
                parent = parent.Parent as FrameworkElement;
            }

            return false;
        }

        private bool IsControlButton(Button button)
        {
            // Matches on the button's content text or on its Name; a button with no content
            // becomes an empty string and can only match by name.
            var content = button.Content?.ToString() ?? string.Empty;
            return content.Contains("E921") || content.Contains("E8BB") ||
                   button.Name == "MinimizeButton" || button.Name == "CloseButton";
        }

        private bool IsControlStackPanel(FrameworkElement element)
        {
            // A StackPanel counts when any of its direct Button children passes IsControlButton,
            // so clicks on the panel's background are treated like clicks on its buttons.
            return element is StackPanel panel && 
                   panel.Children.Cast<object>().OfType<Button>()
                        .Any(btn => IsControlButton(btn));
        }

        /// <summary>
        /// Verifica si el clic está en el área de usuario
        /// </summary>
        private bool IsClickInUserArea(MouseButtonEventArgs e)
        {
            try
            {
                var source = e.OriginalSource as FrameworkElement;
                return IsElementInUserArea(source);
            }
            catch (Exception ex)
            {
                Log($"Error verificando área de usuario: {ex.Message}", LogLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// Same upward walk as IsElementInControlArea, but it stops on elements treated as user
        /// area: a button with a fixed caption, a TextBlock with specific text, or a Border
        /// accepted by IsUserBorder.
        /// </summary>
        private bool IsElementInUserArea(FrameworkElement element)
        {
            if (element == null) return false;

            var parent = element;
            while (parent != null)
            {
                if (parent is Button button && button.Content?.ToString() == "Log Out")
                    return true;

                if (parent is TextBlock textBlock && textBlock.Text == "")
                    return true;

                if (IsUserBorder(parent))
                    return true;

                parent = parent.Parent as FrameworkElement;
            }

            return false;
        }

        private bool IsUserBorder(FrameworkElement element)
        {
            // Only a Border with a SolidColorBrush background is compared; gradient and other
            // brushes never match.
            if (element is Border border && border.Background is SolidColorBrush brush)
            {
                const string expectedColor = "#FFE3F2FD";
                // Color.ToString gives the #AARRGGBB form, so the fixed string is compared in that
                // same form.
                return brush.Color.ToString() == expectedColor;
            }
            return false;
        }

        /// <summary>
        /// Alterna el tama\u00F1o de la ventana entre expandido y colapsado
        /// </summary>
        private void ToggleWindowSize()
        {
            try
            {
                Log($"ToggleWindowSize iniciado - Estado: {_isRolledUp}");
                
                // One fresh Storyboard per toggle; ExpandWindow or CollapseWindow fill it, and
                // Begin then starts all its animations together.
                _currentAnimation = new Storyboard();

                // _isRolledUp still holds the state from before the click; each branch flips it.
                if (_isRolledUp)
                {
                    ExpandWindow();
                }
                else
                {
                    CollapseWindow();
                }

                // Runs after the branch so it reads the new state. Its colour animation runs on
                // the brush directly and is not part of the Storyboard.
                AnimateStatusIndicator();
                
                _currentAnimation.Begin();
                Log($"Estado final: {_isRolledUp}");
            }
            catch (Exception ex)
            {
                ShowError(Lang.Get("Encofra_ToggleSizeError"), ex);
            }
        }

        /// <summary>
        /// Expande la ventana a su tama\u00F1o original con animaciones
        /// </summary>
        private void ExpandWindow()
        {
            // Falls back to the XAML height when the stored height is unusable: 0 or 45 becomes
            // 810, while 760 stays 760.
            double targetHeight = _originalHeight > HEADER_HEIGHT ? _originalHeight : 810;
            // Set before the animations are built, so a fade-out Completed handler still pending
            // from a collapse sees false and leaves the content visible.
            _isRolledUp = false;
            
            Log($"Expandiendo ventana a: {targetHeight}");

            // The content is made visible at zero opacity before the window grows, so the fade-in
            // starts from transparent.
            ShowContentPrep();
            AnimateWindowHeight(targetHeight, TimeSpan.FromMilliseconds(ANIMATION_DURATION_MS), 0);
            // The fade starts 100 ms in and lasts 300 ms, ending together with the 400 ms height
            // change.
            ShowContentWithAnimation(FADE_IN_DELAY_MS);
        }

        /// <summary>
        /// Colapsa la ventana solo al header con animaciones
        /// </summary>
        private void CollapseWindow()
        {
            // Stores the expanded height only when it is above the header height, so a collapse
            // started while the window is still at header height does not store 45 as the height
            // to return to.
            if (ActualHeight > HEADER_HEIGHT)
                _originalHeight = ActualHeight;

            _isRolledUp = true;
            Log($"Comprimiendo ventana a: {HEADER_HEIGHT}");

            // The fade starts at once, while the height change waits HIDE_CONTENT_DELAY_MS, so the
            // window shrinks only after the content has become transparent.
            HideContentWithAnimation(0);
            AnimateWindowHeight(HEADER_HEIGHT, TimeSpan.FromMilliseconds(ANIMATION_DURATION_MS), HIDE_CONTENT_DELAY_MS);
        }

        /// <summary>
        /// Prepara el contenido para mostrar con animaci\u00F3n
        /// </summary>
        private void ShowContentPrep()
        {
            // FindName looks up the x:Name given in the XAML; when the element is not found,
            // nothing changes.
            if (FindName("MainContentArea") is Grid mainContentArea)
            {
                mainContentArea.Visibility = Visibility.Visible;
                mainContentArea.Opacity = 0;
            }
        }

        /// <summary>
        /// Anima la altura de la ventana
        /// </summary>
        private void AnimateWindowHeight(double targetHeight, TimeSpan duration, double delay = 0)
        {
            // Starts from ActualHeight rather than Height, so a toggle interrupted midway
            // continues from the window's actual size.
            var heightAnimation = new DoubleAnimation
            {
                    From = ActualHeight,
                    To = targetHeight,
                    Duration = duration,
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            };

            // A delay of zero or less leaves BeginTime at its default, so the animation starts
            // together with the Storyboard.
            if (delay > 0)
                heightAnimation.BeginTime = TimeSpan.FromMilliseconds(delay);

            // Adds to _currentAnimation, which must already exist; only ToggleWindowSize's
            // branches call this method.
            Storyboard.SetTarget(heightAnimation, this);
            Storyboard.SetTargetProperty(heightAnimation, new PropertyPath("Height"));
            _currentAnimation.Children.Add(heightAnimation);
        }

        /// <summary>
        /// Muestra el contenido con animaci\u00F3n con delay opcional
        /// </summary>
        private void ShowContentWithAnimation(double delay = 0)
        {
            try
            {
                // Without the grid there is nothing to fade in, so no animation is added.
                if (!(FindName("MainContentArea") is Grid mainContentArea))
                    return;

                mainContentArea.Visibility = Visibility.Visible;
                mainContentArea.Opacity = 0;

                var contentFadeIn = new DoubleAnimation
                {
                    From = 0,
                    To = 1,
                    Duration = TimeSpan.FromMilliseconds(300),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };

                // Expanding passes FADE_IN_DELAY_MS here, giving the height change a 100 ms head
                // start.
                if (delay > 0)
                    contentFadeIn.BeginTime = TimeSpan.FromMilliseconds(delay);

                Storyboard.SetTarget(contentFadeIn, mainContentArea);
                Storyboard.SetTargetProperty(contentFadeIn, new PropertyPath("Opacity"));
                _currentAnimation.Children.Add(contentFadeIn);
            }
            catch (Exception ex)
            {
                ShowError(Lang.Get("Encofra_ShowContentError"), ex);
            }
        }

        /// <summary>
        /// Oculta el contenido con animaci\u00F3n y delay
        /// </summary>
        private void HideContentWithAnimation(double delay = 0)
        {
            try
            {
                var mainContentArea = FindName("MainContentArea") as Grid;

                // A missing grid gives null, which is not Visible, so the method returns; a grid
                // that is already collapsed returns here too.
                if (mainContentArea?.Visibility != Visibility.Visible)
                    return;

                // Fades from the current opacity, so a fade-in that was cut short fades out from
                // its partial value.
                var fadeOut = new DoubleAnimation
                {
                    From = mainContentArea.Opacity,
                    To = 0,
                    Duration = TimeSpan.FromMilliseconds(200),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
                };

                if (delay > 0)
                    fadeOut.BeginTime = TimeSpan.FromMilliseconds(delay);

                // Collapses the content only if the window is still rolled up when the fade ends;
                // an expand clicked in between has set the flag to false, so the content stays
                // visible.
                fadeOut.Completed += (s, args) =>
                {
                    try
                    {
                        if (mainContentArea != null && _isRolledUp)
                        {
                            mainContentArea.Visibility = Visibility.Collapsed;
                        }
                    }
                    catch (Exception ex)
                    {
                        ShowError(Lang.Get("Encofra_HideMainError"), ex);
                    }
                };

                Storyboard.SetTarget(fadeOut, mainContentArea);
                Storyboard.SetTargetProperty(fadeOut, new PropertyPath("Opacity"));
                _currentAnimation.Children.Add(fadeOut);
            }
            catch (Exception ex)
            {
                ShowError(Lang.Get("Encofra_HideContentError"), ex);
            }
        }
        
        /// <summary>
        /// A\u00F1ade efecto visual de feedback al hacer clic en el header
        /// </summary>
        private void AddHeaderClickFeedback()
        {
            try
            {
                var headerBorder = FindName("HeaderBorder") as Border;
                if (headerBorder == null) return;

                // Keeps the header's resting brush, falling back to the one showing now, so the
                // timer can put it back after the flash.
                var originalBrush = headerBorder.TryFindResource("HeaderBackgroundBrush") as System.Windows.Media.Brush
                                    ?? headerBorder.Background;
                var flashColor = Color.FromArgb(255, 240, 248, 255);
                var flashBrush = CreateLinearGradientBrush(
                    flashColor,
                    Color.FromArgb(255, 230, 242, 250)
                );

                headerBorder.Background = flashBrush;

                // One-shot timer: the Tick handler stops it first, so the original brush is
                // restored once, 150 ms after the click.
                var timer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(150)
                };

                timer.Tick += (s, args) =>
                {
                    timer.Stop();
                    if (headerBorder != null)
                        headerBorder.Background = originalBrush;
                };

                timer.Start();
            }
            catch (Exception ex)
            {
                ShowError(Lang.Get("Encofra_HeaderFeedbackError"), ex);
            }
        }

        /// <summary>
        /// Anima el indicador de estado (si existe)
        /// </summary>
        private void AnimateStatusIndicator()
        {
            try
            {
                if (!(FindName("StatusIndicator") is Border statusIndicator))
                    return;

                // Uses the state already flipped by ExpandWindow or CollapseWindow.
                var targetColor = _isRolledUp ?
                    Color.FromRgb(255, 152, 0) :  // Naranja cuando colapsado
                    Color.FromRgb(76, 175, 80);    // Verde cuando expandido

                // A new brush on every toggle. With no From value set, the animation starts from
                // this new brush's own colour, not from the previous indicator colour.
                var brush = new SolidColorBrush();
                statusIndicator.Background = brush;
                
                var colorAnimation = new ColorAnimation
                {
                    To = targetColor,
                    Duration = TimeSpan.FromMilliseconds(300)
                };

                // Started with BeginAnimation outside _currentAnimation, so StopCurrentAnimation
                // does not affect it.
                brush.BeginAnimation(SolidColorBrush.ColorProperty, colorAnimation);
            }
            catch (Exception ex)
            {
                ShowError(Lang.Get("Encofra_StatusAnimError"), ex);
            }
        }
        
        // ========== MANEJADORES DE EVENTOS DE CONTROL ==========
        private void Header_MouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                if (sender is Border headerBorder)
                {
                    // The hand cursor marks the header as clickable for collapsing;
                    // Header_MouseLeave puts the arrow back.
                    headerBorder.Cursor = Cursors.Hand;
                }
            }
            catch (Exception ex)
            {
                Log($"Error en Header_MouseEnter: {ex.Message}", LogLevel.Warning);
            }
        }

        private void Header_MouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                if (sender is Border headerBorder)
                {
                    headerBorder.Cursor = Cursors.Arrow;
                }
            }
            catch (Exception ex)
            {
                Log($"Error en Header_MouseLeave: {ex.Message}", LogLevel.Warning);
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            // Handled stops the routed Click event from travelling further up the element tree.
            e.Handled = true;
            WindowState = WindowState.Minimized;
        }

        private void CloseWindow_Click(object sender, RoutedEventArgs e)
        {
            // ExecuteWindowAction only logs what escapes; the inner catch already closes the
            // window without the animation when building it fails.
            ExecuteWindowAction(() =>
            {
                try
                {
                    var closeStoryboard = new Storyboard();

                    var fadeOutAnimation = new DoubleAnimation
                    {
                            From = Opacity,
                            To = 0,
                            Duration = TimeSpan.FromMilliseconds(300),
                            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
                    };

                    // WPF gives RenderTransform an identity transform by default, so a centred
                    // ScaleTransform is put in place to provide ScaleX and ScaleY to animate.
                    if (RenderTransform == null || !(RenderTransform is ScaleTransform))
                    {
                        RenderTransform = new ScaleTransform(1.0, 1.0);
                        RenderTransformOrigin = new Point(0.5, 0.5);
                    }

                    var scaleXAnimation = new DoubleAnimation
                    {
                            From = 1.0,
                            To = 0.9,
                            Duration = TimeSpan.FromMilliseconds(300),
                            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
                    };

                    var scaleYAnimation = new DoubleAnimation
                    {
                            From = 1.0,
                            To = 0.9,
                            Duration = TimeSpan.FromMilliseconds(300),
                            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
                    };

                    Storyboard.SetTarget(fadeOutAnimation, this);
                    Storyboard.SetTargetProperty(fadeOutAnimation, new PropertyPath("Opacity"));

                    // The target is the transform object itself, so the property paths are the
                    // plain names ScaleX and ScaleY.
                    Storyboard.SetTarget(scaleXAnimation, RenderTransform);
                    Storyboard.SetTargetProperty(scaleXAnimation, new PropertyPath("ScaleX"));

                    Storyboard.SetTarget(scaleYAnimation, RenderTransform);
                    Storyboard.SetTargetProperty(scaleYAnimation, new PropertyPath("ScaleY"));

                    closeStoryboard.Children.Add(fadeOutAnimation);
                    closeStoryboard.Children.Add(scaleXAnimation);
                    closeStoryboard.Children.Add(scaleYAnimation);

                    // Close waits for the 300 ms fade and shrink to finish; Closing then runs
                    // Window_Closing, which disposes the ExternalEvents.
                    closeStoryboard.Completed += (s, a) => Close();

                    closeStoryboard.Begin();

                    Log("Cerrando aplicación...");
                }
                catch (Exception ex)
                {
                    Log($"Error cerrando ventana: {ex.Message}", LogLevel.Error);
                    Close();
                }
            }, "cerrar ventana");
        }
        
        // ========== MANEJADORES DE NAVEGACI\u00D3N POR M\u00D3DULOS ==========
        private void OnColumnaClick(object sender, RoutedEventArgs e) => LoadModule(ModuleType.Columna);
        /// <summary>
        /// Each sidebar button builds a fresh panel, and the panel it replaces is dropped together
        /// with its state.
        /// </summary>
        private void OnVigaClick(object sender, RoutedEventArgs e) => LoadModule(ModuleType.Viga);
        private void OnZapataClick(object sender, RoutedEventArgs e) => LoadModule(ModuleType.Zapata);
        private void OnLosaClick(object sender, RoutedEventArgs e) => LoadModule(ModuleType.Losa);
        private void OnMuroClick(object sender, RoutedEventArgs e) => LoadModule(ModuleType.Muro);
        private void OnEscaleraClick(object sender, RoutedEventArgs e) => LoadModule(ModuleType.Escalera);
        private void OnRampaClick(object sender, RoutedEventArgs e) => LoadModule(ModuleType.Rampa);
        private void OnVigaCimentacionClick(object sender, RoutedEventArgs e) => LoadModule(ModuleType.VigaCimentacion);
        private void OnSobrecimientoClick(object sender, RoutedEventArgs e) => LoadModule(ModuleType.Sobrecimiento);
        
        /// <summary>
        /// Carga el UserControl correspondiente al tipo de m\u00F3dulo seleccionado
        /// </summary>
        /// <param name="moduleType">Tipo de m\u00F3dulo a cargar</param>
        private void LoadModule(ModuleType moduleType)
        {
            // Checked before anything is built, so no panel opens without an active document.
            if (!ValidateRevitContext())
            {
                ShowError(Lang.Get("Common_RevitContextUnavail"));
                return;
            }

            try
            {
                Log($"Cargando m\u00F3dulo: {moduleType}");
                
                var userControl = CreateModuleControl(moduleType);
                
                if (userControl == null)
                {
                    ShowError(string.Format(Lang.Get("Encofra_ModuleOpenError"), moduleType, string.Empty));
                    return;
                }

                // Assigning Content replaces the panel that was shown before.
                if (FindName("MainContentHost") is ContentControl contentHost)
                {
                    contentHost.Content = userControl;
                    Log($"M\u00F3dulo '{moduleType}' cargado en MainContentHost");
                }
                else
                {
                    Log("MainContentHost no encontrado", LogLevel.Error);
                }

                Log($"M\u00F3dulo '{moduleType}' cargado correctamente");
            }
            catch (Exception ex)
            {
                // Exceptions rethrown by CreateModuleControl end up here and are shown to the
                // user.
                HandleModuleError(moduleType, ex);
            }
        }

        /// <summary>
        /// Crea el UserControl correspondiente seg\u00FAn el tipo de m\u00F3dulo
        /// </summary>
        private UserControl CreateModuleControl(ModuleType moduleType)
        {
            try
            {
                // Every call constructs a new view; a value without a case throws
                // ArgumentException, which the catch below logs and rethrows.
                UserControl ctrl = moduleType switch
                {
                    ModuleType.Columna          => new EncofraColumnaView(),
                    ModuleType.Viga             => new EncofraVigaView(),
                    ModuleType.Zapata           => new EncofraZapataView(),
                    ModuleType.Losa             => new EncofraLosaView(),
                    ModuleType.Muro             => new EncofraMuroView(),
                    ModuleType.Escalera         => new EncofraEscaleraView(),
                    ModuleType.Rampa            => new EncofraRampaView(),
                    ModuleType.VigaCimentacion  => new EncofraVigaCimentacionView(),
                    ModuleType.Sobrecimiento    => new EncofraSobrecimientoView(),
                    _ => throw new ArgumentException($"Tipo de m\u00F3dulo no soportado: {moduleType}")
                };

                // Inyectar UIApplication + ExternalEvent + handler por tipo de módulo
                if (ctrl is EncofraColumnaView columnaView)
                {
                    // Every Columna view gets the same event and handler instances from the
                    // fields; the branches below follow this pattern, each with its own module's
                    // pair.
                    columnaView.SetUIApplication(_uiApp);
                    columnaView.SetExternalEvent(_columnaExternalEvent, _columnaEventHandler);
                    Log("ExternalEvent inyectado en módulo Columna");
                }
                else if (ctrl is EncofraVigaView vigaView)
                {
                    vigaView.SetUIApplication(_uiApp);
                    vigaView.SetExternalEvent(_vigaExternalEvent, _vigaEventHandler);
                    Log("ExternalEvent inyectado en módulo Viga");
                }
                else if (ctrl is EncofraZapataView zapataView)
                {
                    zapataView.SetUIApplication(_uiApp);
                    zapataView.SetExternalEvent(_zapataExternalEvent, _zapataEventHandler);
                    Log("ExternalEvent inyectado en módulo Zapata");
                }
                else if (ctrl is EncofraLosaView losaView)
                {
                    losaView.SetUIApplication(_uiApp);
                    losaView.SetExternalEvent(_losaExternalEvent, _losaEventHandler);
                    Log("ExternalEvent inyectado en módulo Losa");
                }
                else if (ctrl is EncofraMuroView muroView)
                {
                    muroView.SetUIApplication(_uiApp);
                    muroView.SetExternalEvent(_muroExternalEvent, _muroEventHandler);
                    Log("ExternalEvent inyectado en módulo Muro");
                }
                else if (ctrl is EncofraEscaleraView escaleraView)
                {
                    escaleraView.SetUIApplication(_uiApp);
                    escaleraView.SetExternalEvent(_escaleraExternalEvent, _escaleraEventHandler);
                    Log("ExternalEvent inyectado en módulo Escalera");
                }
                else if (ctrl is EncofraRampaView rampaView)
                {
                    rampaView.SetUIApplication(_uiApp);
                    rampaView.SetExternalEvent(_rampaExternalEvent, _rampaEventHandler);
                    Log("ExternalEvent inyectado en módulo Rampa");
                }
                else if (ctrl is EncofraVigaCimentacionView vcView)
                {
                    // Receives the separate Viga-type handler created for VigaCimentacion, not the
                    // Viga module's instance.
                    vcView.SetUIApplication(_uiApp);
                    vcView.SetExternalEvent(_vigaCimExternalEvent, _vigaCimEventHandler);
                    Log("ExternalEvent inyectado en módulo VigaCimentacion");
                }
                else if (ctrl is EncofraSobrecimientoView scView)
                {
                    scView.SetUIApplication(_uiApp);
                    scView.SetExternalEvent(_sobrecimientoExternalEvent, _sobrecimientoEventHandler);
                    Log("ExternalEvent inyectado en módulo Sobrecimiento");
                }

                return ctrl;
            }
            catch (Exception ex)
            {
                Log($"Error creando UserControl del m\u00F3dulo {moduleType}: {ex.Message}", LogLevel.Error);
                // Rethrows after logging so LoadModule's catch reports the error to the user.
                throw;
            }
        }

        /// <summary>
        /// Maneja errores al cargar m\u00F3dulos
        /// </summary>
        private void HandleModuleError(ModuleType moduleType, Exception ex)
        {
            // The logged text carries the exception message; the dialog passes the module name and
            // the message to the localized format as arguments 0 and 1.
            string errorMessage = $"Error al abrir m\u00F3dulo '{moduleType}': {ex.Message}";
            Log(errorMessage, LogLevel.Error);

            ShowError(string.Format(Lang.Get("Encofra_ModuleOpenError"), moduleType, ex.Message));
        }
        
        // ========== M\u00C9TODOS DE UTILIDAD VISUAL ==========
        /// <summary>
        /// Crea un pincel con gradiente lineal vertical
        /// </summary>
        private LinearGradientBrush CreateLinearGradientBrush(Color startColor, Color endColor)
        {
            // StartPoint (0,0) to EndPoint (0,1) in relative units runs the gradient from the top
            // edge to the bottom edge.
            return new LinearGradientBrush
            {
                    StartPoint = new Point(0, 0),
                    EndPoint = new Point(0, 1),
                    GradientStops = new GradientStopCollection
                    {
                            new GradientStop(startColor, 0),
                            new GradientStop(endColor, 1)
                    }
            };
        }

        /// <summary>
        /// Detiene la animaci\u00F3n actual si existe
        /// </summary>
        private void StopCurrentAnimation()
        {
            // Null-safe, so the first toggle, when no Storyboard exists yet, still works.
            _currentAnimation?.Stop();
            _currentAnimation = null;
        }
        
        // ========== M\u00C9TODOS DE VALIDACI\u00D3N ==========
        /// <summary>
        /// Valida que el contexto de Revit est\u00E9 disponible
        /// </summary>
        private bool ValidateRevitContext()
        {
            try
            {
                // True only when the UIApplication, its active UI document and that document's
                // Document all exist; with no active document the result is false.
                bool isValid = _uiApp?.ActiveUIDocument?.Document != null;
                
                if (!isValid)
                {
                    Log("Contexto de Revit inválido", LogLevel.Warning);
                }
                
                return isValid;
            }
            catch (Exception ex)
            {
                Log($"Error al validar contexto de Revit: {ex.Message}", LogLevel.Warning);
                return false;
            }
        }

        /// <summary>
        /// Manejador gen\u00E9rico para ejecutar acciones de ventana con manejo de errores
        /// </summary>
        private void ExecuteWindowAction(Action action, string actionDescription)
        {
            try
            {
                // A null action is skipped without a message.
                if (action == null) return;
                action();
            }
            catch (Exception ex)
            {
                // Failures are only logged, never shown; the description completes the sentence,
                // as in "cerrar ventana".
                Log($"Error al {actionDescription}: {ex.Message}", LogLevel.Error);
            }
        }

        /// <summary>
        /// Muestra un mensaje de error al usuario con detalles completos
        /// </summary>
        private void ShowError(string mensaje, Exception ex = null)
        {
            try
            {
                // Example: message "Cannot load" with exception text "Bad value" gives "Cannot
                // load", a blank line, then "Bad value".
                string mensajeCompleto = ex != null ? 
                    $"{mensaje}\n\n{ex.Message}" : 
                    mensaje;

                // The dialog title is the localized Btn_Encofrado text, not the window's Title.
                Dialogs.Show(
                    Titulo,
                    mensajeCompleto,
                    Dialogs.MessageIcon.Warning);

                Log($"MessageBox mostrado: {mensaje}", LogLevel.Warning);
            }
            catch (Exception ex2)
            {
                // A failure while showing the dialog is only logged, so reporting an error does
                // not raise a new one.
                Log($"Error al mostrar mensaje de error: {ex2.Message}", LogLevel.Error);
            }
        }

        /// <summary>
        /// Detiene la propagaci\u00F3n de eventos de mouse
        /// </summary>
        private void StopPropagation(object sender, MouseButtonEventArgs e)
        {
            // The XAML attaches this to the header's button panel. MainBorder_MouseLeftButtonUp
            // does not listen for handled events, so releases on those buttons never toggle the
            // window.
            e.Handled = true;
        }

        /// <summary>
        /// Maneja el evento de cierre de la ventana
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                StopCurrentAnimation();
                // Disposes all ten ExternalEvents created in InitializeExternalEvents.
                LiberarExternalEvents();
                Log("Ventana cerrada correctamente");
            }
            catch (Exception ex)
            {
                Log($"Error en Window_Closing: {ex.Message}", LogLevel.Error);
            }
        }

        // ========== ACCIONES SOBRE EL ENCOFRADO ==========
        /// <summary>
        /// Elimina del modelo todo el encofrado generado.
        /// </summary>
        private void EliminarEncofrado_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The document is captured here, at the click, and the deferred action below uses
                // this same reference.
                Document doc = _uiApp?.ActiveUIDocument?.Document;
                if (doc == null)
                {
                    ShowError(Lang.Get("Common_RevitContextUnavail"));
                    return;
                }

                // Counted on the WPF thread only to skip an empty model and to fill the
                // confirmation text; the pieces are fetched again inside the transaction.
                int total = EncofradoWriter.PiezasExistentes(doc).Count();
                if (total == 0)
                {
                    Dialogs.Show(Titulo, Lang.Get("Encofra_SinEncofrado"),
                        Dialogs.MessageIcon.Information);
                    return;
                }

                // The body runs later, when Revit executes the shared handler; the confirmation
                // dialog also appears at that point, before any transaction starts.
                _accionEventHandler.SetAction(() =>
                {
                    // Declining returns before a transaction exists, so the model is left
                    // unchanged.
                    if (!ContractDocuments.ConfirmDialog.Ask(Lang.Get("Encofra_DeleteFormwork"),
                            string.Format(Lang.Get("Encofra_ConfirmDeleteFmt"), total), false))
                        return;

                    // The using block disposes the transaction even on the early return after a
                    // failed close.
                    using (var trans = new Transaction(doc, "Eliminar encofrado EVVILIN"))
                    {
                        trans.Start();
                        try
                        {
                            // The final count comes from this list, not from the earlier total.
                            // For example, 12 pieces at the click and 12 found here gives 12 in
                            // both dialogs.
                            var ids = EncofradoWriter.PiezasExistentes(doc)
                                                     .Select(ds => ds.Id)
                                                     .ToList();
                            // An empty list skips Delete altogether.
                            if (ids.Count > 0) doc.Delete(ids);

                            // When Cerrar returns false, the rolled-back warning is shown instead
                            // of the success message.
                            if (!Helpers.EncofraModelado.EncofraTransaccion.Cerrar(trans,
                                    "EncofraWindow.Eliminar"))
                            {
                                Dialogs.Show(Titulo, Lang.Get("Encofra_RolledBack"),
                                    Dialogs.MessageIcon.Warning);
                                return;
                            }
                            Dialogs.Show(Titulo,
                                string.Format(Lang.Get("Encofra_DeletedFmt"), ids.Count),
                                Dialogs.MessageIcon.Success);
                        }
                        catch (Exception ex)
                        {
                            // Rolls back only a transaction that is still open, so one already
                            // ended by Cerrar is left alone.
                            if (trans.HasStarted() && !trans.HasEnded()) trans.RollBack();
                            Log($"Error eliminando encofrado: {ex.Message}", LogLevel.Error);
                            Dialogs.Show(Titulo,
                                string.Format(Lang.Get("Encofra_GenericErrorFmt"), ex.Message),
                                Dialogs.MessageIcon.Warning);
                        }
                    }
                });

                // Raise only queues the request; the action set above runs when Revit next
                // processes external events.
                _accionExternalEvent.Raise();
            }
            catch (Exception ex)
            {
                ShowError(Lang.Get("Encofra_DeleteError"), ex);
            }
        }

        /// <summary>Relee los parámetros editados a mano de las piezas de encofrado.</summary>
        private void RecargarDatos_Click(object sender, RoutedEventArgs e)
            => RecargarDatosEncofrado(abrirCuantificacion: false);

        /// <summary>Relee los datos editados y abre la pestaña Cuantificación.</summary>
        private void EnviarCuantificacion_Click(object sender, RoutedEventArgs e)
            => RecargarDatosEncofrado(abrirCuantificacion: true);

        /// <summary>Ejecuta la re-lectura de parámetros dentro de la transacción externa.</summary>
        private void RecargarDatosEncofrado(bool abrirCuantificacion)
        {
            try
            {
                Document doc = _uiApp?.ActiveUIDocument?.Document;
                if (doc == null)
                {
                    Dialogs.Show(Titulo, Lang.Get("Common_RevitContextUnavail"),
                        Dialogs.MessageIcon.Warning);
                    return;
                }

                // One title serves every dialog of this run, chosen by mode.
                string titulo = Lang.Get(abrirCuantificacion ? "Encofra_SendToQuantTitle" : "Encofra_ReloadTitle");

                _accionEventHandler.SetAction(() =>
                {
                    try
                    {
                        // Runs before the transaction; its result only decides whether the
                        // not-quantifiable notice is appended to the summary.
                        bool cuantificable = EncofradoParameters.Asegurar(doc, _uiApp);

                        EncofradoRecarga.Resultado r;
                        string avisoCuantificable;
                        // The busy indicator and the transaction both end when this block closes,
                        // including the early return after a rollback.
                        using (ContractDocuments.BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
                        using (var t = new Transaction(doc, "Recargar datos de encofrado"))
                        {
                            t.Start();
                            // On failure the transaction is rolled back and the exception is
                            // rethrown to the outer catch, which shows the generic error.
                            try { r = EncofradoRecarga.Ejecutar(doc); }
                            catch { if (t.HasStarted() && !t.HasEnded()) t.RollBack(); throw; }
                            if (!Helpers.EncofraModelado.EncofraTransaccion.Cerrar(t,
                                    "EncofraWindow.Recargar"))
                            {
                                Dialogs.Show(titulo, Lang.Get("Encofra_RolledBack"),
                                    Dialogs.MessageIcon.Warning);
                                return;
                            }
                        }
                        // Example: 7 of 10 pieces updated logs "7/10".
                        Log($"Recarga de encofrado: {r.Actualizadas}/{r.Piezas} pieza(s).");

                        // With no pieces it informs the user and stops, so Cuantificación never
                        // opens for a model without formwork.
                        if (r.Piezas == 0)
                        {
                            Dialogs.Show(titulo, Lang.Get("Encofra_SinEncofrado"),
                                Dialogs.MessageIcon.Information);
                            return;
                        }

                        // Empty when quantifiable; otherwise the notice goes on a new line under
                        // the summary.
                        avisoCuantificable = cuantificable
                            ? string.Empty
                            : "\n" + Lang.Get("Encofra_NotQuantifiable");

                        // Reload ends after the summary; send-to-quantification shows the same
                        // summary and then opens Cuantificación.
                        if (!abrirCuantificacion)
                        {
                            Dialogs.Show(titulo, r.Resumen() + avisoCuantificable,
                                Dialogs.MessageIcon.Information);
                            return;
                        }
                        Dialogs.Show(titulo, r.Resumen() + avisoCuantificable, Dialogs.MessageIcon.Information);

                        // Called inside the ExternalEvent run, after the transaction has been
                        // closed.
                        AbrirCuantificacion();
                    }
                    catch (Exception ex)
                    {
                        Log($"Error recargando datos de encofrado: {ex.Message}", LogLevel.Error);
                        Dialogs.Show(titulo,
                            string.Format(Lang.Get("Encofra_GenericErrorFmt"), ex.Message),
                            Dialogs.MessageIcon.Warning);
                    }
                });

                _accionExternalEvent.Raise();
            }
            catch (Exception ex)
            {
                ShowError(Lang.Get("Encofra_ReloadError"), ex);
            }
        }

        /// <summary>Abre la app Cuantificación en la pestaña Cuantificación.</summary>
        private void AbrirCuantificacion()
        {
            try
            {
                // A message returned through err is only logged; an exception also gets an error
                // dialog.
                Commands.Cuantificacion.Command.OpenFromUiApp(_uiApp, out var err);
                if (!string.IsNullOrEmpty(err)) Log($"Cuantificación: {err}", LogLevel.Warning);
            }
            catch (Exception ex)
            {
                Log($"No se pudo abrir Cuantificación: {ex.Message}", LogLevel.Warning);
                Dialogs.Show(Lang.Get("Encofra_SendToQuantTitle"),
                    string.Format(Lang.Get("Encofra_CuantificacionError"), ex.Message),
                    Dialogs.MessageIcon.Error);
            }
        }

        /// <summary>
        /// Libera todos los recursos de ExternalEvent
        /// </summary>
        private void LiberarExternalEvents()
        {
            // The shared action event is listed together with the nine module events; null entries
            // are skipped below.
            var eventos = new ExternalEvent[]
            {
                _columnaExternalEvent,
                _vigaExternalEvent,
                _zapataExternalEvent,
                _losaExternalEvent,
                _muroExternalEvent,
                _escaleraExternalEvent,
                _rampaExternalEvent,
                _vigaCimExternalEvent,
                _sobrecimientoExternalEvent,
                _accionExternalEvent
            };

            foreach (var evt in eventos)
            {
                // Each Dispose is guarded on its own, so one failure does not stop the remaining
                // events from being released.
                try { evt?.Dispose(); }
                catch (Exception ex) { Log($"No se pudo liberar un ExternalEvent: {ex.Message}", LogLevel.Warning); }
            }
        }

        /// <summary>
        /// M\u00E9todo centralizado de logging con formato consistente
        /// </summary>
        private void Log(string mensaje, LogLevel nivel = LogLevel.Info)
        {
            try
            {
                // The timestamp includes milliseconds. The level maps to ERROR or WARN, and any
                // other level becomes INFO.
                string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                string levelStr = nivel switch
                {
                    LogLevel.Error   => "ERROR",
                    LogLevel.Warning => "WARN",
                    _ => "INFO"
                };
                // Line layout: the timestamp, the level in brackets, the "[Encofra UI]" prefix,
                // then the message.
                string logMessage = $"{timestamp} [{levelStr}] {LOG_PREFIX} {mensaje}";
            }
            catch (Exception ex)
            {
                // Exceptions raised while formatting are passed to ErrorLogger with the area and
                // method names.
                Diagnostics2.ErrorLogger.LogException("Views", "EncofraWindow.Log", ex);
            }
        }
    }
}
