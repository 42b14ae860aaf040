/*
 * Moves work from background threads onto Revit's API thread. Callers of EjecutarAsync add a
 * closure to a shared concurrent queue and raise one ExternalEvent, and Execute, running on
 * Revit's thread, drains the queue so each closure completes its caller's task. Iniciar must run
 * first on the Revit thread, or EjecutarAsync throws. A cancellation token or a one-shot timer can
 * end the task first, and the queued closure then skips the work.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.UI;

namespace MelmeBex.Mcp
{
    /// <summary>
    /// Puente seguro entre el hilo del servidor MCP (asíncrono) y el hilo de Revit.
    ///
    /// Regla inviolable de la API de Revit: TODO acceso a <see cref="Autodesk.Revit.DB.Document"/>
    /// o a los elementos debe ejecutarse en el hilo de la API. El servidor MCP atiende las
    /// peticiones en hilos de fondo, así que cada herramienta que toca el modelo NO trabaja
    /// sobre el documento directamente: encola un trabajo aquí y espera a que Revit lo ejecute.
    ///
    /// Mecanismo: <see cref="ExternalEvent"/> — la forma estándar y blindada de pedirle un
    /// turno a Revit sin importunarlo. Con un cuadro de diálogo abierto, Revit no ejecuta el
    /// evento y la petición queda a la espera (con límite de tiempo), sin colgarse.
    /// </summary>
    public sealed class RevitDispatcher : IExternalEventHandler
    {
        /// <summary>
        /// Shared by any number of calling threads and Revit's thread; each closure captures its
        /// own completion source, so one queue serves every result type.
        /// </summary>
        private readonly ConcurrentQueue<Action<UIApplication>> _cola = new ConcurrentQueue<Action<UIApplication>>();
        private ExternalEvent? _evento;

        /// <summary>Debe invocarse en el hilo de Revit (p. ej. al cargar la app, tras Idling).</summary>
        public void Iniciar() => _evento = ExternalEvent.Create(this);

        /// <summary>
        /// Ejecuta <paramref name="trabajo"/> en el hilo de Revit y devuelve su resultado
        /// al llamador (que puede estar en cualquier hilo). Lanza <see cref="TimeoutException"/>
        /// si Revit no puede atenderlo en <paramref name="limite"/>.
        /// </summary>
        public Task<T> EjecutarAsync<T>(Func<UIApplication, T> trabajo, TimeSpan limite, CancellationToken ct)
        {
            var evento = _evento ?? throw new InvalidOperationException("El despachador de Revit no está iniciado.");

            // Asynchronous continuations keep the awaiting caller's code from running inline on
            // Revit's thread when TrySetResult is called inside Execute.
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Set by cancellation or timeout so a job still queued returns without touching the
            // model; a job already running is not stopped.
            bool cancelado = false;

            var registro = ct.Register(() => { cancelado = true; tcs.TrySetCanceled(); });
            // Fires once after limite, with no repeat; since every completion uses TrySet, the
            // first of result, cancellation or timeout wins.
            var temporizador = new Timer(_ =>
            {
                cancelado = true;
                tcs.TrySetException(new TimeoutException(
                    "Revit no pudo atender la petición a tiempo (puede haber un cuadro de diálogo abierto o una operación larga en curso)."));
            }, null, limite, Timeout.InfiniteTimeSpan);

            _cola.Enqueue(app =>
            {
                if (cancelado) return;
                try { tcs.TrySetResult(trabajo(app)); }
                catch (Exception ex) { tcs.TrySetException(ex); }
            });

            evento.Raise();

            // Soltar recursos cuando termine la espera
            tcs.Task.ContinueWith(_ => { registro.Dispose(); temporizador.Dispose(); }, TaskScheduler.Default);
            return tcs.Task;
        }

        // ---------------- IExternalEventHandler ----------------

        public void Execute(UIApplication app)
        {
            // Each closure catches its own exceptions, so one failing job does not stop this loop
            // from running the rest.
            while (_cola.TryDequeue(out var trabajo))
                trabajo(app);
        }

        public string GetName() => "Evvilin.MCP";
    }
}
