/*
 * Decides whether a licence check result calls for a one-time expiry popup. If it does, it builds
 * the popup's title, message and renew link and passes them to ToastNotifier.Show on the WPF UI
 * thread. ShowWarning gets the time left from GetMinutesLeft and chooses between a final and an
 * ordinary warning. It stores the texts in a LicenseWarningState, whose ShowToast runs through
 * RunOnUiThread; the popup's action calls OpenRenew, which opens the URL through the shell. Two
 * static flags allow at most one ordinary and one final warning per process, and IsExpired is a
 * separate test on the same result type.
 */
namespace Licensing;

public static class LicenseWarnings
{
	/// <summary>
	/// Carries one call's texts, URL and result into ShowToast, which may run later on the
	/// dispatcher thread.
	/// </summary>
	private sealed class LicenseWarningState
	{
		public string title;

		public string msg;

		public string renewUrl;

		public global::Evvilin.Core.Services.Models.CheckResult status;

		public bool esFinal;

		public global::System.Action OpenRenewAction;

		public LicenseWarningState()
		{
		}

		internal void ShowToast()
		{
			// OpenRenewAction is created on first use and then reused. A final warning uses the
			// Danger style and stays 20 seconds; any other warning uses Warning and stays 14. Demo
			// and paid licences get different action texts.
			ToastNotifier.Show(title, msg, OpenRenewAction ?? (OpenRenewAction = new global::System.Action(OpenRenew)), status.IsDemo ? global::App.Text.StringTable.StringAt1098() : global::App.Text.StringTable.StringAt1097(), esFinal ? ToastNotifier.ToastKind.Danger : ToastNotifier.ToastKind.Warning, esFinal ? 20 : 14);
		}

		internal void OpenRenew()
		{
			LicenseWarnings.OpenUrl(renewUrl);
		}
	}

	public const int WarnDays = 7;

	public const int WarnDemoMinutes = 60;

	public const int FinalDemoMinutes = 15;

	/// <summary>
	/// Set whenever any popup is shown, so later ordinary warnings are skipped; a final warning can
	/// still follow.
	/// </summary>
	private static bool _warnedThisSession;

	/// <summary>
	/// Set the first time the final window is reached and never cleared, so the final popup appears
	/// at most once per process.
	/// </summary>
	private static bool _warnedFinalHour;

	public static void ShowWarning(global::Evvilin.Core.Services.Models.CheckResult result)
	{
		LicenseWarningState state = new LicenseWarningState();
		state.status = result;
		// A null or invalid result shows nothing and leaves both flags untouched.
		if (state.status == null || !state.status.Valid)
		{
			return;
		}
		int minutesLeft = GetMinutesLeft(state.status);
		// Whole hours by integer division, so 125 minutes gives 2; -1 carries through when the end
		// is past or unknown.
		int hoursLeft = ((minutesLeft >= 0) ? (minutesLeft / 60) : (-1));
		// The final window is the last 60 minutes for a paid licence and the last 15 for a demo;
		// minutesLeft of -1 never counts as final.
		state.esFinal = minutesLeft >= 0 && minutesLeft <= ((!state.status.IsDemo) ? 60 : 15);
		if (state.esFinal)
		{
			if (_warnedFinalHour)
			{
				return;
			}
			_warnedFinalHour = true;
		}
		else if (_warnedThisSession)
		{
			return;
		}
		int daysLeft = state.status.DaysLeft;
		bool demoEnding = state.status.IsDemo && minutesLeft >= 0 && minutesLeft <= 60;
		// Ordinary paid licences warn only with 0 to 7 days left. Returning here leaves
		// _warnedThisSession clear, so a later call can still warn.
		if (!demoEnding && !state.esFinal && (daysLeft < 0 || daysLeft > 7))
		{
			return;
		}
		_warnedThisSession = true;
		// Short-term warnings format the local end time with one table pattern and others with
		// another. A missing EndDate uses a fixed table string instead.
		string endText = ((!state.status.EndDate.HasValue) ? global::App.Text.StringTable.StringAt457() : state.status.EndDate.Value.ToLocalTime().ToString((demoEnding || state.esFinal) ? global::App.Text.StringTable.StringAt459() : global::App.Text.StringTable.StringAt458()));
		if (state.esFinal)
		{
			state.title = (state.status.IsDemo ? string.Format(global::App.Text.StringTable.StringAt461(), 15) : global::App.Text.StringTable.StringAt460());
		}
		else if (demoEnding)
		{
			// For example, a demo with 125 minutes left gets the hours pattern with 2, and with 40
			// minutes it gets the minutes pattern with 40.
			state.title = ((hoursLeft >= 1) ? string.Format(global::App.Text.StringTable.StringAt463(), hoursLeft, (hoursLeft == 1) ? global::App.Text.StringTable.GetString170() : global::App.Text.StringTable.StringAt453()) : string.Format(global::App.Text.StringTable.StringAt462(), minutesLeft));
		}
		else if (daysLeft <= 0)
		{
			// Only a daysLeft of 0 lands here, because negative values returned earlier.
			state.title = global::App.Text.StringTable.StringAt464();
		}
		else if (daysLeft == 1)
		{
			state.title = global::App.Text.StringTable.StringAt465();
		}
		else
		{
			state.title = string.Format(global::App.Text.StringTable.StringAt466(), daysLeft);
		}
		state.msg = (state.esFinal ? (global::App.Text.StringTable.StringAt469() + endText + global::App.Text.StringTable.StringAt470()) : (global::App.Text.StringTable.StringAt467() + endText + global::App.Text.StringTable.StringAt468()));
		// A blank UpgradeUrl falls back to a fixed renew address from the string table.
		state.renewUrl = (string.IsNullOrWhiteSpace(state.status.UpgradeUrl) ? global::App.Text.StringTable.GetString244() : state.status.UpgradeUrl);
		RunOnUiThread(new global::System.Action(state.ShowToast));
	}

	private static int GetMinutesLeft(global::Evvilin.Core.Services.Models.CheckResult result)
	{
		if (result.EndDate.HasValue)
		{
			// The cast truncates toward zero, so 59.9 minutes counts as 59; an end already passed
			// gives -1.
			double totalMinutes = (result.EndDate.Value.ToUniversalTime() - global::System.DateTime.UtcNow).TotalMinutes;
			return (!(totalMinutes < 0.0)) ? ((int)totalMinutes) : (-1);
		}
		// Without an end date the demo hour count is used: 3 hours gives 180, and zero or negative
		// gives -1.
		return (result.DemoHoursLeft <= 0) ? (-1) : (result.DemoHoursLeft * 60);
	}

	public static bool IsExpired(global::Evvilin.Core.Services.Models.CheckResult result)
	{
		if (result == null)
		{
			return false;
		}
		// Expired when LicenseExpired is set, or when a result that is not valid, not awaiting
		// auth and not new has an end date before now. A null result counts as not expired.
		if (!result.LicenseExpired && (result.Valid || result.NeedsAuth || result.IsNew || !result.EndDate.HasValue || !(result.EndDate.Value < global::System.DateTime.UtcNow)))
		{
			return false;
		}
		return true;
	}

	private static void OpenUrl(string url)
	{
		try
		{
			if (!string.IsNullOrWhiteSpace(url))
			{
				// Shell execution hands the URL to the system's default handler. A blank URL does
				// nothing, and a failure is only logged.
				global::System.Diagnostics.Process.Start(new global::System.Diagnostics.ProcessStartInfo(url)
				{
					UseShellExecute = true
				});
			}
		}
		catch (global::System.Exception ex)
		{
			global::Licensing.Logger.LogInfo(global::App.Text.StringTable.StringAt471(), global::App.Text.StringTable.StringAt472() + ex.Message);
		}
	}

	private static void RunOnUiThread(global::System.Action action)
	{
		try
		{
			global::System.Windows.Application current = global::System.Windows.Application.Current;
			// WPF windows must be created on the dispatcher thread, and Invoke blocks until the
			// toast is built. When there is no Application, or the caller is already on its
			// thread, the action runs inline.
			if (current?.Dispatcher != null && !current.Dispatcher.CheckAccess())
			{
				current.Dispatcher.Invoke(action);
			}
			else
			{
				action();
			}
		}
		catch (global::System.Exception ex)
		{
			global::Licensing.Logger.LogInfo(global::App.Text.StringTable.StringAt471(), global::App.Text.StringTable.StringAt473() + ex.Message);
		}
	}
}
