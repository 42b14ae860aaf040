using System;
using App.Resources;

namespace Evvilin.Structural
{
    /// <summary>
    /// Reports whether the service is active, using the status check wired in by the host.
    /// Configure before first use.
    /// </summary>
    public static class LicenseGate
    {
        private static Func<bool> _isActive;
        private static Action _showPortal;

        public static void Configure(Func<bool> isActive, Action showPortal)
        {
            _isActive = isActive ?? throw new ArgumentNullException(ResourceStrings.GetString2());
            _showPortal = showPortal ?? throw new ArgumentNullException(ResourceStrings.GetString3());
        }

        public static bool IsServiceActive => Gate();

        public static void ShowServicePortal() => _showPortal?.Invoke();

        private static bool Gate()
        {
            try
            {
                if (global::Core.AssemblyIntegrityChecker.IsTampered()) return false;     // signed-file tamper check
                return _isActive?.Invoke() ?? false;
            }
            catch { return false; }
        }
    }
}
