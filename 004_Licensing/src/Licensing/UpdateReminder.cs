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
            string title = isDemo ? "Demo finalizada" : "Licencia vencida";
            string msg = endDate.HasValue ? "Venció el " + endDate.Value.ToLocalTime().ToString("d") + "." : "";
            ToastNotifier.Show(title, msg);
        }
    }
}
