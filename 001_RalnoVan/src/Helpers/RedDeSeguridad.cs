/*
 * Hooks three process-wide exception events so that interface failures end up in the log instead
 * of going unnoticed. Instalar runs once per process thanks to the _instalada flag. It attaches
 * AlEscaparse to the given dispatcher, AlPerderse to unobserved task exceptions and
 * AlMatarElProceso to the application domain. AlEscaparse logs every dispatcher exception but
 * marks it handled only when EsNuestra traces it to this code. AlPerderse logs task exceptions and
 * marks them observed, and AlMatarElProceso logs the error and closes the log. Every handler
 * swallows its own exceptions, so the net never raises.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace RalnoVan.Helpers
{
    /// <summary>
    /// Red de seguridad de la interfaz.
    ///
    /// WPF no deja escapar una excepción que ocurre en su hilo: corta el ciclo de
    /// eventos y hunde el proceso entero. Quien cae ahí es Revit. Para el ingeniero
    /// eso no es un aviso, es perder lo último que estaba haciendo y, a veces, el
    /// documento dañado y tener que reiniciar.
    ///
    /// Estos tres ganchos convierten una caída inevitable en un aviso legible y en
    /// una línea en el log, que es lo que hace falta para averiguar qué pasó.
    /// </summary>
    internal static class RedDeSeguridad
    {
        /// <summary>
        /// Shared by every caller. It is set before hooking, so a second call returns at once, and
        /// it is cleared again only if hooking throws.
        /// </summary>
        private static bool _instalada;

        internal static void Instalar(Dispatcher despachador)
        {
            if (_instalada)
            {
                return;
            }

            _instalada = true;

            try
            {
                // A null dispatcher still installs the task and domain hooks; only the interface
                // hook is skipped.
                if (despachador != null)
                {
                    despachador.UnhandledException += AlEscaparse;
                }

                // Tareas (async/await) que nadie observó: son los errores que antes
                // se tragaban en silencio y aparecían como un comportamiento fantasma.
                TaskScheduler.UnobservedTaskException += AlPerderse;

                // This event cannot stop the exception, only record it.
                AppDomain.CurrentDomain.UnhandledException += AlMatarElProceso;
            }
            catch (Exception ex)
            {
                // Lets a later call to Instalar try again.
                _instalada = false;
                Log.Warn("No se pudo instalar la red de seguridad: " + ex.Message);
            }
        }

        private static void AlEscaparse(object remitente, DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                // Logged before the ownership test, so exceptions from other components are
                // recorded too, even though they keep propagating.
                Log.Error("Excepcion sin atrapar en la interfaz", e.Exception);

                // Sólo marcamos como atendidas las nuestras. Una excepción que no
                // es nuestra sigue su curso.
                if (EsNuestra(e.Exception))
                {
                    // Setting Handled keeps WPF from tearing down the dispatcher. For foreign
                    // exceptions it stays false and the default behaviour goes on.
                    e.Handled = true;
                }
            }
            catch
            {
                // La red no debe tirarse a sí misma.
            }
        }

        private static void AlMatarElProceso(object remitente, UnhandledExceptionEventArgs e)
        {
            try
            {
                // ExceptionObject is typed as object and need not be an Exception. Otherwise its
                // text is wrapped in a new Exception for the log, or a fixed fallback is used when
                // even that is null.
                var exception = e.ExceptionObject as Exception;

                Log.Error(
                    $"Excepcion mortal (terminando={e.IsTerminating})",
                    exception ?? new Exception(e.ExceptionObject?.ToString() ?? "desconocida"));

                // Flushed here because the process may be ending, as IsTerminating reports.
                Log.CloseAndFlush();
            }
            catch
            {
                // Ya vamos a morir; que no estorbe la muerte.
            }
        }

        private static void AlPerderse(object remitente, UnobservedTaskExceptionEventArgs e)
        {
            try
            {
                Log.Error("Excepcion en tarea de fondo sin observar", e.Exception);
                // SetObserved keeps the runtime from escalating the exception under its
                // unobserved-task policy; the error itself is already in the log.
                e.SetObserved();
            }
            catch
            {
            }
        }

        /// <summary>
        /// ¿La excepción salió de nuestro código o de un componente ajeno?
        ///
        /// El DLL se cuelga dentro de Revit. Si una excepción que no es nuestra
        /// escapa hasta el despachador y nosotros la damos por manejada, Revit se
        /// queda pensando que no pasó nada. Y el siguiente error aparece después, ya
        /// desconectado de su causa. Por eso sólo se atienden las que vienen de
        /// nuestro código, por su origen o por su traza.
        /// </summary>
        private static bool EsNuestra(Exception ex)
        {
            // Walks the whole InnerException chain, so a foreign wrapper around an exception
            // raised by this code still counts as ours. For example, a wrapper whose inner
            // exception carries the prefix returns true on the second pass.
            for (Exception actual = ex; actual != null; actual = actual.InnerException)
            {
                try
                {
                    string origen = actual.Source;
                    // Source gets an ordinal, case-sensitive prefix test. StackTrace is searched
                    // anywhere, since the matching frame may be deep in the trace.
                    if (origen != null && origen.StartsWith("Evvilin", StringComparison.Ordinal))
                    {
                        return true;
                    }

                    string traza = actual.StackTrace;
                    if (traza != null && traza.IndexOf("Evvilin", StringComparison.Ordinal) >= 0)
                    {
                        return true;
                    }
                }
                catch
                {
                    // Leer Source o StackTrace de una excepción ajena puede tirar.
                }
            }

            // Also reached for a null exception, so an exception with no recognisable origin is
            // left unhandled.
            return false;
        }
    }
}
