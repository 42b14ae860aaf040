/*
 * A single external event handler. Callers on any thread add actions to a concurrent queue and
 * raise the event, and the host later calls Execute on its main thread, which drains the queue.
 * EnsureCreated must run before Enqueue, which throws otherwise. Shutdown disposes the event and
 * clears the instance, after which Enqueue throws again.
 */
using System;
using Autodesk.Revit.UI;
using Diagnostics2;

namespace Addin.BrickPlacement
{
    public sealed class RevitExternalEventHandler2 : IExternalEventHandler
    {
        private static RevitExternalEventHandler2 _instance;
        private static ExternalEvent _externalEvent;
        private Action<UIApplication> _currentAction;

        private RevitExternalEventHandler2() { }

        public static bool IsInitialized
        {
            get
            {
                lock (_lock)
                {
                    return _instance != null && _externalEvent != null;
                }
            }
        }

        public static void EnsureCreated()
        {
            lock (_lock)
            {
                // Repeated calls keep the first instance and event.
                if (_instance != null) return;
                
                _instance = new RevitExternalEventHandler2();
                _externalEvent = ExternalEvent.Create(_instance);
                AppLogger.LogInfo("RevitExecutionService inicializado con éxito.");
            }
        }

        public static void Enqueue(Action<UIApplication> accion)
        {
            lock (_lock)
            {
                if (_instance == null || _externalEvent == null)
                {
                    throw new InvalidOperationException("RevitExecutionService no ha sido inicializado.");
                }

                // The action is queued before Raise, so it is already present when Execute drains.
                _instance._actionQueue.Enqueue(accion);
                _externalEvent.Raise();
            }
        }

        // Método auxiliar para ejecutar Action normal (sin parámetros)
        public static void Enqueue(Action accion)
        {
            // Wraps a parameterless action; the UIApplication argument is ignored.
            Enqueue(_ => accion());
        }

        private readonly System.Collections.Concurrent.ConcurrentQueue<Action<UIApplication>> _actionQueue = 
            new System.Collections.Concurrent.ConcurrentQueue<Action<UIApplication>>();

        /// <summary>
        /// Ejecuta todas las acciones en cola dentro del contexto seguro de Revit.
        /// </summary>
        public void Execute(UIApplication app)
        {
            using (ExecutionScope.Begin(null, false, 250, false, false))
            {
                try
                {
                    // The loop runs until the queue is empty, so actions added during the drain
                    // run in the same pass.
                    while (_actionQueue.TryDequeue(out _currentAction))
                    {
                        try
                        {
                            _currentAction(app);
                        }
                        catch (Exception ex)
                        {
                            // A failing action is logged, and the remaining actions still run.
                            AppLogger.LogException(ex, "Error ejecutando acción en RevitExecutionService.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.LogException(ex, "Error crítico en bucle RevitExecutionService.");
                }
            }
        }

        public string GetName() => "Evvilin RevitExecutionService";

        /// <summary>
        /// Queued actions are not run here.
        /// </summary>
        public static void Shutdown()
        {
            lock (_lock)
            {
                _externalEvent?.Dispose();
                _externalEvent = null;
                _instance = null;
                AppLogger.LogInfo("RevitExecutionService liberado.");
            }
        }

        private static readonly object _lock = new object();
    }
}
