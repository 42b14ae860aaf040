/*
 * Lets code on other threads run operations that need the Revit API. Each operation is queued, an
 * external event is raised, and Revit later calls Execute on its own thread to drain the queue.
 * Every queued operation completes a TaskCompletionSource, which EncolarAsync returns and Esperar
 * blocks on for up to 90 seconds. The instance must be created on the Revit thread, because that
 * thread's id is captured to refuse blocking waits from it. A thread-static counter marks when
 * code is running inside Revit's context and is set by both Execute and EnContexto.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using MelmeBex.Helpers.RevitETABS;
using Diagnostics2;

namespace MelmeBex.Services.RevitETABS
{
    /// <summary>
    /// Puente seguro entre el hilo de COM saliente a CSI (STA
    /// del botón) y el hilo de Revit, el único que puede usar la API de Revit.
    ///
    /// Regla de oro: la llamada COM a CSI se hace SIEMPRE fuera del hilo de
    /// Revit. Si el hilo de Revit espera un resultado que requiere COM hacia
    /// CSI, el mismo hilo se bloquearía a sí mismo y la conexión podría
    /// ocupar el hilo de Revit durante minutos.
    /// </summary>
    internal sealed class RevitApiCola : IExternalEventHandler, IDisposable
    {
        private readonly ExternalEvent _evento;
        private readonly ConcurrentQueue<Action<UIApplication>> _pendientes =
            new ConcurrentQueue<Action<UIApplication>>();

        private static readonly TimeSpan Plazo = TimeSpan.FromSeconds(90);
        private readonly int _hiloRevit;
        /// <summary>
        /// Set by Dispose; from then on EncolarAsync returns cancelled tasks instead of queueing
        /// work.
        /// </summary>
        private bool _cerrada;

        // Marcador de CAMINO API de Revit: mientras hay trabajo
        // ejecutándose dentro del contexto del hilo de Revit, la API de
        // Revit SÍ está disponible. Esto no es un hardcode de marcas: es la
        // prueba observable de si Revit está atendiendo la petición.
        [ThreadStatic] private static int _enContexto;

        public RevitApiCola()
        {
            // Revit accepts ExternalEvent.Create only within an API context, so construction
            // happens on the Revit thread and its id is taken as the one to guard against.
            _hiloRevit = Thread.CurrentThread.ManagedThreadId;
            _evento = ExternalEvent.Create(this);
        }

        /// <summary>Verdadero solo si la API de Revit está disponible "ahora mismo".</summary>
        public static bool EnContextoApi => _enContexto > 0;

        public bool EnHiloRevit => Thread.CurrentThread.ManagedThreadId == _hiloRevit;

        /// <summary>
        /// Ejecuta trabajo dentro del contexto del hilo de Revit. Usar para
        /// todo lo que TOCA Revit: así EnContextoApi refleja la realidad.
        /// </summary>
        public static T EnContexto<T>(Func<T> trabajo)
        {
            // Uses a counter rather than a flag, so nested calls keep the context marked until the
            // outermost one returns. Being thread-static, it marks only the calling thread.
            _enContexto++;
            try { return trabajo(); }
            finally { _enContexto--; }
        }

        /// <summary>
        /// Pide a Revit que ejecute la operación y espera la respuesta. El
        /// trabajo COM hacia CSI lo realiza quien llama, en su propio hilo.
        /// </summary>
        public Task<T> EncolarAsync<T>(Func<UIApplication, T> trabajo)
        {
            // Continuations run asynchronously, so awaiting code does not resume inline on the
            // Revit thread in the middle of Execute.
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (_cerrada)
            {
                tcs.SetCanceled();
                return tcs.Task;
            }
            // Exceptions from the work are stored on the task instead of escaping into Execute, so
            // one failing operation does not stop the rest of the queue from draining.
            _pendientes.Enqueue(app =>
            {
                if (app == null) { tcs.TrySetCanceled(); return; }
                try { tcs.TrySetResult(trabajo(app)); }
                catch (Exception ex) { tcs.TrySetException(ex); }
            });
            // Raise only requests a later Execute, and several raises before Revit responds are
            // harmless because each Execute drains everything queued. Any other request state is
            // only logged.
            var estado = _evento.Raise();
            if (estado != ExternalEventRequest.Accepted && estado != ExternalEventRequest.Pending)
                ErrorLogger.LogException("RevitETABS", $"ExternalEvent.Raise: {estado}");
            return tcs.Task;
        }

        /// <summary>
        /// Espera síncrona desde fuera del hilo de Revit, con plazo. Si Revit
        /// no responde a tiempo, lanza TimeoutException.
        /// </summary>
        public T Esperar<T>(Func<UIApplication, T> trabajo)
        {
            // A wait on the Revit thread would block the very thread that must run Execute, so it
            // could only end by timeout.
            if (EnHiloRevit)
                throw new InvalidOperationException(
                    "RevitApiCola.Esperar no puede usarse desde el hilo de Revit.");
            var tarea = EncolarAsync(trabajo);
            if (!tarea.Wait(Plazo))
                throw new TimeoutException(
                    "Revit no atendió la operación del puente a tiempo (¿un diálogo abierto?).");
            // If the work threw, Result rethrows that exception wrapped in an AggregateException.
            return tarea.Result;
        }

        public void Execute(UIApplication app)
        {
            _enContexto++;     // la API de Revit está disponible en este hilo
            try
            {
                // Keeps dequeuing until the queue is empty, so operations queued during the loop
                // also run in this pass.
                while (_pendientes.TryDequeue(out var operacion))
                    operacion(app);
            }
            finally
            {
                _enContexto--;
            }
        }

        public string GetName() => "Evvilin_PuenteCsi";

        public void Dispose()
        {
            // The flag is set before disposing the event so later calls cancel instead of
            // queueing. A failure while disposing the event is logged rather than thrown.
            _cerrada = true;
            while (_pendientes.TryDequeue(out var pendiente))
                pendiente(null);
            try { _evento.Dispose(); }
            catch (Exception ex) { RevitETABSLogger.Warn("RevitApiCola.Dispose", ex); }
        }
    }
}
