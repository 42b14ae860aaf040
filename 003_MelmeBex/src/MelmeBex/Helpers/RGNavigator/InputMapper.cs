/*
 * Converts one filtered gamepad snapshot into a per-frame camera request: mapped axes go through a
 * response curve, then scale by speed and elapsed time, and fresh presses set one-shot toggle
 * flags. Settings are read on every call, and Modo decides whether the height axis moves the
 * camera up or tilts it.
 */
using System;
namespace MelmeBex.Helpers.RGNavigator
{
    public sealed class InputMapper {
        /// <summary>
        /// Full deflection turns 150 degrees per second, which is 2.5 degrees per 1/60 s call.
        /// </summary>
        private const double GiroGradosPorSegundo = 150.0;

        private const double CabeceoGradosPorSegundo = 110.0;

        private const double PasoFinoCruceta = 0.4;

        private readonly RGNavigatorSettings _settings;
        
        public ModoNavegacion Modo { get; set; } = ModoNavegacion.Caminar;

        public InputMapper(RGNavigatorSettings settings) { this._settings = settings ?? throw new ArgumentNullException("settings"); }

        public CameraIntent Map(GamepadState state, double dtSeconds) {
            var cameraIntent = new CameraIntent();
            // A missing or disconnected state yields an all-default intent rather than null.
            if (state == null || !state.Connected) { return cameraIntent; }

            // Zero, negative or stalled frame times fall back to 1/60 s, so one long pause does
            // not turn into a huge jump.
            if (dtSeconds <= 0.0 || dtSeconds > 0.25) { dtSeconds = 0.016666666666666666; }

            RGNavigatorSettings.MapeoSettings mapeo = this._settings.Mapeo;
            double responseExpo = this._settings.Navigation.ResponseExpo;
            
            double avanzar = Curva(state.Eje(mapeo.Avanzar), responseExpo);
            double girar = Curva(state.Eje(mapeo.Girar), responseExpo);
            double lateral = Curva(state.Eje(mapeo.Lateral), responseExpo);
            double altura = Curva(state.Eje(mapeo.Altura), responseExpo);
            if (this._settings.Navigation.InvertY) { altura = 0.0 - altura; }

            bool correr = state.Held(mapeo.Correr);
            bool despacio = state.Held(mapeo.Despacio);
            // Correr wins when both speed buttons are held. For example, BaseSpeed 5, boost 3 and
            // dt 1/60 give a step of 0.25.
            double multiplicador = ((!correr) ? (despacio ? this._settings.Navigation.SlowMultiplier : 1.0) : this._settings.Navigation.SpeedBoostMultiplier);
            double paso = this._settings.Navigation.BaseSpeed * multiplicador * dtSeconds;
            cameraIntent.MoveForward = avanzar * paso;
            cameraIntent.MoveRight = lateral * paso;
            cameraIntent.LookYawDeg = girar * GiroGradosPorSegundo * dtSeconds;
            if (this.Modo == ModoNavegacion.Volar) { cameraIntent.MoveUp = altura * paso; }
            else { cameraIntent.LookPitchDeg = altura * CabeceoGradosPorSegundo * dtSeconds; }

            // Each mask pair yields -1, 0 or +1, and holding both buttons of a pair cancels out.
            // The fine step is 0.4 of the stick step.
            double crucetaLateral = Convert.ToDouble(state.IsButtonHeld(8)) - Convert.ToDouble(state.IsButtonHeld(4));
            double crucetaAvance = Convert.ToDouble(state.IsButtonHeld(1)) - Convert.ToDouble(state.IsButtonHeld(2));
            cameraIntent.MoveForward += crucetaAvance * paso * PasoFinoCruceta;
            cameraIntent.MoveRight += crucetaLateral * paso * PasoFinoCruceta;
            if (state.Pressed(mapeo.Modo)) { cameraIntent.RequestModeToggle = true; }

            if (state.Pressed(mapeo.RayosX)) { cameraIntent.RequestXrayToggle = true; }

            if (state.Pressed(mapeo.PuntoDeVista)) { cameraIntent.RequestCaptureViewpoint = true; }

            if (state.Pressed(mapeo.VistaInicial)) { cameraIntent.RequestReset = true; }

            return cameraIntent;
        }

        private static double Curva(double v, double expo) {
            // Near-linear exponents skip the curve. Otherwise the sign is kept and the magnitude
            // raised, so 0.5 with exponent 1.6 becomes about 0.33.
            if (expo <= 1.0001) { return v; }

            double magnitud = Math.Abs(v);
            if (magnitud < 1e-6) { return 0.0; }

            return Math.Sign(v) * Math.Pow(magnitud, expo);
        }
    }
}
