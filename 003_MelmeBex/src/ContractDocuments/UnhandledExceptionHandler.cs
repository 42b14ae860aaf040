/*
 * Hooks the WPF dispatcher, unobserved-task and AppDomain unhandled-exception events and logs
 * every error they report. Only dispatcher errors traced to the add-in are marked handled; all
 * others keep their normal outcome. Install must run before any handler can fire. Each handler
 * wraps its body in an empty catch, so a failure while logging never escapes an exception path.
 */
#pragma warning disable ENC0045, EPS06, ENC0020

using System;
using System.Threading.Tasks;
using System.Windows.Threading;
using App.Resources;

namespace ContractDocuments;

internal static class UnhandledExceptionHandler
{
    private static bool _instalada;

    internal static void Install(Dispatcher dispatcher)
    {
        // Guard against repeated calls, which would subscribe the handlers again and log every
        // error twice.
        if (_instalada)
            return;
        _instalada = true;
        try
        {
            if (dispatcher != null)
                dispatcher.UnhandledException += OnDispatcherUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
            AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
        }
        catch (Exception ex)
        {
            // Cleared so that a later Install call can try again.
            _instalada = false;
            Diagnostics2.ErrorLogger.LogMessage(StringTable.DecodedString208(), StringTable.GetCachedString4144() + ex.Message);
        }
    }

    private static void OnDispatcherUnhandledException(object remitente, DispatcherUnhandledExceptionEventArgs e)
    {
        try
        {
            Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString208(), StringTable.GetCachedString4145(), e.Exception);
            // Errors not recognised by IsOwnException are logged but left unhandled, so the host
            // processes them as usual.
            if (!IsOwnException(e.Exception))
                return;
            e.Handled = true;
        }
        catch
        {
        }
    }

    private static void OnDomainUnhandledException(object remitente, UnhandledExceptionEventArgs e)
    {
        try
        {
            // ExceptionObject may be null or not an Exception at all, so it is wrapped to give the
            // logger a real Exception every time.
            Exception ex = e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject?.ToString() ?? StringTable.GetCachedString4147());
            Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString208(), string.Format(StringTable.GetCachedString4146(), (object)e.IsTerminating), ex);
        }
        catch
        {
        }
    }

    private static void OnUnobservedTaskException(object remitente, UnobservedTaskExceptionEventArgs e)
    {
        try
        {
            Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString208(), StringTable.GetCachedString4148(), e.Exception);
            // Marks the task exception as observed after logging, so the runtime does not treat it
            // as unobserved.
            e.SetObserved();
        }
        catch
        {
        }
    }

    private static bool IsOwnException(Exception ex)
    {
        // Walks the exception and each InnerException in turn. It returns true at the first level
        // whose Source starts with the string-table prefix, or whose StackTrace contains it.
        // Reading these properties can throw, so a level that throws is skipped and the walk goes
        // on.
        for (Exception exception = ex; exception != null; exception = exception.InnerException)
        {
            try
            {
                string source = exception.Source;
                if (source != null && source.StartsWith(StringTable.DecodedString202(), StringComparison.Ordinal))
                    return true;
                string stackTrace = exception.StackTrace;
                if (stackTrace != null && stackTrace.IndexOf(StringTable.DecodedString202(), StringComparison.Ordinal) >= 0)
                    return true;
            }
            catch
            {
            }
        }
        return false;
    }
}
