/*
 * Renewal reminder after a refused licence check: shown once until the user's licence is valid
 * again (ClearPostponeFlag), through the same toast the expiry warnings use.
 */
using System;

namespace Licensing
{
    internal static class UpdateReminder
    {
        private static bool _postponed;

        internal static void ClearPostponeFlag() => _postponed = false;

        internal static void ShowRenewalReminder(bool isDemo, DateTime? endDate, bool expired)
        {
            if (_postponed || !(expired || endDate.HasValue)) return;
            _postponed = true;
            string title = !expired ? "Licencia no activa" : isDemo ? "Demo finalizada" : "Licencia vencida";
            string msg = endDate.HasValue ? "Fecha de fin: " + endDate.Value.ToLocalTime().ToString("d") : "";
            ShowToast(title, msg);
        }

        // Kept apart so that only a reminder actually shown loads the WPF toast.
        private static void ShowToast(string title, string msg) => ToastNotifier.Show(title, msg);
    }
}
