using Evvilin.Core.Services.Models;
using Licensing;

namespace Diagnostics2
{
    /// <summary>Tells the user the licence state a watcher found, with the check's own message.</summary>
    public static class LicenseStatusNotifier
    {
        public static void Notify(CheckResult status)
        {
            if (status == null || string.IsNullOrWhiteSpace(status.Msg)) return;
            if (status.Valid) Toast.ShowSuccess(status.Msg);
            else Toast.ShowWarning(status.Msg);
        }
    }
}
