/*
 * Provides optional file logging, with per-severity shortcuts that all route to a shared Write
 * routine, plus a timing scope. ConfigureFileLogging must be called with true to turn file output
 * on. It builds a timestamped file path under the roaming application-data folder, and it turns
 * logging back off if the folder or path cannot be set up.
 */
using Evvilin.Structural.Models.StructuralIntelligence;
using System;
using System.Diagnostics;
using System.IO;
using App.Resources;

namespace Core
{
    public static partial class FileLogger
    {
        /// <summary>
        /// Calling it with the default false disables file logging and leaves the stored path
        /// unchanged.
        /// </summary>
        public static void ConfigureFileLogging(bool enableFileLogging = false)
        {
            _fileLoggingEnabled = enableFileLogging;
            if (_fileLoggingEnabled)
            {
                try
                {
                    string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ResourceStrings.GetString20(), ResourceStrings.GetString64());
                    Directory.CreateDirectory(logDir);
                    _logFilePath = Path.Combine(logDir, $"{ResourceStrings.GetString183()}{DateTime.Now.ToString(ResourceStrings.GetString184())}{ResourceStrings.GetString67()}");
                }
                catch { _fileLoggingEnabled = false; }
            }
        }
        private static string _logFilePath;
        private static bool _fileLoggingEnabled;
        private static readonly object _lock = new object();
        private static StreamWriter _writer;

        public static void WriteDebug(string message) => Write(LogLevel.Debug, message);
        public static void WriteInfo(string message) => Write(LogLevel.Info, message);
        public static void WriteWarning(string message) => Write(LogLevel.Warning, message);
        public static void WriteError(string message) => Write(LogLevel.Error, message);
        public static void WriteException(Exception ex, string context)
        {
            // Context, exception message and stack trace go into one Error-level entry.
            Write(LogLevel.Error, $"{context}{ResourceStrings.GetString78()}{ex.Message}{ResourceStrings.GetString80()}{ex.StackTrace}");
        }
        public static void WriteCritical(string message) => Write(LogLevel.Critical, message);
        /// <summary>
        /// Meant for a using block: one Info line is written on creation, and another with the
        /// elapsed milliseconds on Dispose.
        /// </summary>
        public static IDisposable BeginTimedScope(string name) => new TimedScope(name);
        private sealed class TimedScope : IDisposable
        {
            private readonly string _name;
            private readonly Stopwatch _sw;
            public TimedScope(string name) { _name = name; _sw = Stopwatch.StartNew(); WriteInfo(ResourceStrings.GetString568() + name); }
            public void Dispose() { _sw.Stop(); WriteInfo($"{ResourceStrings.GetString569()}{_name}{ResourceStrings.GetString570()}{_sw.ElapsedMilliseconds.ToString(ResourceStrings.GetString162())}{ResourceStrings.GetString571()}"); }
        }
    }
}
