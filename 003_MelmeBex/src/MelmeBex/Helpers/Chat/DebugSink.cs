/*
 * Provides a sink that enumerates each batch it receives and returns an already completed task,
 * producing no output.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelmeBex.Helpers.Chat
{
    /// <summary>
    /// Sink de depuración; recorre las entradas sin escribir salida.
    /// </summary>
    public class DebugSink : ILogSink
    {
        public Task WriteAsync(IEnumerable<LogEntry> entries)
        {
            foreach (var entry in entries)
            {
            }
            return Task.CompletedTask;
        }
    }
}
