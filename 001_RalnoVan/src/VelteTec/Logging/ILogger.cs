/*
 * The logger contract the VelteTec services and view models hold (Logger.Instance implements it),
 * and the gravity of an entry, from Debug up to Critical.
 */
using System;
using System.Collections.Generic;

namespace RalnoVan.VelteTec.Logging
{
    public enum LogLevel
    {
        Debug,
        Information,
        Warning,
        Error,
        Critical,
    }

    public interface ILogger
    {
        void Debug(string component, string message, Dictionary<string, object> context = null);
        void Information(string component, string message, Dictionary<string, object> context = null);
        void Warning(string component, string message, Dictionary<string, object> context = null);
        void Error(string component, string message, Exception exception = null, Dictionary<string, object> context = null);
        void Critical(string component, string message, Exception exception = null, Dictionary<string, object> context = null);
        IDisposable BeginScope(string operationName);
        IEnumerable<LogEntry> GetLogs(LogLevel? levelFilter = null, int maxRecords = 1000);
        void ClearLogs();
        void Flush();
    }
}
