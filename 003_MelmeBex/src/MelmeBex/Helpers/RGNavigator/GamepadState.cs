/*
 * Snapshot of one poll tick, built by the poller with axes already filtered and smoothed and with
 * buttons in XInput bit layout for both backends. Helpers translate the configurable axis and
 * button enums into values, and unmapped entries read as zero or never pressed.
 */
using System;

namespace MelmeBex.Helpers.RGNavigator
{
    public sealed class GamepadState {
        public uint UserIndex { get; set; }

        public bool Connected { get; set; }
        
        public float LeftStickX { get; set; }
        public float LeftStickY { get; set; }
        
        public float RightStickX { get; set; }
        public float RightStickY { get; set; }
        
        public float LeftTrigger { get; set; }
        public float RightTrigger { get; set; }
        
        public ushort ButtonsRaw { get; set; }

        /// <summary>
        /// Bits that are down this tick but were up on the previous one, so each press appears in
        /// exactly one snapshot.
        /// </summary>
        public ushort ButtonsEdge { get; set; }

        public ushort ButtonsHeld { get; set; }

        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Requires every bit of the mask, so a zero mask returns true.
        /// </summary>
        public bool IsButtonHeld(ushort mask) => (ButtonsHeld & mask) == mask;
        /// <summary>
        /// Gatillos combines both triggers into one signed axis: right 0.8 and left 0.2 give 0.6.
        /// </summary>
        public float Eje(EjeMando eje) {
            return eje switch {
                EjeMando.StickIzquierdoX => LeftStickX,
                EjeMando.StickIzquierdoY => LeftStickY,
                EjeMando.StickDerechoX => RightStickX,
                EjeMando.StickDerechoY => RightStickY,
                EjeMando.Gatillos => RightTrigger - LeftTrigger,
                _ => 0f,
            };
        }
        
        /// <summary>
        /// The m != 0 test makes an unmapped button read as not held, unlike IsButtonHeld with a
        /// zero mask.
        /// </summary>
        public bool Held(BotonMando boton) {
            ushort m = Mascara(boton);
            return m != 0 && (ButtonsHeld & m) == m;
        }

        /// <summary>
        /// Reads the edge bits, so a button held across several ticks reports true only on its
        /// first tick.
        /// </summary>
        public bool Pressed(BotonMando boton) {
            ushort m = Mascara(boton);
            return m != 0 && (ButtonsEdge & m) == m;
        }
        /// <summary>
        /// Unknown buttons map to 0, which Held and Pressed treat as never active.
        /// </summary>
        internal static ushort Mascara(BotonMando boton) {
            return boton switch {
                BotonMando.A => MelmeBex.Helpers.RGNavigator.XInputNative.XINPUT_GAMEPAD_A,
                BotonMando.B => MelmeBex.Helpers.RGNavigator.XInputNative.XINPUT_GAMEPAD_B,
                BotonMando.X => MelmeBex.Helpers.RGNavigator.XInputNative.XINPUT_GAMEPAD_X,
                BotonMando.Y => MelmeBex.Helpers.RGNavigator.XInputNative.XINPUT_GAMEPAD_Y,
                BotonMando.LB => MelmeBex.Helpers.RGNavigator.XInputNative.XINPUT_GAMEPAD_LEFT_SHOULDER,
                BotonMando.RB => MelmeBex.Helpers.RGNavigator.XInputNative.XINPUT_GAMEPAD_RIGHT_SHOULDER,
                BotonMando.L3 => MelmeBex.Helpers.RGNavigator.XInputNative.XINPUT_GAMEPAD_LEFT_THUMB,
                BotonMando.R3 => MelmeBex.Helpers.RGNavigator.XInputNative.XINPUT_GAMEPAD_RIGHT_THUMB,
                BotonMando.Start => MelmeBex.Helpers.RGNavigator.XInputNative.XINPUT_GAMEPAD_START,
                BotonMando.Back => MelmeBex.Helpers.RGNavigator.XInputNative.XINPUT_GAMEPAD_BACK,
                _ => 0,
            };
        }
    }
}
