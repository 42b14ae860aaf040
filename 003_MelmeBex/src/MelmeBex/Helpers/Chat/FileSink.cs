/*
 * Appends each batch to one text file, one ToString line per entry, opening and closing the file
 * for every batch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace MelmeBex.Helpers.Chat
{
    /// <summary>
    /// Sink que escribe logs a un archivo de texto (modo append).
    /// </summary>
    public class FileSink : ILogSink, IDisposable
    {
        private readonly string _path;
        /// <summary>
        /// Lets one writer run at a time, so overlapping WriteAsync calls each append their batch
        /// whole rather than interleaved.
        /// </summary>
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

        public FileSink(string path)
        {
            _path = path;
        }

        public void Dispose()
        {
            _semaphore.Dispose();
        }

        public async Task WriteAsync(IEnumerable<LogEntry> entries)
        {
            await _semaphore.WaitAsync();
            try
            {
                // Append mode creates the file if it is missing; disposing the writer at the end
                // of the block flushes the batch.
                using (var writer = new StreamWriter(_path, true))  // true = append
                {
                    foreach (var entry in entries)
                    {
                        await writer.WriteLineAsync(entry.ToString());
                    }
                }
            }
            finally
            {
                _semaphore.Release();
            }
        }
    }
}
