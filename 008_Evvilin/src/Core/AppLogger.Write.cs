/*
 * AppLogger's writer: appends one line (and the exception, when given) to the current log file,
 * and keeps only the newest MaxLogFiles files of its folder; a file past MaxLogFileSize starts a
 * new one. Failures to write are ignored.
 */
using System;
using System.IO;
using System.Linq;

namespace Core
{
    public static partial class AppLogger
    {
        private static void Log(LogLevel level, string message, Exception ex)
        {
            try
            {
                lock (_lockObject)
                {
                    if (File.Exists(_currentLogFile) && new FileInfo(_currentLogFile).Length > MaxLogFileSize)
                        _currentLogFile = Path.Combine(_logDirectory, $"{Path.GetFileNameWithoutExtension(_currentLogFile)}_{DateTime.Now.Ticks}{Path.GetExtension(_currentLogFile)}");
                    string linea = $"{DateTime.Now:O} [{level}] {message}";
                    if (ex != null) linea += Environment.NewLine + ex;
                    File.AppendAllText(_currentLogFile, linea + Environment.NewLine);
                }
            }
            catch { }
        }

        private static void CleanupOldLogs()
        {
            foreach (var viejo in new DirectoryInfo(_logDirectory).GetFiles("*" + Path.GetExtension(_currentLogFile))
                         .OrderByDescending(f => f.LastWriteTime).Skip(MaxLogFiles))
                viejo.Delete();
        }
    }
}
