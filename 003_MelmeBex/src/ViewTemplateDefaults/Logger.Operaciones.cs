/*
 * The entry points the earthworks tool calls: Enable sets the minimum level from the tool's
 * NivelLog, Information and LogOperation write Info entries, Context marks a block's start and end, and EndOperation and Flush wait for
 * queued entries to reach the file.
 */
using MelmeBex.Models.EVVILIN;
using static Addin.BrickPlacement.Logger2;

namespace ViewTemplateDefaults
{
    public static partial class Logger
    {
        /// <summary>Inicializa el registro y fija el nivel mínimo.</summary>
        public static void Enable(NivelLog nivel)
        {
            Initialize(null);
            if (_config == null) return;
            _config.MinimumLevel = nivel switch
            {
                NivelLog.Debug => LogLevel2.Debug,
                NivelLog.Warning => LogLevel2.Warning,
                NivelLog.Error => LogLevel2.Error,
                _ => LogLevel2.Info,
            };
        }

        public static void Information(string message) => Info(message);

        /// <summary>Marca en el registro el inicio y el fin del bloque que envuelve.</summary>
        public static System.IDisposable Context(string operacion)
        {
            Debug("> " + operacion);
            return new FinDeContexto(operacion);
        }

        private sealed class FinDeContexto : System.IDisposable
        {
            private readonly string _operacion;
            public FinDeContexto(string operacion) => _operacion = operacion;
            public void Dispose() => Debug("< " + _operacion);
        }

        public static void LogOperation(string message) => Info(message);

        public static void EndOperation() => Flush();

        /// <summary>Espera (como máximo un segundo) a que la cola asíncrona quede vacía.</summary>
        public static void Flush()
        {
            var cola = _logQueue;
            for (int i = 0; cola != null && !cola.IsAddingCompleted && cola.Count > 0 && i < 20; i++)
                System.Threading.Thread.Sleep(50);
        }
    }
}
