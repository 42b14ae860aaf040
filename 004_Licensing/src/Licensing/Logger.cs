/*
 * Appends timestamped, level-tagged lines to a per-day file under the local application data
 * folder, and every public entry point ends in Write. Write builds the line outside the lock.
 * Then, under a single lock, it creates the folder, runs the week-old cleanup once per process and
 * appends the line. The throttled variants share one in-memory counter map keyed by module,
 * message and exception type, so repeats are dropped before they reach Write. Every failure is
 * swallowed, so logging calls never throw to their callers.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;

namespace Licensing
{
    public static class Logger
    {
        private static readonly object _lock = new object();

        /// <summary>
        /// Rooted in the per-user local application data folder; Write creates the folder on
        /// demand, so callers never need to.
        /// </summary>
        public static string LogDir { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Evvilin", "logs");

        // Archivo unico por dia: ER_YYYYMMDD.txt
        public static string CurrentLogFile => Path.Combine(LogDir, "ER_" + DateTime.Now.ToString("yyyyMMdd") + ".txt");

        // Contador de ocurrencias en memoria (reset cada sesion)
        private static readonly ConcurrentDictionary<string, int> _mudos = new ConcurrentDictionary<string, int>();

        public static void LogError(string module, string msg) => Write("ERROR", module, msg, null);
        public static void LogWarning(string module, string msg) => Write("WARN", module, msg, null);
        public static void LogInfo(string module, string msg) => Write("INFO", module, msg, null);
        /// <summary>
        /// A two-argument call binds to the overload above, because C# prefers the candidate that
        /// omits no optional parameters; this one is reached only when an exception argument is
        /// passed.
        /// </summary>
        public static void LogError(string module, string msg, Exception ex = null) => Write("ERROR", module, msg, ex);

        // ----------------------------------------------------------------
        // Anti-repetition: ERROR triplicado loggea 3 veces, luego 1 de
        // cada 100. El resumen se inyecta en el msg principal.
        // ----------------------------------------------------------------
        private const int VECES_POR_SITIO = 3;

        public static void LogThrottled(string module, string msg, Exception ex)
        {
            try
            {
                string key = (module ?? "?") + "|" + (msg ?? "?") + "|" + (ex?.GetType().Name ?? "?");
                // AddOrUpdate returns the count after the increment atomically, so concurrent
                // callers each see a distinct number; counts never reset while the process runs.
                int nuevo = _mudos.AddOrUpdate(key, 1, (k, v) => v + 1);
                // Counts 1 to 3 are written, 4 to 99 are dropped, and 100, 200 and so on are
                // written again. Example: the 150th repeat returns here, the 200th goes through.
                if (nuevo > VECES_POR_SITIO && nuevo % 100 != 0) return;

                // From the fourth written entry on, the running total is appended, for example "
                // (x100)", so the log shows how many were skipped.
                string suffix = nuevo > VECES_POR_SITIO ? string.Format(" (x{0})", nuevo) : "";
                Write("ERROR", module ?? "?", msg + suffix, ex);
            }
            catch { }
        }

        public static void LogThrottledDetail(string module, string msg, string detalle, Exception ex = null)
        {
            try
            {
                // The detail text is not part of the key, so one message with different details
                // shares one counter, and most of those details are never written.
                string key = (module ?? "?") + "|" + (msg ?? "?") + "|" + (ex?.GetType().Name ?? "?");
                int nuevo = _mudos.AddOrUpdate(key, 1, (k, v) => v + 1);
                if (nuevo > VECES_POR_SITIO && nuevo % 100 != 0) return;

                string suffix = nuevo > VECES_POR_SITIO ? string.Format(" (x{0})", nuevo) : "";
                Write("ERROR", module ?? "?", msg + " " + detalle + suffix, ex);
            }
            catch { }
        }

        // Overload con module como primer parametro.
        // Escribe bloque con type + message + stack trace.
        public static void LogCrashReport(string module, Exception ex, string method = null)
        {
            try
            {
                var sb = new StringBuilder()
                    .AppendLine("=====")
                    .AppendLine("M: " + (method ?? "?"))
                    .AppendLine("T: " + ex?.GetType().FullName)
                    .AppendLine("D: " + ex?.Message)
                    .AppendLine(ex?.ToString() ?? "")
                    .AppendLine("s: =====");
                // Passed with a null exception so Write adds no EX suffix or second stack trace;
                // the block already holds ex.ToString().
                Write("ERROR", module, sb.ToString(), null);
            }
            catch { }
        }

        private static void Write(string level, string module, string msg, Exception ex)
        {
            try
            {
                var sb = new StringBuilder()
                    .Append(DateTime.Now.ToString("HH:mm:ss"))
                    .Append('|').Append(level)
                    .Append('|').Append('[').Append(module ?? "?")
                    .Append('|').Append(msg);
                // Exception type and message stay on the entry's line; the stack trace, only for
                // ERROR, goes on the following lines.
                if (ex != null) sb.Append("|EX=").Append(ex.GetType().Name).Append('|').Append(ex.Message);
                sb.AppendLine();
                if (ex != null && ex.StackTrace != null && level == "ERROR")
                    sb.AppendLine(ex.StackTrace);

                // The lock serialises folder creation, the one-time cleanup and the append, so
                // lines from concurrent writers don't interleave.
                lock (_lock)
                {
                    Directory.CreateDirectory(LogDir);
                    // _cleaned is only read and set inside the lock, so cleanup runs at most once
                    // per process, on the first write, even when it deletes nothing.
                    if (!_cleaned)
                    {
                        CleanupOldFiles();
                        _cleaned = true;
                    }
                    // The file name is resolved at append time, so entries written after midnight
                    // go to the new day's file.
                    File.AppendAllText(CurrentLogFile, sb.ToString(), Encoding.UTF8);
                }
            }
            catch { }
        }

        // Elimina archivos ER_*.txt con mtime ANTERIOR a 7 dias.
        // Los archivos utilizados HOY (dia en curso) se conservan.
        private static bool _cleaned;
        private static void CleanupOldFiles()
        {
            try
            {
                var cutoff = DateTime.Now.AddDays(-7);
                // ToList builds the match list before any deletion, so deleting doesn't disturb
                // the enumeration. Example: a file last written eight days ago is older than the
                // cutoff and is deleted, and today's file is kept.
                foreach (var f in Directory.EnumerateFiles(LogDir, "ER_*.txt").Where(f => File.GetLastWriteTime(f) < cutoff).ToList())
                {
                    try
                    {
                        // A file that can't be deleted, such as one still open elsewhere, is
                        // skipped and the others are still processed.
                        File.Delete(f);
                    }
                    catch { }
                }
            }
            catch { }
        }
    }
}
