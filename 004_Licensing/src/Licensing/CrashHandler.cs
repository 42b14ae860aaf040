/*
 * Hooks the UI dispatcher, unobserved-task and app-domain exception events, and sends each
 * qualifying exception to a crash report in the log and to the optional OnCrash listener. Only
 * exceptions whose text contains the fixed application name qualify. Other exceptions pass through
 * untouched, except that unobserved task exceptions are always marked observed. Only the
 * dispatcher path marks the exception handled and may show a warning dialog, rate-limited by a
 * shared timestamp. Install runs once, on the thread whose dispatcher should be watched, before
 * any crash can be caught.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Licensing
{
    public static class CrashHandler
    {
        private static string _product = "Evvilin";
        /// <summary>
        /// MinValue makes the first eligible crash always show a dialog.
        /// </summary>
        private static DateTime _lastDialog = DateTime.MinValue;
        private static bool _installed;

        /// <summary>
        /// Receives the exception type name and a tag naming the handler that fired; if the
        /// listener throws, that is logged and handling carries on.
        /// </summary>
        public static Action<string, string> OnCrash { get; set; }

        /// <summary>
        /// Each needle is searched for in the exception text, and DetectarModulo picks the module
        /// whose needle appears first.
        /// </summary>
        static readonly (string Needle, string Module)[] Complementos = new[]
        {
            ("ManagerCloudflared", "Cloudflared"),
            ("BoletasWorker.dll", "BoletasWorker"),
            ("Evvilin.", "Evvilin"),
        };

        private static string DetectarModulo(Exception ex)
        {
            try
            {
                string st = ex.ToString();
                // The needle with the lowest index wins. Example: needles found at 40 and 10
                // select the module paired with the one at 10; with no match the default below is
                // kept.
                int bestIdx = int.MaxValue;
                string bestModule = "Evvilin";
                foreach (var pair in Complementos)
                {
                    int idx = st.IndexOf(pair.Needle, StringComparison.Ordinal);
                    if (idx >= 0 && idx < bestIdx)
                    {
                        bestIdx = idx;
                        bestModule = pair.Module;
                    }
                }
                return bestModule;
            }
            catch { return "Evvilin"; }
        }

        public static void Install(string productName)
        {
            // Repeated calls are ignored, so handlers are never subscribed twice; the flag is set
            // before subscribing, so a failed subscription is not retried.
            if (_installed) return;
            _installed = true;
            _product = productName ?? "Evvilin";

            try
            {
                // CurrentDispatcher is the calling thread's dispatcher, so only that thread's
                // unhandled exceptions reach OnDispatcher.
                Dispatcher.CurrentDispatcher.UnhandledException += OnDispatcher;
            }
            catch (Exception ex) { Logger.LogThrottled("CrashHandlers", "Install", ex); }

            // Each subscription has its own try block, so one failure doesn't prevent the others.
            try
            {
                TaskScheduler.UnobservedTaskException += OnTask;
            }
            catch (Exception ex) { Logger.LogThrottled("CrashHandlers", "Install", ex); }

            try
            {
                AppDomain.CurrentDomain.UnhandledException += OnDomain;
            }
            catch (Exception ex) { Logger.LogThrottled("CrashHandlers", "Install", ex); }

            Logger.LogWarning("CrashHandlers", "instalados product=" + _product);
        }

        private static bool AppEsElOrigen(Exception ex)
        {
            // Matches the fixed name, not the product passed to Install, ignoring case; a null
            // exception never counts as the app's.
            try { return ex != null && ex.ToString().IndexOf("Evvilin", StringComparison.OrdinalIgnoreCase) >= 0; }
            catch { return false; }
        }

        private static void OnDispatcher(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                // An exception another subscriber already handled is left alone, and one not from
                // the app keeps Handled false, so the dispatcher's default behaviour applies.
                if (e.Handled) return;
                if (!AppEsElOrigen(e.Exception)) return;
                string modulo = DetectarModulo(e.Exception);
                Logger.LogCrashReport(modulo, e.Exception, "Evvilin_UnhandledException");
                try { OnCrash?.Invoke(e.Exception.GetType().Name, "Evvilin_UnhandledException"); } catch (Exception ex) { Logger.LogThrottled("CrashHandlers", "OnDispatcher", ex); }
                // Setting Handled stops the dispatcher from treating the exception as fatal; it
                // comes after logging and the listener, so both run even if the dialog fails.
                e.Handled = true;
                ShowCrashIfEligible(e.Exception, modulo);
            }
            catch (Exception ex) { Logger.LogThrottled("CrashHandlers", "OnDispatcher", ex); }
        }

        private static void OnTask(object sender, UnobservedTaskExceptionEventArgs e)
        {
            try
            {
                // Flatten unwraps nested aggregates and InnerException takes the first inner
                // exception; when there is none, the aggregate itself is reported.
                var ex = e.Exception?.Flatten().InnerException ?? e.Exception;
                // Exceptions not from the app are still marked observed before returning.
                if (!AppEsElOrigen(ex)) { e.SetObserved(); return; }
                // Task and domain reports use the product name as the module instead of
                // DetectarModulo.
                Logger.LogCrashReport(_product, ex, "Evvilin_UnobservedTask");
                try { OnCrash?.Invoke(ex?.GetType().Name ?? "?", "Evvilin_UnobservedTask"); } catch (Exception err) { Logger.LogThrottled("CrashHandlers", "OnTask", err); }
                e.SetObserved();
            }
            catch (Exception err) { Logger.LogThrottled("CrashHandlers", "OnTask", err); }
        }

        private static void OnDomain(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // ExceptionObject need not be an Exception; in that case ex is null and
                // AppEsElOrigen rejects it.
                var ex = e.ExceptionObject as Exception;
                if (!AppEsElOrigen(ex)) return;
                // IsTerminating is recorded in the method field. No dialog is shown, and nothing
                // here marks the exception handled.
                Logger.LogCrashReport(_product, ex, "Evvilin_DomainUnhandled" +
                    " | IsTerminating=" + e.IsTerminating + " |");
                try { OnCrash?.Invoke(ex?.GetType().Name ?? "?", "Evvilin_DomainUnhandled"); } catch (Exception err) { Logger.LogThrottled("CrashHandlers", "OnDomain", err); }
            }
            catch (Exception err) { Logger.LogThrottled("CrashHandlers", "OnDomain", err); }
        }

        private static void ShowCrashIfEligible(Exception ex, string modulo)
        {
            try
            {
                // Example: after a dialog at 10:00:00, a crash at 10:01:30 is skipped and one at
                // 10:02:00 is shown. The stamp is set before the modal box opens, so crashes while
                // it is open add no further boxes.
                if ((DateTime.Now - _lastDialog).TotalMinutes < 2) return;
                _lastDialog = DateTime.Now;

                // Newlines in the message are replaced with spaces so it stays on one line; the
                // caption is the detected module, and the log path tells the user where details
                // are.
                MessageBox.Show(
                    "Evvilin encontro un error inesperado.\n\nTipo: " +
                    ex.GetType().Name +
                    "\nMensaje: " + ex.Message.Replace("\n", " ") +
                    "\n\nLog: " + Logger.CurrentLogFile + "\n",
                    modulo, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception err) { Logger.LogThrottled("CrashHandlers", "ShowCrashIfEligible", err); }
        }
    }
}
