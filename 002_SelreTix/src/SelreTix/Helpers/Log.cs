/*
 * The add-in's log: one line per message, stamped with time and level, handed to the trace
 * listeners of the process (the host's, or a debugger's). Nothing is buffered.
 */
using System;
using System.Diagnostics;

namespace SelreTix.Helpers
{
    public static class Log
    {
        public static void Debug(string message) => Write("DEBUG", message);
        public static void Info(string message) => Write("INFO", message);
        public static void Warn(string message) => Write("WARN", message);
        public static void Error(string message) => Write("ERROR", message);
        public static void Error(string message, Exception ex) => Write("ERROR", message + ": " + ex);

        private static void Write(string level, string message)
        {
            try { Trace.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " [" + level + "] SelreTix: " + message); }
            catch { /* el registro nunca detiene un comando */ }
        }
    }
}
