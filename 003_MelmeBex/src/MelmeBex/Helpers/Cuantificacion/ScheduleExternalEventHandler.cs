/*
 * Queues named actions from any thread and runs them on Revit's main thread when the external
 * event fires, reporting each outcome to an optional callback. Initialize creates the event; until
 * then, EnqueueAction fails each request at once. Execute runs the whole queue in one pass and
 * turns cancellations and exceptions into failed ActionResult values. Dispose fails everything
 * still pending with "Ventana cerrada." and releases the event. Exceptions thrown by callbacks are
 * logged and never propagate.
 */
using System;
using System.Collections.Concurrent;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace MelmeBex.Helpers.Cuantificacion
{
    /// <summary>
    /// Puente para modificar la base de datos de Revit desde el hilo principal.
    /// </summary>
    public sealed class ScheduleExternalEventHandler : IExternalEventHandler, IDisposable
    {
        /// <summary>
        /// The queue is shared between the enqueuing thread and Revit's main thread, so it uses a
        /// ConcurrentQueue instead of a lock.
        /// </summary>
        private readonly ConcurrentQueue<ActionRequest> _pendingActions =
            new ConcurrentQueue<ActionRequest>();
        /// <summary>
        /// Null until Initialize runs and again after Dispose; EnqueueAction checks it to decide
        /// whether requests can ever run.
        /// </summary>
        private ExternalEvent _externalEvent;
        private bool _disposed;

        public void Initialize()
        {
            _externalEvent = ExternalEvent.Create(this);
        }

        public void EnqueueAction(
            string name,
            Action<UIApplication> action,
            Action<ActionResult> onComplete = null)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(ScheduleExternalEventHandler));
            if (action == null)
                throw new ArgumentNullException(nameof(action));

            _pendingActions.Enqueue(new ActionRequest(name, action, onComplete));
            // With no event, nothing would ever empty the queue. Every pending request, including
            // older ones, is failed immediately so no caller waits forever.
            if (_externalEvent == null)
            {
                while (_pendingActions.TryDequeue(out var request))
                {
                    Notificar(
                        request,
                        new ActionResult(
                            request.Name,
                            false,
                            "El manejador de eventos de Revit no esta inicializado."));
                }
                return;
            }

            // Raise only asks Revit to call Execute later; several enqueues made before that call
            // are all handled by a single Execute pass.
            _externalEvent.Raise();
        }

        public void Execute(UIApplication app)
        {
            using (Diagnostics2.ExecutionScope.StartStep(null, false, 250, false, false))
            {
                // Loops until the queue is empty, so actions enqueued while earlier ones run are
                // processed in this same call.
                while (_pendingActions.TryDequeue(out var request))
                {
                    ActionResult result;
                    try
                    {
                        request.Action(app);
                        result = new ActionResult(request.Name, true, null);
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        result = new ActionResult(
                            request.Name,
                            false,
                            "Operacion cancelada.");
                    }
                    catch (Exception ex)
                    {
                        result = new ActionResult(
                            request.Name,
                            false,
                            ex.Message);
                    }

                    // Each callback runs right after its own action, so callbacks see results in
                    // queue order.
                    Notificar(request, result);
                }
            }
        }

        /// <summary>
        /// Catches and logs callback exceptions, so one failing callback cannot break the loops in
        /// Execute or Dispose.
        /// </summary>
        private static void Notificar(ActionRequest request, ActionResult result)
        {
            try
            {
                request.OnComplete?.Invoke(result);
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException(
                    "Cuantificacion",
                    "ScheduleExternalEventHandler.Notificar",
                    ex);
            }
        }

        public string GetName() => "Cuantificacion.ScheduleExternalEventHandler";

        public void Dispose()
        {
            if (_disposed) return;
            // The flag is set before the queue is emptied, so later EnqueueAction calls throw
            // instead of queueing work that would never run.
            _disposed = true;
            while (_pendingActions.TryDequeue(out var request))
            {
                Notificar(
                    request,
                    new ActionResult(
                        request.Name,
                        false,
                        "Ventana cerrada."));
            }
            _externalEvent?.Dispose();
            _externalEvent = null;
        }

        private sealed class ActionRequest
        {
            public string Name { get; }
            public Action<UIApplication> Action { get; }
            public Action<ActionResult> OnComplete { get; }

            public ActionRequest(
                string name,
                Action<UIApplication> action,
                Action<ActionResult> onComplete)
            {
                Name = name;
                Action = action;
                OnComplete = onComplete;
            }
        }

        /// <summary>
        /// Failed results here always carry a message; successful ones have a null ErrorMessage.
        /// </summary>
        public sealed class ActionResult
        {
            public string ActionName { get; }

            public bool Success { get; }

            public string ErrorMessage { get; }

            public ActionResult(
                string name,
                bool success,
                string errorMessage)
            {
                ActionName = name;
                Success = success;
                ErrorMessage = errorMessage;
            }
        }
    }
}
