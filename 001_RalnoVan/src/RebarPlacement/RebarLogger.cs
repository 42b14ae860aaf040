using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using App.Text;

namespace RebarPlacement;

/// <summary>
/// Centralized error logging to daily files in the add-in data folder.
/// </summary>
public static class RebarLogger
{
    // ── Paths ────────────────────────────────────────────────────────────

    private static string? _logDirectory;
    /// <summary>
    /// Serialises appends so that lines from concurrent calls are not interleaved or lost to
    /// file-sharing errors.
    /// </summary>
    private static readonly object _lock = new();

    /// <summary>
    /// Initialize the logger with the add-in data folder.
    /// </summary>
    public static void Initialize()
    {
        // Repeat calls do nothing once a folder is set. After a failed start the folder is null
        // again, so a later call retries.
        if (_logDirectory != null) return;

        try
        {
            // The folder is built from paths under the user's roaming application data, and
            // CreateDirectory does nothing if it already exists.
            _logDirectory = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                StringTable.GetStringResource5(),
                StringTable.GetStringResource251());
            Directory.CreateDirectory(_logDirectory);

            // Cleanup logs older than 30 days
            PruneOldLogs(30);

            // Written after pruning, so today's file is never older than the retention cut-off
            // when the prune runs.
            LogInfo(StringTable.GetStringResource252() + GetVersion() + StringTable.GetStringResource253());
        }
        catch
        {
            // Clearing the folder turns every later log call into a no-op instead of throwing from
            // the logging code.
            _logDirectory = null;
        }
    }

    // ── Public Logging API ──────────────────────────────────────────────

    /// <summary>Log an info message.</summary>
    public static void LogInfo(string message) => LogInternal(StringTable.GetStringResource254(), message);

    /// <summary>Log a warning.</summary>
    public static void LogWarning(string message) => LogInternal(StringTable.GetStringResource255(), message);

    /// <summary>Log an error message.</summary>
    public static void LogError(string message) => LogInternal(StringTable.GetStringResource256(), message);

    /// <summary>Log an exception with its context.</summary>
    public static void LogExceptionWithContext(string context, Exception ex) =>
        LogInternal(StringTable.GetStringResource256(), $"{context}{StringTable.GetStringResource257()}{ex.GetType().Name}{StringTable.GetStringResource183()}{ex.Message}");

    /// <summary>Log an exception alone.</summary>
    public static void LogException(Exception ex) =>
        LogInternal(StringTable.GetStringResource256(), ex.GetType().Name + StringTable.GetStringResource183() + ex.Message);

    /// <summary>Debug-only log (not written unless DEBUG).</summary>
    [Conditional("DEBUG")]
    public static void LogDebug(string message) => LogInternal(StringTable.GetStringResource258(), message);

    // ── Internal ────────────────────────────────────────────────────────

    private static void LogInternal(string level, string message)
    {
        // Calls made before Initialize succeeds are dropped silently.
        if (_logDirectory == null) return;

        // The level is padded to five characters so that messages line up in columns.
        var line = $"{DateTime.Now.ToString(StringTable.GetStringResource259())}{StringTable.GetStringResource260()}{level,-5}{StringTable.GetStringResource261()}{message}";

        lock (_lock)
        {
            try
            {
                // The file name embeds the current date, so each day gets its own file. A write
                // that crosses midnight goes to the new day's file.
                var path = System.IO.Path.Combine(_logDirectory,
                    $"{StringTable.GetStringResource262()}{DateTime.Now.ToString(StringTable.GetStringResource263())}{StringTable.GetStringResource264()}");
                File.AppendAllText(path, line + Environment.NewLine);
            }
            catch
            {
                // Last resort — nothing we can do
            }
        }
    }

    private static string GetVersion()
    {
        try
        {
            return Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? StringTable.GetStringResource163();
        }
        catch
        {
            return StringTable.GetStringResource163();
        }
    }

    // ── Cleanup ──────────────────────────────────────────────────────────

    /// <summary>
    /// Delete log files older than the specified retention period.
    /// </summary>
    public static void PruneOldLogs(int retentionDays = 30)
    {
        // Without a folder there is nothing to prune.
        if (_logDirectory == null) return;
        try
        {
            foreach (var file in Directory.GetFiles(_logDirectory, StringTable.GetStringResource265()))
            {
                // The cut-off uses last-write time. With 30 days, a file last written 31 days ago
                // is deleted, and today's file always remains.
                if (File.GetLastWriteTime(file) < DateTime.Now.AddDays(-retentionDays))
            File.Delete(file);
            }
        }
        catch
        {
            // Cleanup is non-critical
        }
    }
}
