/*
 * Describes one frame of camera input: look and move deltas plus one-shot requests. IsEmpty lets a
 * frame that asks for nothing be recognised.
 */
using System;

namespace MelmeBex.Helpers.RGNavigator
{
    /// <summary>
    /// Single-frame camera intent.
    /// </summary>
    public sealed class CameraIntent
    {
        /// <summary>Yaw delta in degrees.</summary>
        public double LookYawDeg { get; set; }

        /// <summary>Pitch delta in degrees.</summary>
        public double LookPitchDeg { get; set; }

        /// <summary>Forward delta.</summary>
        public double MoveForward { get; set; }

        /// <summary>Right delta.</summary>
        public double MoveRight { get; set; }

        /// <summary>Up delta.</summary>
        public double MoveUp { get; set; }

        /// <summary>Eye-height delta.</summary>
        public double EyeHeightDelta { get; set; }

        /// <summary>Reset camera request.</summary>
        public bool RequestReset { get; set; }

        /// <summary>Capture current viewpoint request.</summary>
        public bool RequestCaptureViewpoint { get; set; }

        /// <summary>X-Ray toggle request.</summary>
        public bool RequestXrayToggle { get; set; }

        /// <summary>Mode toggle request.</summary>
        public bool RequestModeToggle { get; set; }

        /// <summary>
        /// True only when every delta is within its tolerance of zero and no request flag is set.
        /// The eye-height delta uses the tighter 1e-6 bound, while the others use 0.0001. For
        /// example, a MoveForward of 0.00005 alone still counts as empty, but an EyeHeightDelta of
        /// 0.00005 does not.
        /// </summary>
        public bool IsEmpty =>
            Math.Abs(LookYawDeg)    < 0.0001 &&
            Math.Abs(LookPitchDeg)  < 0.0001 &&
            Math.Abs(MoveForward)   < 0.0001 &&
            Math.Abs(MoveRight)     < 0.0001 &&
            Math.Abs(MoveUp)        < 0.0001 &&
            Math.Abs(EyeHeightDelta)< 1e-6 &&
            !RequestReset &&
            !RequestCaptureViewpoint &&
            !RequestXrayToggle &&
            !RequestModeToggle;
    }
}
