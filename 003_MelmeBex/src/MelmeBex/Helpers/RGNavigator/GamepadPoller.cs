/*
 * Polls one game controller on a dedicated background thread about 60 times a second, preferring
 * XInput slots and falling back to generic WinMM joysticks. Each tick locates the device,
 * normalizes its axes, applies dead zones and smoothing, derives newly pressed buttons and
 * publishes a GamepadState. Both backends write into the same smoothing and button-history fields,
 * so values carry across ticks and across a backend switch. ConnectionChanged,
 * MovementStateChanged and StateChanged all fire on the polling thread. No events fire before
 * Start, and Stop cancels the loop and waits briefly for it to end.
 */
using System;
using System.Threading;
using Diagnostics2;

namespace MelmeBex.Helpers.RGNavigator
{
    public sealed class GamepadPoller : IDisposable {
        public const int POLL_RATE_HZ = 60;
        /// <summary>
        /// Integer division gives 16 ms, so the actual rate is slightly above 60 Hz.
        /// </summary>
        public const int POLL_INTERVAL_MS = 1000 / POLL_RATE_HZ;

        private readonly RGNavigatorSettings _settings;
        private Thread _thread;
        private CancellationTokenSource _cts;
        
        private volatile bool _isMoving;
        private DateTime _lastMovementUtc = DateTime.UtcNow;

        /// <summary>
        /// Buttons from the previous tick, used to compute press edges. Both backends share this
        /// field.
        /// </summary>
        private ushort _previousButtons;

        private BackendKind _backend = BackendKind.None;
        
        private uint _activeUserIndex;

        /// <summary>
        /// Axis ranges of the current WinMM device, filled during a rescan and used to normalize
        /// raw positions.
        /// </summary>
        private WinMMJoystick.JOYCAPSA _winmmCaps;

        /// <summary>
        /// Smoothed axis values carried between ticks; each new sample is blended into them.
        /// </summary>
        private float _smLx, _smLy, _smRx, _smRy, _smLt, _smRt;

        /// <summary>
        /// Volatile because IsConnected and Pulse read it on the caller's thread while the poller
        /// writes it.
        /// </summary>
        private volatile bool _activeUserIndexValid;

        /// <summary>
        /// Counts ticks since the last full device scan; once it reaches POLL_RATE_HZ, a rescan is
        /// forced.
        /// </summary>
        private int _ticksDesdeElRastreo;
        
        public string DeviceName { get; private set; } = "—";
        public bool IsConnected => this._activeUserIndexValid;

        public event EventHandler<GamepadState> StateChanged;
        public event EventHandler<bool> MovementStateChanged;
        public event EventHandler<bool> ConnectionChanged;
        public GamepadPoller(RGNavigatorSettings settings) {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        public void Start() {
            // A second Start while the thread exists does nothing.
            if(_thread != null) return;
            _cts = new CancellationTokenSource();
            _thread = new Thread(PollLoop) {
                IsBackground = true,
                Name = "RGNavigator.Poller",
                Priority = ThreadPriority.AboveNormal
            };
            // The token is passed as the thread argument, so the loop observes the same
            // cancellation that Stop triggers.
            _thread.Start(_cts.Token);
        }

        public void Stop() {
            try {
                _cts?.Cancel();
                // Waits at most 500 ms. Because the thread is a background thread, it does not
                // hold the process open.
                _thread?.Join(500);
            }
            catch(Exception ex) {
                ErrorLogger.LogException("RGNavigator", "GamepadPoller.Stop", ex);
            }
            finally {
                // Clearing both fields lets a later Start create a fresh thread and token.
                _cts?.Dispose();
                _cts = null;
                _thread = null;
            }
        }

        public void Dispose() => Stop();

        private void PollLoop(object state) {
            var token = (CancellationToken)state;
            
            int nextTick = Environment.TickCount;
            
            while(!token.IsCancellationRequested) {
                // Exceptions are logged and swallowed so that one bad read does not end polling.
                try { PollOnce(); }
                catch(Exception ex) {
                    ErrorLogger.LogException("RGNavigator", "GamepadPoller.PollLoop", ex);
                }

              
                int ahora = Environment.TickCount;
                // nextTick is reset after each wait, so elapsed measures only this tick's work. A
                // 5 ms poll leaves an 11 ms sleep, and the sleep never drops below 1 ms.
                int elapsed = ahora - nextTick;
                int sleepMs = POLL_INTERVAL_MS - elapsed;
                if(sleepMs < 1) sleepMs = 1;
                
                // WaitOne returns true once cancellation is signalled, which ends the loop without
                // waiting out the interval.
                if(token.WaitHandle.WaitOne(sleepMs)) return; // cancelado
                nextTick = Environment.TickCount;
            }
        }

        private void PollOnce() {
            uint userIndex = uint.MaxValue;
            XInputNative.XINPUT_STATE xiState = default;
            
            var backend = BackendKind.None;
            var descripcion = "—";

            // While a device is known, the counter climbs each tick and the same slot is reread
            // for 59 ticks. On the 60th tick, or whenever that read fails, a full rescan runs, so
            // the first answering slot is searched for again about once a second.
            bool volverAdesignar = _activeUserIndexValid && ++_ticksDesdeElRastreo < POLL_RATE_HZ;
            
            if(volverAdesignar && _backend == BackendKind.XInput
                && XInputNative.TryGetState(_activeUserIndex, out xiState)) {
                userIndex = _activeUserIndex;
                backend = BackendKind.XInput;
                descripcion = DeviceName;
            }
           
            else if(volverAdesignar && _backend == BackendKind.WinMM
                && WinMMJoystick.TryGetState(_activeUserIndex, out _)) {
                userIndex = _activeUserIndex;
                backend = BackendKind.WinMM;
                descripcion = DeviceName;
            }
            else {
                // A full scan tries every XInput slot first and takes the first one that answers.
                // WinMM devices are tried only when no XInput slot does.
                _ticksDesdeElRastreo = 0;
                

                for(uint i = 0; i < XInputNative.MAX_CONTROLLERS; i++) {
                    if(!XInputNative.TryGetState(i, out xiState)) continue;
                    userIndex = i;
                    backend = BackendKind.XInput;
                    descripcion = $"XInput #{i + 1}";
                    break;
                }

               
                if(backend == BackendKind.None) {
                    uint count = WinMMJoystick.joyGetNumDevs();
                    for(uint i = 0; i < count; i++) {
                        if(!WinMMJoystick.TryGetState(i, out _)) continue;
                        // If the caps cannot be read, full-range defaults are used so
                        // normalization still has bounds.
                        if(!WinMMJoystick.TryGetCaps(i, out _winmmCaps)) _winmmCaps = RangoPorDefecto();
                        userIndex = i;
                        backend = BackendKind.WinMM;
                        string nombre = string.IsNullOrWhiteSpace(_winmmCaps.szPname) ? "Mando USB" : _winmmCaps.szPname.Trim();
                        descripcion = $"{nombre} (#{i + 1})";
                        break;
                    }
                }
            }

            bool connected = backend != BackendKind.None;
            // Fires only when the connection flips or the backend kind changes. Moving to another
            // slot of the same backend raises no event.
            if(connected != _activeUserIndexValid || backend != _backend) {
                _activeUserIndexValid = connected;
                _activeUserIndex = connected ? userIndex : 0;
                _backend = backend;
                DeviceName = connected ? descripcion : "—";
                ConnectionChanged?.Invoke(this, connected);
            }

            if(!connected) return;

           
            // Always refreshed, so a slot change within the same backend is picked up.
            _activeUserIndex = userIndex;
            DeviceName = descripcion;

            if(_backend == BackendKind.WinMM) {
                PollWinMM(userIndex);
                return;
            }


            float dz = (float)this._settings.Navigation.DeadZone;
            float alpha = (float)this._settings.Navigation.Smoothing;

           
            // Dividing by 32767 maps the signed 16-bit sticks to roughly -1..1.
            float lx = xiState.Gamepad.sThumbLX / 32767f;
            float ly = xiState.Gamepad.sThumbLY / 32767f;
            float rx = xiState.Gamepad.sThumbRX / 32767f;
            float ry = xiState.Gamepad.sThumbRY / 32767f;

            var (fLx, fLy) = DeadZoneFilter.ApplyRadial(lx, ly, dz);
            var (fRx, fRy) = DeadZoneFilter.ApplyRadial(rx, ry, dz);
            // Triggers use a fixed 0.05 dead zone instead of the stick setting.
            float fLt = DeadZoneFilter.ApplyScalar(xiState.Gamepad.bLeftTrigger / 255f, 0.05f);
            float fRt = DeadZoneFilter.ApplyScalar(xiState.Gamepad.bRightTrigger / 255f, 0.05f);

            // Example: with alpha 0.55 and a stick pushed from rest to full, the value is 0.55
            // after one tick and about 0.80 after two.
            _smLx = DeadZoneFilter.Smooth(_smLx, fLx, alpha);
            _smLy = DeadZoneFilter.Smooth(_smLy, fLy, alpha);
            _smRx = DeadZoneFilter.Smooth(_smRx, fRx, alpha);
            _smRy = DeadZoneFilter.Smooth(_smRy, fRy, alpha);
            _smLt = DeadZoneFilter.Smooth(_smLt, fLt, alpha);
            _smRt = DeadZoneFilter.Smooth(_smRt, fRt, alpha);

           
            ushort buttons = xiState.Gamepad.wButtons;
            // Bits set now but clear on the last tick, so a held button produces an edge only
            // once.
            ushort edge = (ushort)(buttons & ~_previousButtons);
            _previousButtons = buttons;

            float threshold = (float)this._settings.Window.MovementThreshold;
            // Uses the smoothed values, so movement fades out gradually after release rather than
            // stopping on the next tick.
            bool moving =
                Math.Abs(_smLx) > threshold ||
                Math.Abs(_smLy) > threshold ||
                Math.Abs(_smRx) > threshold ||
                Math.Abs(_smRy) > threshold ||
                _smLt > threshold ||
                _smRt > threshold;

            // The start of movement is reported at once, but its end only after AutoHideDelayMs of
            // rest. With 800 ms, a stick released at t=0 reports false on the first tick at or
            // after 800 ms.
            if(moving) {
                _lastMovementUtc = DateTime.UtcNow;
                if(!_isMoving) {
                    _isMoving = true;
                    MovementStateChanged?.Invoke(this, true);
                }
            }
            else if(_isMoving) {
                var elapsedMs = (DateTime.UtcNow - _lastMovementUtc).TotalMilliseconds;
                if(elapsedMs >= this._settings.Window.AutoHideDelayMs) {
                    _isMoving = false;
                    MovementStateChanged?.Invoke(this, false);
                }
            }

            // ButtonsRaw and ButtonsHeld carry the same bits.
            var state = new GamepadState {
                UserIndex = _activeUserIndex,
                Connected = true,
                LeftStickX = _smLx,
                LeftStickY = _smLy,
                RightStickX = _smRx,
                RightStickY = _smRy,
                LeftTrigger = _smLt,
                RightTrigger = _smRt,
                ButtonsRaw = buttons,
                ButtonsEdge = edge,
                ButtonsHeld = buttons
            };
            StateChanged?.Invoke(this, state);
        }
        
        public void Pulse(double seconds = 0.15, double intensity = 0.5) {
            if(!_activeUserIndexValid) return;
            // Intensity is clamped to 0..1 and scaled to the motor range, so 0.5 gives 32767.
            ushort vibrationLevel = (ushort)(Math.Max(0.0, Math.Min(1.0, intensity)) * 65535.0);
            XInputNative.TrySetVibration(_activeUserIndex, vibrationLevel, vibrationLevel);
            // A pool thread waits out the duration and then stops both motors, so the caller
            // returns immediately.
            ThreadPool.QueueUserWorkItem(_ => {
                try { Thread.Sleep((int)(seconds * 1000)); }
                catch(Exception ex) { ErrorLogger.LogException("RGNavigator", "GamepadPoller.Pulse", ex); }
                try { XInputNative.TrySetVibration(_activeUserIndex, 0, 0); }
                catch(Exception ex) { ErrorLogger.LogException("RGNavigator", "GamepadPoller.Pulse", ex); }
            });
        }

        /// <summary>
        /// Full 0..0xFFFF range for every axis, used when a device's caps cannot be read.
        /// </summary>
        private static WinMMJoystick.JOYCAPSA RangoPorDefecto() => new WinMMJoystick.JOYCAPSA {
            szPname = "Mando USB",
            wXmin = 0, wXmax = 0xFFFF, wYmin = 0, wYmax = 0xFFFF,
            wZmin = 0, wZmax = 0xFFFF, wRmin = 0, wRmax = 0xFFFF,
            wUmin = 0, wUmax = 0xFFFF, wVmin = 0, wVmax = 0xFFFF,
            // Eje Z + eje R + POV.
            wCaps = 0x0001 | 0x0002 | 0x0010
        };

        private void PollWinMM(uint slot) {
            // A failed read leaves the smoothing and button state untouched and publishes nothing
            // this tick.
            if(!WinMMJoystick.TryGetState(slot, out var js)) return;

            float dz = (float)this._settings.Navigation.DeadZone;
            float alpha = (float)this._settings.Navigation.Smoothing;

           
            float lx = WinMMJoystick.Normalize(js.dwXpos, _winmmCaps.wXmin, _winmmCaps.wXmax);
            // Y is negated so that pushing up is positive, as with XInput.
            float ly = -WinMMJoystick.Normalize(js.dwYpos, _winmmCaps.wYmin, _winmmCaps.wYmax);
            var (rx, ry) = WinMMJoystick.SegundoStick(js, _winmmCaps);

            var (fLx, fLy) = DeadZoneFilter.ApplyRadial(lx, ly, dz);
            var (fRx, fRy) = DeadZoneFilter.ApplyRadial(rx, ry, dz);
            _smLx = DeadZoneFilter.Smooth(_smLx, fLx, alpha);
            _smLy = DeadZoneFilter.Smooth(_smLy, fLy, alpha);
            _smRx = DeadZoneFilter.Smooth(_smRx, fRx, alpha);
            _smRy = DeadZoneFilter.Smooth(_smRy, fRy, alpha);
            // Triggers reset each tick. Buttons 7 and 8 then set them fully on, with no smoothing
            // or dead zone.
            _smLt = 0f;
            _smRt = 0f;

           
            ushort buttons = MapWinMMButtons(js.dwButtons, js.dwPOV);
            ushort edge = (ushort)(buttons & ~_previousButtons);
            _previousButtons = buttons;
            if((js.dwButtons & WinMMJoystick.JOY_BUTTON7) != 0) _smLt = 1f;
            if((js.dwButtons & WinMMJoystick.JOY_BUTTON8) != 0) _smRt = 1f;

            float threshold = (float)this._settings.Window.MovementThreshold;
            // Triggers are left out here, so only the sticks keep the pad counted as moving.
            bool moving = Math.Abs(_smLx) > threshold || Math.Abs(_smLy) > threshold
                || Math.Abs(_smRx) > threshold || Math.Abs(_smRy) > threshold;

            if(moving) {
                _lastMovementUtc = DateTime.UtcNow;
                if(!_isMoving) { _isMoving = true; MovementStateChanged?.Invoke(this, true); }
            }
            else if(_isMoving
                && (DateTime.UtcNow - _lastMovementUtc).TotalMilliseconds >= this._settings.Window.AutoHideDelayMs) {
                _isMoving = false;
                MovementStateChanged?.Invoke(this, false);
            }

            var state = new GamepadState {
                UserIndex = _activeUserIndex,
                Connected = true,
                LeftStickX = _smLx,
                LeftStickY = _smLy,
                RightStickX = _smRx,
                RightStickY = _smRy,
                LeftTrigger = _smLt,
                RightTrigger = _smRt,
                ButtonsRaw = buttons,
                ButtonsEdge = edge,
                ButtonsHeld = buttons
            };
            StateChanged?.Invoke(this, state);
        }
        /// <summary>
        /// Translates generic joystick button bits and the POV angle into XInput button masks, so
        /// GamepadState.Mascara and the edge logic work the same for both backends.
        /// </summary>
        private static ushort MapWinMMButtons(uint dxButtons, uint pov) {
            ushort m = 0;
            if((dxButtons & WinMMJoystick.JOY_BUTTON1) != 0) m |= (ushort)XInputNative.XINPUT_GAMEPAD_Y;
            if((dxButtons & WinMMJoystick.JOY_BUTTON2) != 0) m |= (ushort)XInputNative.XINPUT_GAMEPAD_B;
            if((dxButtons & WinMMJoystick.JOY_BUTTON3) != 0) m |= (ushort)XInputNative.XINPUT_GAMEPAD_A;
            if((dxButtons & WinMMJoystick.JOY_BUTTON4) != 0) m |= (ushort)XInputNative.XINPUT_GAMEPAD_X;
            if((dxButtons & WinMMJoystick.JOY_BUTTON5) != 0) m |= (ushort)XInputNative.XINPUT_GAMEPAD_LEFT_SHOULDER;
            if((dxButtons & WinMMJoystick.JOY_BUTTON6) != 0) m |= (ushort)XInputNative.XINPUT_GAMEPAD_RIGHT_SHOULDER;
            if((dxButtons & WinMMJoystick.JOY_BUTTON9) != 0) m |= (ushort)XInputNative.XINPUT_GAMEPAD_BACK;
            if((dxButtons & WinMMJoystick.JOY_BUTTON10) != 0) m |= (ushort)XInputNative.XINPUT_GAMEPAD_START;
            if((dxButtons & WinMMJoystick.JOY_BUTTON11) != 0) m |= (ushort)XInputNative.XINPUT_GAMEPAD_LEFT_THUMB;
            if((dxButtons & WinMMJoystick.JOY_BUTTON12) != 0) m |= (ushort)XInputNative.XINPUT_GAMEPAD_RIGHT_THUMB;

            // Cruceta: el POV va en centésimas de grado, en sentido horario desde "arriba".
            if(pov != uint.MaxValue && pov <= 36000) {
                // Bounds are inclusive, so an exact diagonal such as 4500 sets both up and right.
                // A centered or out-of-range value fails the check above and sets no direction.
                if(pov >= 31500 || pov <= 4500) m |= (ushort)XInputNative.XINPUT_GAMEPAD_DPAD_UP;
                if(pov >= 4500 && pov <= 13500) m |= (ushort)XInputNative.XINPUT_GAMEPAD_DPAD_RIGHT;
                if(pov >= 13500 && pov <= 22500) m |= (ushort)XInputNative.XINPUT_GAMEPAD_DPAD_DOWN;
                if(pov >= 22500 && pov <= 31500) m |= (ushort)XInputNative.XINPUT_GAMEPAD_DPAD_LEFT;
            }
            return m;
        }

        /// <summary>
        /// None means no device answered on the last tick.
        /// </summary>
        private enum BackendKind { None, XInput, WinMM }
    }
}
