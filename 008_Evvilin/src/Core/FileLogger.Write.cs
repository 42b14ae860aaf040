/*
 * The writer behind FileLogger's level methods: with file logging on, one line per call is appended
 * to the file ConfigureFileLogging chose; otherwise nothing is written. Failures to write are ignored.
 */
using System;
using System.IO;
using Evvilin.Structural.Models.StructuralIntelligence;

namespace Core
{
    public static partial class FileLogger
    {
        private static void Write(LogLevel level, string message)
        {
            if (!_fileLoggingEnabled || string.IsNullOrEmpty(_logFilePath)) return;
            try
            {
                lock (_lock)
                {
                    File.AppendAllText(_logFilePath, $"{DateTime.Now:O} [{level}] {message}{Environment.NewLine}");
                }
            }
            catch { }
        }
    }
}
