/*
 * Keeps a per-thread chain of operation names that the logger stamps on each entry.
 */
using System;

namespace MelmeBex.Helpers.Chat
{
    /// <summary>
    /// Scope para tracking de operaciones hierárquicas en logs.
    /// Uso: using (new LogScope("operación")) { ... }
    /// </summary>
    /// <remarks>
    /// El scope se guarda por thread ([ThreadStatic]): solo es visible
    /// en el thread que lo creó.
    /// </remarks>
    internal sealed class LogScope : IDisposable
    {
        [ThreadStatic]
        private static string _actual;

        private readonly string _anterior;

        public LogScope(string name)
        {
            _anterior = _actual;
            // Nested scopes join with " > ": opening "Chat" and then "Send" gives "Chat > Send",
            // and disposing "Send" restores "Chat".
            _actual = string.IsNullOrEmpty(_anterior)
                ? name
                : _anterior + " > " + name;
        }

        public static string Actual => _actual ?? "";

        public void Dispose() => _actual = _anterior;
    }
}
