namespace Diagnostics2
{
    /// <summary>
    /// Set while LicenseWatcher has seen the licence revoked and not yet reactivated; the suite's
    /// gate refuses while it is set.
    /// </summary>
    public static class ServiceSuspension
    {
        private static volatile bool _active;

        public static bool IsActive() => _active;

        internal static void Set(bool active) => _active = active;
    }
}
