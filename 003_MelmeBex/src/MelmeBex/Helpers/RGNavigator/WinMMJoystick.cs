/*
 * Thin wrapper over the legacy WinMM joystick API. A caller reads a device's capabilities with
 * TryGetCaps and polls positions with TryGetState. SegundoStick combines both: it picks whichever
 * pair of extra axes the device reports with a valid range and scales each raw reading to [-1, +1]
 * through Normalize. Both Try methods log any interop exception and return false instead of
 * throwing.
 */
using System;
using System.Runtime.InteropServices;

namespace MelmeBex.Helpers.RGNavigator
{
    /// <summary>
    /// P/Invoke para winmm.dll - joystick legacy API.
    /// Header de referencia: https://learn.microsoft.com/en-us/windows/win32/api/joystickapi/nf-joystickapi-joygetposex
    /// </summary>
    internal static class WinMMJoystick
    {
        // JOYINFOEX.dwFlags
        public const uint JOY_RETURNX = 0x00000001;
        public const uint JOY_RETURNY = 0x00000002;
        public const uint JOY_RETURNZ = 0x00000004;
        public const uint JOY_RETURNR = 0x00000008;
        public const uint JOY_RETURNU = 0x00000010;
        public const uint JOY_RETURNV = 0x00000020;
        public const uint JOY_RETURNPOV = 0x00000040;
        public const uint JOY_RETURNBUTTONS = 0x00000080;
        public const uint JOY_RETURNALL = 0x000000FF;

        // JOYINFOEX.dwButtons
        public const uint JOY_BUTTON1 = 0x00000001;
        public const uint JOY_BUTTON2 = 0x00000002;
        public const uint JOY_BUTTON3 = 0x00000004;
        public const uint JOY_BUTTON4 = 0x00000008;
        public const uint JOY_BUTTON5 = 0x00000010;
        public const uint JOY_BUTTON6 = 0x00000020;
        public const uint JOY_BUTTON7 = 0x00000040;
        public const uint JOY_BUTTON8 = 0x00000080;
        public const uint JOY_BUTTON9 = 0x00000100;
        public const uint JOY_BUTTON10 = 0x00000200;
        public const uint JOY_BUTTON11 = 0x00000400;
        public const uint JOY_BUTTON12 = 0x00000800;

        // Codigos de error
        public const uint JOYERR_NOERROR = 0x00000000;
        public const uint JOYERR_PARMS = 0x000000A5;
        public const uint JOYERR_NOCANDO = 0x000000A6;
        public const uint JOYERR_UNPLUGGED = 0x000000A7;

        // POV (point of view hat)
        public const uint JOY_POVCENTERED = 0xFFFFFFFF;

        // Capabilidades reportadas por joyGetDevCaps
        public const uint JOYCAPS_HASZ = 0x0001;
        public const uint JOYCAPS_HASR = 0x0002;
        public const uint JOYCAPS_HASU = 0x0004;
        public const uint JOYCAPS_HASV = 0x0008;
        public const uint JOYCAPS_HASPOV = 0x0010;

        // Tamano en bytes de las structs
        private static readonly uint TamanoInfo = (uint)Marshal.SizeOf(typeof(JOYINFOEX));
        private static readonly uint TamanoCaps = (uint)Marshal.SizeOf(typeof(JOYCAPSA));

        [DllImport("winmm.dll", EntryPoint = "joyGetNumDevs")]
        public static extern uint joyGetNumDevs();

        [DllImport("winmm.dll", EntryPoint = "joyGetPosEx")]
        public static extern uint joyGetPosEx(uint uJoyID, ref JOYINFOEX pji);

        [DllImport("winmm.dll", EntryPoint = "joyGetDevCapsA", CharSet = CharSet.Ansi)]
        public static extern uint joyGetDevCaps(uint uJoyID, ref JOYCAPSA pjc, uint cbjc);

        /// <summary>
        /// Trata de leer un joystick por id. Devuelve false si el dispositivo
        /// no esta presente o no esta listo para leer.
        /// </summary>
        public static bool TryGetState(uint joyId, out JOYINFOEX state)
        {
            // dwSize must be set before the call, and JOY_RETURNALL asks for every axis, the
            // buttons and the hat in one read.
            state = new JOYINFOEX
            {
                dwSize = TamanoInfo,
                dwFlags = JOY_RETURNALL
            };
            try
            {
                // A nonzero code such as JOYERR_UNPLUGGED or JOYERR_PARMS means the fields in
                // state are not valid readings, so the result is just false.
                return joyGetPosEx(joyId, ref state) == 0;
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("RGNavigator", "WinMMJoystick.TryGetState", ex); return false; }
        }

        /// <summary>
        /// Estado del joystick tal como lo devuelve joyGetPosEx.
        /// </summary>
        public struct JOYINFOEX
        {
            /// <summary>
            /// Must equal the marshalled size of this struct; TryGetState fills it from TamanoInfo.
            /// </summary>
            public uint dwSize;
            public uint dwFlags;
            public uint dwXpos;
            public uint dwYpos;
            public uint dwZpos;
            public uint dwRpos;
            public uint dwUpos;
            public uint dwVpos;
            public uint dwButtons;
            public uint dwButtonNumber;
            public uint dwPOV;
            public uint dwReserved1;
            public uint dwReserved2;
        }

        /// <summary>
        /// Capabilidades del joystick. Rangos fisicos por eje para normalizar
        /// los valores crudos a [-1, +1].
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct JOYCAPSA
        {
            public ushort wMid;
            public ushort wPid;
            /// <summary>
            /// Fixed-length ANSI buffers match the A variant of the native struct, which is why the
            /// import uses joyGetDevCapsA with CharSet.Ansi.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szPname;
            public uint wXmin;
            public uint wXmax;
            public uint wYmin;
            public uint wYmax;
            public uint wZmin;
            public uint wZmax;
            public uint wNumButtons;
            public uint wPeriodMin;
            public uint wPeriodMax;
            public uint wRmin;
            public uint wRmax;
            public uint wUmin;
            public uint wUmax;
            public uint wVmin;
            public uint wVmax;
            public uint wCaps;
            public uint wMaxAxes;
            public uint wNumAxes;
            public uint wMaxButtons;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szRegKey;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szOEMVxD;
        }

        /// <summary>
        /// Lee las capabilidades del joystick. Devuelve false si el dispositivo
        /// no esta presente o no soporta lectura.
        /// </summary>
        public static bool TryGetCaps(uint joyId, out JOYCAPSA caps)
        {
            // Starts zeroed, so a failed read leaves every range empty; SegundoStick then treats
            // all axes as unusable and returns (0, 0).
            caps = default;
            try
            {
                return joyGetDevCaps(joyId, ref caps, TamanoCaps) == 0;
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("RGNavigator", "WinMMJoystick.TryGetCaps", ex); return false; }
        }

        /// <summary>
        /// Normalize: mapea el valor crudo (uint) al rango [-1, +1] usando
        /// los limites declarados en las caps. Clamps al rango valido.
        /// </summary>
        public static float Normalize(uint value, uint min, uint max)
        {
            // A missing or inverted range gives 0 rather than dividing by zero or flipping the
            // sign.
            if (max <= min) return 0f;
            float mid = (min + max) * 0.5f;
            float range = (max - min) * 0.5f;
            // value is promoted to float before subtracting, so readings below mid go negative
            // instead of wrapping. Example with min 0 and max 65535: mid and range are both
            // 32767.5, so 0 gives -1, 32768 gives about 0.000015 and 65535 gives +1.
            float n = (value - mid) / range;
            // Readings outside the declared limits are clamped, so callers never see a magnitude
            // above 1.
            if (n < -1f) n = -1f;
            if (n >  1f) n =  1f;
            return n;
        }

        /// <summary>
        /// Devuelve (panX, orbitY) del segundo stick normalizados
        /// [-1, +1] usando los rangos fisicos del dispositivo.
        /// </summary>
        public static (float panX, float orbitY) SegundoStick(in JOYINFOEX info, in JOYCAPSA caps)
        {
            // Aceptamos pares de ejes alternativos
            // para que el control funcione en cualquier joystick.
            bool zRef = (caps.wCaps & JOYCAPS_HASZ) != 0 && caps.wZmax > caps.wZmin;
            bool rRef = (caps.wCaps & JOYCAPS_HASR) != 0 && caps.wRmax > caps.wRmin;
            bool uRef = (caps.wCaps & JOYCAPS_HASU) != 0 && caps.wUmax > caps.wUmin;
            bool vRef = (caps.wCaps & JOYCAPS_HASV) != 0 && caps.wVmax > caps.wVmin;

            // Prioridad: Z (pan X) + R (orbit Y). Si no hay R, probamos U o V.
            if (zRef && rRef)
                return (Normalize(info.dwZpos, caps.wZmin, caps.wZmax),
                        -Normalize(info.dwRpos, caps.wRmin, caps.wRmax));
            if (uRef && rRef)
                return (Normalize(info.dwUpos, caps.wUmin, caps.wUmax),
                        -Normalize(info.dwRpos, caps.wRmin, caps.wRmax));
            if (uRef && vRef)
                return (Normalize(info.dwUpos, caps.wUmin, caps.wUmax),
                        -Normalize(info.dwVpos, caps.wVmin, caps.wVmax));
            // With only Z available the device still pans horizontally but gives no orbit.
            if (zRef)
                return (Normalize(info.dwZpos, caps.wZmin, caps.wZmax), 0f);
            // No usable axis was found, so both outputs stay at rest.
            return (0f, 0f);
        }
    }
}
