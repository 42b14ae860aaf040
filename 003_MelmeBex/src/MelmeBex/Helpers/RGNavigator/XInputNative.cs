/*
 * Reads game controllers through whichever XInput DLL is installed. The first call that needs it
 * runs Resolve, which probes xinput1_4, then xinput1_3, then xinput9_1_0 and caches the first one
 * that loads. TryGetState and TrySetVibration both dispatch through that cached choice and turn
 * any failure into false. The structs and button masks mirror the native XInput layout.
 */
using System;
using System.Runtime.InteropServices;

namespace MelmeBex.Helpers.RGNavigator
{
    /// <summary>
    /// P/Invoke directo a XInput (xinput1_4, xinput1_3 o xinput9_1_0).
    /// </summary>
    internal static class XInputNative
    {
        public const int MAX_CONTROLLERS = 4;
        public const int ERROR_SUCCESS = 0x0000;

        private enum DllVariant { None, V14, V13, V910 }
        /// <summary>
        /// Shared across threads. None means no DLL has been found yet, so Resolve keeps probing
        /// until one loads.
        /// </summary>
        private static DllVariant _resolved = DllVariant.None;
        private static readonly object _resolveLock = new object();

        [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
        private static extern int XInputGetState14(uint dwUserIndex, out XINPUT_STATE pState);

        [DllImport("xinput1_3.dll", EntryPoint = "XInputGetState")]
        private static extern int XInputGetState13(uint dwUserIndex, out XINPUT_STATE pState);

        [DllImport("xinput9_1_0.dll", EntryPoint = "XInputGetState")]
        private static extern int XInputGetState9(uint dwUserIndex, out XINPUT_STATE pState);

        [DllImport("xinput1_4.dll", EntryPoint = "XInputSetState")]
        private static extern int XInputSetState14(uint dwUserIndex, ref XINPUT_VIBRATION pVibration);

        [StructLayout(LayoutKind.Sequential)]
        public struct XINPUT_GAMEPAD
        {
            public ushort wButtons;
            public byte bLeftTrigger;
            public byte bRightTrigger;
            public short sThumbLX;
            public short sThumbLY;
            public short sThumbRX;
            public short sThumbRY;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct XINPUT_STATE
        {
            public uint dwPacketNumber;
            public XINPUT_GAMEPAD Gamepad;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct XINPUT_VIBRATION
        {
            public ushort wLeftMotorSpeed;
            public ushort wRightMotorSpeed;
        }

        // Button bit masks
        public const ushort XINPUT_GAMEPAD_DPAD_UP        = 0x0001;
        public const ushort XINPUT_GAMEPAD_DPAD_DOWN      = 0x0002;
        public const ushort XINPUT_GAMEPAD_DPAD_LEFT      = 0x0004;
        public const ushort XINPUT_GAMEPAD_DPAD_RIGHT     = 0x0008;
        public const ushort XINPUT_GAMEPAD_START          = 0x0010;
        public const ushort XINPUT_GAMEPAD_BACK           = 0x0020;
        public const ushort XINPUT_GAMEPAD_LEFT_THUMB     = 0x0040;
        public const ushort XINPUT_GAMEPAD_RIGHT_THUMB    = 0x0080;
        public const ushort XINPUT_GAMEPAD_LEFT_SHOULDER  = 0x0100;
        public const ushort XINPUT_GAMEPAD_RIGHT_SHOULDER = 0x0200;
        public const ushort XINPUT_GAMEPAD_A              = 0x1000;
        public const ushort XINPUT_GAMEPAD_B              = 0x2000;
        public const ushort XINPUT_GAMEPAD_X              = 0x4000;
        public const ushort XINPUT_GAMEPAD_Y              = 0x8000;

        /// <summary>
        /// Stick readings are signed and run from -32768 up to STICK_MAX; trigger readings run from
        /// 0 to TRIGGER_MAX.
        /// </summary>
        public const short STICK_MAX = 32767;
        public const byte  TRIGGER_MAX = 255;

        private static DllVariant Resolve()
        {
            // Double-checked: once resolved, the unlocked read is the fast path, and the second
            // check under the lock stops two threads from both probing.
            if (_resolved != DllVariant.None) return _resolved;
            lock (_resolveLock)
            {
                if (_resolved != DllVariant.None) return _resolved;
                XInputNative.XINPUT_STATE st;
                // Each probe reads controller 0 only to learn whether the DLL and entry point
                // load. The return code is ignored, since a disconnected controller still proves
                // the DLL works, while a missing DLL throws and is logged before the next one is
                // tried.
                try { XInputGetState14(0, out st); _resolved = DllVariant.V14; return _resolved; } catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("RGNavigator", "XInputNative.Resolve", ex); }
                try { XInputGetState13(0, out st); _resolved = DllVariant.V13; return _resolved; } catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("RGNavigator", "XInputNative.Resolve", ex); }
                try { XInputGetState9(0, out st); _resolved = DllVariant.V910; return _resolved; } catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("RGNavigator", "XInputNative.Resolve", ex); }
                // If none load, the result stays None and the next call repeats all three probes
                // and their log entries.
                _resolved = DllVariant.None;
                return _resolved;
            }
        }

        public static bool TryGetState(uint userIndex, out XINPUT_STATE state)
        {
            // state starts zeroed, so a failed read leaves no stale data.
            state = default;
            int result;
            switch (Resolve())
            {
                case DllVariant.V14: try { result = XInputGetState14(userIndex, out state); } catch { return false; } break;
                case DllVariant.V13: try { result = XInputGetState13(userIndex, out state); } catch { return false; } break;
                case DllVariant.V910: try { result = XInputGetState9(userIndex, out state); } catch { return false; } break;
                default: return false;
            }
            // Any code other than ERROR_SUCCESS, including an empty controller slot, means state
            // is not a valid reading.
            return result == ERROR_SUCCESS;
        }

        public static bool TrySetVibration(uint userIndex, ushort leftMotor, ushort rightMotor)
        {
            XINPUT_VIBRATION vib = new XINPUT_VIBRATION { wLeftMotorSpeed = leftMotor, wRightMotorSpeed = rightMotor };
            try
            {
                switch (Resolve())
                {
                    // Only xinput1_4 has an imported XInputSetState, so vibration returns false
                    // when an older DLL was resolved, even though reading still works.
                    case DllVariant.V14: return XInputSetState14(userIndex, ref vib) == ERROR_SUCCESS;
                    default: return false;
                }
            }
            catch { return false; }
        }
    }
}
