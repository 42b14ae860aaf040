/*
 * Drives a borderless floating panel that turns game-controller input into camera movement in the
 * active Revit 3D view and edits the settings for that movement. Samples from GamepadPoller arrive
 * on its polling thread, pass through InputMapper with the elapsed time, and reach CameraNavigator
 * as intents. Results from the navigator and the poller come back as events, which are passed to
 * the Dispatcher before they touch any control. All three components share one RGNavigatorSettings
 * instance; the controls edit it in place, and it is saved together with the window position when
 * the window closes. The panel fades out while the controller is moving.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Helpers.RGNavigator;
using MelmeBex.Localization;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Navegador RG: recorrido de la vista 3D activa con un mando.
    ///
    /// Panel flotante sin marco que traduce entradas de un mando a movimiento de
    /// cámara dentro de la vista 3D activa, y los ajustes de esa navegación (disciplinas,
    /// rayos X y mapeo de controles).
    ///
    /// Flujo de datos:
    ///   GamepadPoller (hilo) → InputMapper → CameraNavigator
    ///                                     → diagnóstico y estado del panel.
    /// </summary>
    public partial class RGNavigatorWindow : Window
    {
        // -----------------------------------------------------------
        //  MAPEO DE CONTROLES
        // -----------------------------------------------------------
        //
        // Ejes y botones que se ofrecen en los combos de mapeo.
        private static readonly (EjeMando Eje, string NombreKey)[] EjesDisponibles =
        {
            (EjeMando.StickIzquierdoX, "RG_Ax_LX"),
            (EjeMando.StickIzquierdoY, "RG_Ax_LY"),
            (EjeMando.StickDerechoX,   "RG_Ax_RX"),
            (EjeMando.StickDerechoY,   "RG_Ax_RY"),
            (EjeMando.Gatillos,        "RG_Ax_Triggers"),
            (EjeMando.Ninguno,         "RG_Ax_None"),
        };

        /// <summary>
        /// Ninguno must stay the last entry here and in EjesDisponibles, because Elegir falls back
        /// to the last combo item when a saved value is not offered.
        /// </summary>
        private static readonly BotonMando[] BotonesDisponibles =
        {
            BotonMando.A, BotonMando.B, BotonMando.X, BotonMando.Y,
            BotonMando.LB, BotonMando.RB, BotonMando.L3, BotonMando.R3,
            BotonMando.Start, BotonMando.Back, BotonMando.Ninguno,
        };

        /// <summary>
        /// The window creates the navigator, mapper and poller itself and owns them; only the
        /// poller is disposed, in OnClosedInternal.
        /// </summary>
        private readonly UIApplication _uiApp;
        private readonly RGNavigatorSettings _settings;
        private readonly GamepadPoller _poller;
        private readonly InputMapper _mapper;
        private readonly CameraNavigator _navigator;

        /// <summary>
        /// _fading is true while an opacity animation runs, and _hiddenState is true once a
        /// fade-out has finished. OcultarPanel and MostrarPanel both read these flags to decide
        /// whether to start a new animation.
        /// </summary>
        private bool _fading;
        private bool _hiddenState;
        /// <summary>
        /// Set once by OnClosedInternal; every callback queued on the Dispatcher checks it so that
        /// nothing touches the window after it has closed.
        /// </summary>
        private bool _closed;
        // Falso mientras el constructor monta el panel: los controladores de evento del XAML
        // se disparan al dar los valores iniciales a los controles y en ese momento el navegador
        // todavía no está listo. Comprobamos "_listo" en cualquier controlador que toque algo del panel.
        private bool _listo;

        /// <summary>
        /// Initialised when the window is built, so the first dt covers the whole time until Loaded
        /// starts the poller and the first sample arrives.
        /// </summary>
        private DateTime _lastSampleUtc = DateTime.UtcNow;
        /// <summary>
        /// MinValue makes the first sample pass the 200 ms throttle in MostrarDiagnostico straight
        /// away.
        /// </summary>
        private DateTime _ultimoDiagnosticoUtc = DateTime.MinValue;

        // =======================================================================================
        //  Construcción
        // =======================================================================================

        public RGNavigatorWindow(UIApplication uiApp)
        {
            // Fails early on null because every handler reaches Revit through this reference.
            _uiApp = uiApp ?? throw new ArgumentNullException(nameof(uiApp));
            _settings = RGNavigatorSettings.Load();
            // Filling in any missing section here lets every handler below use
            // _settings.Navigation, Window, XRay and Disciplines without null checks.
            _settings.Navigation ??= new RGNavigatorSettings.NavigationSettings();
            _settings.Window ??= new RGNavigatorSettings.WindowSettings();
            _settings.XRay ??= new RGNavigatorSettings.XRaySettings();
            _settings.Disciplines ??= new RGNavigatorSettings.DisciplineSettings();

            // This must run before the position code, because Width and Height (380 × 560) come
            // from the XAML it loads.
            InitializeComponent();

            // The mapper takes the navigator's current mode so that the first sample is mapped in
            // the right mode.
            _navigator = new CameraNavigator(_uiApp, _settings);
            _mapper    = new InputMapper(_settings) { Modo = _navigator.Modo };
            _poller    = new GamepadPoller(_settings);

            // Posición: la guardada o, en otro caso, la esquina inferior derecha del área útil.
            if (_settings.Window.Left.HasValue && _settings.Window.Top.HasValue)
            {
                // The saved position is used as is, even if it falls outside the current work
                // area.
                Left = _settings.Window.Left.Value;
                Top  = _settings.Window.Top.Value;
            }
            else
            {
                // Example: a work area whose right edge is at 1920 and bottom edge at 1040 gives
                // Left = 1920 − 380 − 24 = 1516 and Top = 1040 − 560 − 24 = 456.
                var wa = SystemParameters.WorkArea;
                Left = wa.Right  - Width  - 24;
                Top  = wa.Bottom - Height - 24;
            }

            // Valores iniciales de los controles.
            SldSpeed.Value = _settings.Navigation.BaseSpeed;
            // The labels are set here by hand because the ValueChanged handlers return early while
            // _listo is still false.
            TxtSpeedVal.Text = $"{_settings.Navigation.BaseSpeed:0.0} m/s";
            SldAltura.Value = _settings.Navigation.AlturaOjos;
            TxtAlturaVal.Text = $"{_settings.Navigation.AlturaOjos:0.00} m";
            ChkColisiones.IsChecked = _settings.Navigation.Colisiones;
            ChkInvertY.IsChecked    = _settings.Navigation.InvertY;
            ChkDescriptions.IsChecked = _settings.Navigation.ShowDescriptions;
            // The settings store transparency as 0–1 and the slider works in 0–100, so a stored
            // value of 0.35 shows as 35 and "35 %".
            SldTransparency.Value = _settings.XRay.Transparency * 100;
            TxtTransparencyVal.Text = $"{_settings.XRay.Transparency * 100:0} %";
            ChkOnlySelected.IsChecked    = _settings.XRay.OnlySelected;
            ChkExcludeStructure.IsChecked = _settings.XRay.ExcludeStructure;

            // Only one of these is true, so only one Checked event fires, and Modo_Changed ignores
            // it until _listo is set.
            RbVolar.IsChecked   = _navigator.Modo == ModoNavegacion.Volar;
            RbCaminar.IsChecked = _navigator.Modo == ModoNavegacion.Caminar;

            // The combos are filled while _listo is false, so the selections that
            // VolcarMapeoALosCombos makes do not reach Mapeo_Changed.
            PrepararCombosDeMapeo();

            // Because _listo is still false, CmbDiscipline_SelectionChanged ignores this selection
            // and the saved discipline is not applied to the view when the window opens.
            SeleccionarDisciplina(_settings.Disciplines.Active);

            // En la pestaña de ajustes el panel se muestra aunque el mando se esté moviendo.
            TabsMain.SelectionChanged += (_, _) =>
            {
                // Choosing the settings tab brings the panel back even if the controller is still
                // moving.
                if (EsPestanaDeAjustes()) MostrarPanel();
            };
            // These three events are raised by the poller; their handlers pass any UI work to the
            // Dispatcher.
            _poller.StateChanged      += OnGamepadStateChanged;
            _poller.MovementStateChanged += OnMovementStateChanged;
            _poller.ConnectionChanged += OnConnectionChanged;
            _navigator.ModoCambiado        += OnModoCambiado;
            _navigator.RayosXCambiaron     += OnRayosXCambiaron;
            _navigator.DescripcionCambiada += OnDescripcionCambiada;
            // Los avisos del navegador pueden llegar desde otro hilo; se muestran pasándolos por el Dispatcher.
            _navigator.Aviso += OnAviso;
            // Vibración breve del mando al chocar.
            _navigator.Chocado += () => _poller.Pulse(0.06, 0.35);

            // Mantener la ventana por encima de Revit.
            try
            {
                // A zero handle means Revit has no main window to hand over, and the panel then
                // stays unowned.
                var mw = _uiApp.MainWindowHandle;
                if (mw != IntPtr.Zero)
                    new WindowInteropHelper(this).Owner = mw;
            }
            catch (Exception ex)
            {
                // If setting the owner fails, the error is logged and the panel still opens, only
                // without an owner.
                Diagnostics2.ErrorLogger.LogException("Views", "RGNavigatorWindow.RGNavigatorWindow", ex);
            }

            // From here on the XAML handlers act on user changes. All initial control values and
            // event subscriptions are already in place.
            _listo = true;

            Loaded += (_, _) =>
            {
                // The poller starts only after the window is loaded, so its first events find
                // every control created and _listo already true.
                _poller.Start();
                ActualizarEstado();
            };
            // Closing runs OnClosedInternal, which is also guarded against running twice.
            Closed += (_, _) => OnClosedInternal();
        }

        // =======================================================================================
        //  Helpers
        // =======================================================================================

        // Selecciona en el combo la disciplina guardada; si no aparece, la primera.
        private void SeleccionarDisciplina(string activa)
        {
            foreach (var item in CmbDiscipline.Items)
            {
                if (item is not ComboBoxItem cb) continue;
                if (string.Equals(cb.Content?.ToString(), activa, StringComparison.OrdinalIgnoreCase))
                {
                    CmbDiscipline.SelectedItem = cb;
                    return;
                }
            }
            CmbDiscipline.SelectedIndex = 0;
        }

        /// <summary>Vista 3D activa del documento, o null si la activa no es 3D (plano, hoja, alzado…).</summary>
        private View3D? VistaActiva()
        {
            // ActiveUIDocument is null when no document is open, and the null-conditional then
            // returns null instead of throwing.
            var uidoc = _uiApp.ActiveUIDocument;
            return uidoc?.ActiveView as View3D;
        }

        /// <summary>
        /// Saves the position first and disposes the poller second, each in its own try, so a
        /// failed save still stops the polling thread.
        /// </summary>
        private void OnClosedInternal()
        {
            if (_closed) return;
            // Set before the cleanup, so callbacks that are already queued on the Dispatcher see
            // it and do nothing.
            _closed = true;
            try
            {
                _settings.Window.Left = Left;
                _settings.Window.Top  = Top;
                _settings.Save();
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Views", "RGNavigatorWindow.OnClosedInternal", ex);
            }
            try { _poller.Dispose(); }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Views", "RGNavigatorWindow.OnClosedInternal", ex);
            }
        }

        // =======================================================================================
        //  Eventos de los componentes
        // =======================================================================================

        private void OnGamepadStateChanged(object? sender, GamepadState state)
        {
            // Llega desde el hilo del sondeo del mando.
            var now = DateTime.UtcNow;
            // dt is the real time between samples in seconds, so the mapper can scale movement by
            // elapsed time rather than by poll rate.
            var dt = (now - _lastSampleUtc).TotalSeconds;
            _lastSampleUtc = now;

            // The mode is copied from the navigator on every sample, so a mode change takes effect
            // on the next sample even before OnModoCambiado reaches the Dispatcher.
            _mapper.Modo = _navigator.Modo;
            var intent = _mapper.Map(state, dt);
            // Empty intents are not submitted, so an idle controller sends nothing to the
            // navigator.
            if (!intent.IsEmpty) _navigator.Submit(intent);

            MostrarDiagnostico(state, now);
        }

        private void MostrarDiagnostico(GamepadState state, DateTime ahora)
        {
            // 200 ms between refreshes caps the text at five updates per second however fast the
            // poller samples.
            if ((ahora - _ultimoDiagnosticoUtc).TotalMilliseconds < 200) return;   // ~5 Hz, no al ritmo del sondeo
            _ultimoDiagnosticoUtc = ahora;

            // The three-part formats print a sign for positive and negative values and a leading
            // space for zero, so the columns stay aligned: 0.5 → "+0.50", −0.25 → "-0.25", 0 → "
            // 0.00". X4 prints the raw button word as four hex digits, so 4096 → "0x1000".
            string texto =
                $"Izq {state.LeftStickX:+0.00;-0.00; 0.00},{state.LeftStickY:+0.00;-0.00; 0.00}   " +
                $"Der {state.RightStickX:+0.00;-0.00; 0.00},{state.RightStickY:+0.00;-0.00; 0.00}   " +
                $"LT {state.LeftTrigger:0.00}  RT {state.RightTrigger:0.00}   " +
                $"Botones 0x{state.ButtonsRaw:X4}";

            // The text is built on the polling thread, and only the assignment to the control runs
            // on the Dispatcher.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_closed || TxtDiagnostico is null) return;
                TxtDiagnostico.Text = texto;
            }));
        }

        private void OnConnectionChanged(object? sender, bool connected)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_closed) return;
                ActualizarEstado();
                // The device name is read from the poller again on the UI thread; the connected
                // flag passed in is not used.
                TxtDeviceName.Text = _poller.DeviceName;
            }));
        }

        private void ActualizarEstado()
        {
            bool conectado = _poller.IsConnected;
            // A new brush is created on every call, green when connected and red when not.
            StatusDot.Fill = conectado
                ? new SolidColorBrush(Color.FromRgb(50, 215, 75))    // verde macOS
                : new SolidColorBrush(Color.FromRgb(255, 59, 48));   // rojo macOS

            // The mode text appears only in the connected tooltip; the disconnected tooltip shows
            // the detail message instead.
            string modoTxt = Lang.Get(_navigator.Modo == ModoNavegacion.Volar ? "RG_Fly" : "RG_Walk");
            StatusDot.ToolTip = conectado
                ? $"{Lang.Get("RG_GamepadConnected")}  ·  {modoTxt}"
                : $"{Lang.Get("RG_GamepadDisconnected")}\n{Lang.Get("RG_NoGamepad_Detail")}";
        }

        private void OnModoCambiado(ModoNavegacion modo)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_closed) return;
                // The mapper and radio buttons follow the navigator. Checking a radio that was not
                // checked raises Modo_Changed, which passes the same mode back to PedirModo.
                _mapper.Modo = modo;
                RbVolar.IsChecked   = modo == ModoNavegacion.Volar;
                RbCaminar.IsChecked = modo == ModoNavegacion.Caminar;
                ActualizarEstado();
            }));
        }

        private void OnRayosXCambiaron(bool activos)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_closed) return;
                // The button text always follows the navigator's reported state, whether the
                // toggle came from the button or from the controller.
                BtnXRay.Content = Lang.Get(activos ? "RG_DeactivateXRay" : "RG_ActivateXRay");
            }));
        }

        private void OnDescripcionCambiada(string texto)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_closed) return;
                // The description text is shown as received, whatever ShowDescriptions currently
                // holds.
                TxtMira.Text = texto;
            }));
        }

        /// <summary>Aviso escrito por el navegador desde un hilo que puede no ser el de la
        /// ventana; la clave se resuelve aquí, ya en el hilo del Dispatcher, con el
        /// idioma vigente.</summary>
        private void OnAviso(string clave)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_closed) return;
                Diagnostics2.Dialogs.Show(Title, Lang.Get(clave));
            }));
        }

        /// <summary>
        /// The null-conditional covers TabsMain being read before InitializeComponent has created
        /// it.
        /// </summary>
        private bool EsPestanaDeAjustes() => TabsMain?.SelectedItem == TabInfo;

        private void OnMovementStateChanged(object? sender, bool moving)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Movement events still queued after closing are dropped here.
                if (_closed) return;
                // Se oculta mientras el mando se mueve, salvo en la pestaña de ajustes o con el ratón encima del panel.
                if (moving && !EsPestanaDeAjustes() && !IsMouseOver) OcultarPanel(); else MostrarPanel();
            }));
        }

        // -----------------------------------------------------------
        //  Mostrar / ocultar el panel
        // -----------------------------------------------------------

        private void OcultarPanel()
        {
            // A fade-out is not started while any fade is running, including a fade-in, or once
            // the panel is already hidden.
            if (_hiddenState || _fading) return;
            _fading = true;

            // Starting from the current Opacity lets a fade pick up from wherever an earlier
            // animation stopped; the length comes from settings in milliseconds.
            var anim = new DoubleAnimation
            {
                From = Opacity,
                To = 0.0,
                Duration = TimeSpan.FromMilliseconds(_settings.Window.FadeOutMs),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut },
            };
            anim.Completed += (_, _) =>
            {
                _fading = false;
                _hiddenState = true;
                // The window is hidden only after the fade ends, and not if it closed meanwhile.
                if (!_closed) Visibility = Visibility.Hidden;
            };
            BeginAnimation(OpacityProperty, anim);
        }

        private void MostrarPanel()
        {
            // Returns only when the panel is fully shown and idle. A panel that is hidden, fading
            // or partly transparent gets a fresh fade-in.
            if (!_hiddenState && !_fading && Math.Abs(Opacity - 1.0) < 0.001) return;
            _hiddenState = false;
            // Visibility must be restored before the animation starts, or the fade-in would run on
            // a hidden window.
            Visibility = Visibility.Visible;
            _fading = true;

            var anim = new DoubleAnimation
            {
                From = Opacity,
                To = 1.0,
                Duration = TimeSpan.FromMilliseconds(_settings.Window.FadeInMs),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut },
            };
            anim.Completed += (_, _) => _fading = false;
            // The new animation on OpacityProperty replaces whatever animation was running on it.
            BeginAnimation(OpacityProperty, anim);
        }

        // =======================================================================================
        //  UI
        // =======================================================================================

        private void TitleBar_MouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
        {
            // DragMove only works while the left button is down; any exception it throws is logged
            // instead of escaping the handler.
            try { if (e.ChangedButton == MouseButton.Left) DragMove(); }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Views", "RGNavigatorWindow.TitleBar_MouseLeftButtonDown", ex);
            }
        }

        private void CloseButton_Click(object? sender, RoutedEventArgs e) => Close();

        // -----------------------------------------------------------
        //  Navegación
        // -----------------------------------------------------------

        private void Modo_Changed(object? sender, RoutedEventArgs e)
        {
            if (!_listo) return;
            // Both radios call this handler, and the mode is read from RbVolar alone: anything
            // other than fly means walk.
            var modo = RbVolar.IsChecked == true ? ModoNavegacion.Volar : ModoNavegacion.Caminar;
            _navigator.PedirModo(modo);
        }

        private void SldSpeed_ValueChanged(object? sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_listo) return;
            // Speed and eye height only change the shared settings, and the labels repeat the
            // value with one and two decimals.
            _settings.Navigation.BaseSpeed = e.NewValue;
            TxtSpeedVal.Text = $"{e.NewValue:0.0} m/s";
        }

        private void SldAltura_ValueChanged(object? sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_listo) return;
            _settings.Navigation.AlturaOjos = e.NewValue;
            TxtAlturaVal.Text = $"{e.NewValue:0.00} m";
        }

        private void ChkColisiones_Changed(object? sender, RoutedEventArgs e)
        {
            if (!_listo) return;
            _settings.Navigation.Colisiones = ChkColisiones.IsChecked == true;
        }

        private void ChkInvertY_Changed(object? sender, RoutedEventArgs e)
        {
            if (!_listo) return;
            _settings.Navigation.InvertY = ChkInvertY.IsChecked == true;
        }

        private void ChkDescriptions_Changed(object? sender, RoutedEventArgs e)
        {
            if (!_listo) return;
            _settings.Navigation.ShowDescriptions = ChkDescriptions.IsChecked == true;
            // Turning descriptions off also clears the text already shown; turning them on shows
            // nothing until the navigator sends a new description.
            if (_settings.Navigation.ShowDescriptions == false) TxtMira.Text = "";
        }

        // -----------------------------------------------------------
        //  Rayos X
        // -----------------------------------------------------------

        private void SldTransparency_ValueChanged(object? sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_listo) return;
            // Example: a slider value of 35 stores 0.35 and shows "35 %".
            _settings.XRay.Transparency = e.NewValue / 100.0;
            TxtTransparencyVal.Text = $"{e.NewValue:0} %";
            ReaplicarRayosX();
        }

        private void ChkXRayOpcion_Changed(object? sender, RoutedEventArgs e)
        {
            // Both option boxes share this handler and both values are read again each time,
            // whichever box changed.
            if (!_listo) return;
            _settings.XRay.OnlySelected    = ChkOnlySelected.IsChecked == true;
            _settings.XRay.ExcludeStructure = ChkExcludeStructure.IsChecked == true;
            ReaplicarRayosX();
        }

        private void ReaplicarRayosX()
        {
            // Options that change while X-ray is off are only stored; they take effect the next
            // time X-ray is turned on.
            if (!_listo || !_navigator.RayosXActivos) return;
            var vista = VistaActiva(); if (vista == null) return;
            // X-ray is removed and then applied again, so the view takes the new transparency and
            // options.
            _navigator.QuitarRayosX(vista);
            _navigator.PonerRayosX(vista);
        }

        // -----------------------------------------------------------
        //  Disciplina y vista
        // -----------------------------------------------------------

        private void CmbDiscipline_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (!_listo) return;
            if (CmbDiscipline.SelectedItem is not ComboBoxItem item) return;
            // The visible item text is the key passed to the navigator and saved, so renaming a
            // combo item changes the stored key.
            string key = item.Content?.ToString() ?? "Todo";
            // The choice is saved before the view check, so it is kept even when the active view
            // is not 3D.
            _settings.Disciplines.Active = key;

            var vista = VistaActiva();
            if (vista is null) { AvisarSinVista(); return; }
            _navigator.AplicarDisciplina(vista, key);
        }

        private void BtnReset_Click(object? sender, RoutedEventArgs e)
        {
            if (!_listo) return;
            var vista = VistaActiva();
            if (vista is null) { AvisarSinVista(); return; }
            _navigator.Restaurar(vista);
        }

        private void BtnCapture_Click(object? sender, RoutedEventArgs e)
        {
            if (!_listo) return;
            // The capture request goes through Submit, the same path the controller's intents
            // take.
            _navigator.Submit(new CameraIntent { RequestCaptureViewpoint = true });
        }

        // -----------------------------------------------------------
        //  Rayos X
        // -----------------------------------------------------------

        private void BtnXRay_Click(object? sender, RoutedEventArgs e)
        {
            if (!_listo) return;
            var vista = VistaActiva();
            if (vista is null) { AvisarSinVista(); return; }
            // The toggle's result reaches the button text through RayosXCambiaron, not from here.
            _navigator.AlternarRayosX(vista);
        }

        private void BtnResetXRay_Click(object? sender, RoutedEventArgs e)
        {
            if (!_listo) return;
            var vista = VistaActiva();
            if (vista is null) { AvisarSinVista(); return; }

            // Quita los rayos X y deja activa la disciplina "Todo", pero sin perder la vista:
            // no llama a Restaurar().
            _navigator.QuitarRayosX(vista);
            _navigator.AplicarDisciplina(vista, "Todo");
            SeleccionarDisciplina("Todo");
            Diagnostics2.Dialogs.ShowInfo(Lang.Get("RG_XRay_ResetDone"), Title);
        }

        private void AvisarSinVista() =>
            Diagnostics2.Dialogs.ShowWarning(Lang.Get("RG_Require3DView"), Title);

        /// <summary>
        /// Rellena los diez combos de mapeo y los coloca en lo que el guardado diga.
        /// Cada item guarda en su Tag el valor real, así leer la selección da el enum
        /// y no un texto que hubiera que devolver a enum después.
        /// </summary>
        private void PrepararCombosDeMapeo()
        {
            // The four axis combos offer the same six axes, and each item keeps its enum value in
            // Tag.
            foreach (var combo in new[] { CmbEjeAvanzar, CmbEjeGirar, CmbEjeLateral, CmbEjeAltura })
            {
                combo.Items.Clear();
                foreach (var (eje, clave) in EjesDisponibles)
                    combo.Items.Add(new ComboBoxItem
                    {
                        Content = Lang.Get(clave),
                        Tag = eje,
                        Style = FindResource("MacOSComboBoxItem") as Style,
                    });
            }
            // The six button combos offer the same eleven buttons, again with the enum value in
            // Tag.
            foreach (var combo in new[] { CmbBotonCorrer, CmbBotonDespacio, CmbBotonModo, CmbBotonRayosX, CmbBotonPunto, CmbBotonInicio })
            {
                combo.Items.Clear();
                foreach (var boton in BotonesDisponibles)
                    combo.Items.Add(new ComboBoxItem
                    {
                        // "Sin asignar" no es un botón de mando y se traduce aparte; lo demás ya va en inglés en el enum.
                        Content = boton == BotonMando.Ninguno ? Lang.Get("RG_Ax_None") : boton.ToString(),
                        Tag = boton,
                        Style = FindResource("MacOSComboBoxItem") as Style,
                    });
            }
            // The fill is followed straight away by choosing the saved values, so no combo is left
            // without a selection.
            VolcarMapeoALosCombos();
        }

        /// <summary>Pone en cada combo lo que diga la configuración guardada; llamar tras cargar o al restablecer.</summary>
        private void VolcarMapeoALosCombos()
        {
            var map = _settings.Mapeo;
            Elegir(CmbEjeAvanzar, map.Avanzar);
            Elegir(CmbEjeGirar,   map.Girar);
            Elegir(CmbEjeLateral, map.Lateral);
            Elegir(CmbEjeAltura,  map.Altura);
            Elegir(CmbBotonCorrer,   map.Correr);
            Elegir(CmbBotonDespacio, map.Despacio);
            Elegir(CmbBotonModo,     map.Modo);
            Elegir(CmbBotonRayosX,   map.RayosX);
            Elegir(CmbBotonPunto,     map.PuntoDeVista);
            Elegir(CmbBotonInicio,    map.VistaInicial);
        }

        /// <summary>
        /// Items are matched by their Tag using object Equals, so a boxed enum matches the same
        /// enum value.
        /// </summary>
        private static void Elegir(ComboBox combo, object valor)
        {
            foreach (var item in combo.Items)
            {
                if (item is ComboBoxItem ci && Equals(ci.Tag, valor)) { combo.SelectedItem = ci; return; }
            }
            // Example: a saved value that none of the items carries selects "Sin asignar" rather
            // than leaving the combo empty.
            combo.SelectedIndex = combo.Items.Count - 1;     // el último es siempre "Sin asignar"
        }

        /// <summary>
        /// Returns porDefecto when nothing is selected or the Tag is not of type T, so a failed
        /// read keeps the current value.
        /// </summary>
        private static T Leer<T>(ComboBox combo, T porDefecto) =>
            combo.SelectedItem is ComboBoxItem ci && ci.Tag is T valor ? valor : porDefecto;

        private void Mapeo_Changed(object? sender, SelectionChangedEventArgs e)
        {
            // All ten combos are read again whichever one changed, and an info dialog is shown on
            // every accepted change.
            if (!_listo) return;                             // los selectores se vuelcan al llegar, no cuentan como cambio del usuario
            var map = _settings.Mapeo;
            map.Avanzar = Leer(CmbEjeAvanzar, map.Avanzar);
            map.Girar   = Leer(CmbEjeGirar,   map.Girar);
            map.Lateral = Leer(CmbEjeLateral, map.Lateral);
            map.Altura  = Leer(CmbEjeAltura,  map.Altura);
            map.Correr   = Leer(CmbBotonCorrer,   map.Correr);
            map.Despacio = Leer(CmbBotonDespacio, map.Despacio);
            map.Modo     = Leer(CmbBotonModo,     map.Modo);
            map.RayosX   = Leer(CmbBotonRayosX,   map.RayosX);
            map.PuntoDeVista  = Leer(CmbBotonPunto,  map.PuntoDeVista);
            map.VistaInicial  = Leer(CmbBotonInicio, map.VistaInicial);
            Diagnostics2.Dialogs.ShowInfo(Lang.Get("RG_Map_Saved"), Title);
        }

        private void BtnMapeoPorDefecto_Click(object? sender, RoutedEventArgs e)
        {
            if (!_listo) return;
            // The defaults come from a new MapeoSettings.
            _settings.Mapeo = new RGNavigatorSettings.MapeoSettings();
            _settings.Navigation.InvertY = false;            // el mapeo por defecto arranca sin invertir
            // This runs while _listo is still true, so ChkInvertY_Changed also runs and writes the
            // same false to the settings.
            ChkInvertY.IsChecked = false;
            // Turning _listo off stops Mapeo_Changed from reading the combos and showing a dialog
            // while they are reloaded; finally turns it back on even if the reload throws.
            _listo = false;
            try { VolcarMapeoALosCombos(); }
            finally { _listo = true; }
            Diagnostics2.Dialogs.ShowInfo(Lang.Get("RG_Map_Defaults"), Title);
        }
    }
}
