/*
 * Runs commands from a web bridge on the Revit API thread and passes Revit model events on to
 * subscribers. Callers on any thread hand a command, its host callbacks and a completion callback
 * to CommandQueueHandler.Enqueue. When Revit later calls Execute, the queue is drained in order,
 * each command is dispatched by verb, and a result carrying the command id is passed back.
 * DocumentEvents is wired once at startup through RegisterEvents and forwards changed, saved and
 * idling events through static events, so that one subscriber's exception does not stop the
 * others.
 */
using System;
using System.Collections.Concurrent;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using App.Resources;
using Evvilin.Bridge;
using MelmeBex.Localization;

namespace ContractDocuments
{
    /// <summary>
    /// Handler externo que atiende los comandos enviados desde el web bridge.
    /// Los comandos llegan desde otro hilo y se encolan; Revit solo los toca
    /// en Execute, que corre en el hilo API.
    /// </summary>
    internal sealed class CommandQueueHandler : IExternalEventHandler
    {
        /// <summary>
        /// The queue is thread-safe so Enqueue can run on the bridge thread while Execute drains it
        /// on the API thread, and it is the only state the two share.
        /// </summary>
        private readonly ConcurrentQueue<QueuedCommand> _queue = new ConcurrentQueue<QueuedCommand>();

        public void Enqueue(BridgeCommand command, BridgeHost.HostCallbacks handlers, Action<BridgeCommandResult> onCompleted)
        {
            // A command with a null command or null callbacks is dropped silently, so no result is
            // produced and onCompleted never runs for it; onCompleted itself may be null.
            if (command == null || handlers == null) return;
            _queue.Enqueue(new QueuedCommand { Command = command, Handlers = handlers, OnCompleted = onCompleted });
        }

        public void Execute(UIApplication app)
        {
            // Dequeuing continues until the queue is empty, so commands enqueued while this loop
            // runs are handled in the same call, in arrival order.
            while (_queue.TryDequeue(out QueuedCommand pending))
            {
                // The id is set before dispatch so that a failed command still reports which
                // request it answers.
                var result = new BridgeCommandResult { CommandId = pending.Command.Id };
                try
                {
                    Run(pending, result);
                }
                catch (Exception ex)
                {
                    // This overrides whatever Require already wrote, so a callback that throws
                    // after a successful check still reports Success false with the exception
                    // text.
                    result.Success = false;
                    result.Message = ex.Message;
                }

                // Completion is reported in its own try so a throwing callback is logged and the
                // loop moves on to the next command instead of abandoning the rest of the queue.
                try { pending.OnCompleted?.Invoke(result); }
                catch (Exception ex)
                {
                    Diagnostics2.ErrorLogger.LogException(StringTable.GetCachedString4027(), StringTable.GetCachedString4028(), ex);
                }
            }
        }

        /// <summary>
        /// Each case first asks Require whether the needed callback exists, which fills Success and
        /// Message, and invokes the callback only then. Values read from the payload fall back to
        /// an empty string when the key is missing.
        /// </summary>
        private static void Run(QueuedCommand pending, BridgeCommandResult result)
        {
            var handlers = pending.Handlers;
            var payload = pending.Command.Payload;

            // Ping is answered here without any callback, and any verb without a case ends in the
            // default failure.
            switch (pending.Command.Verb)
            {
                case BridgeVerb.EnableLiveSync:
                    if (Require(handlers.SetLiveSync, StringTable.GetCachedString4029(), result)) handlers.SetLiveSync(true);
                    break;

                case BridgeVerb.DisableLiveSync:
                    if (Require(handlers.SetLiveSync, StringTable.GetCachedString4030(), result)) handlers.SetLiveSync(false);
                    break;

                case BridgeVerb.SyncNow:
                    if (Require(handlers.SyncNow, StringTable.GetCachedString4031(), result)) handlers.SyncNow();
                    break;

                case BridgeVerb.PushAll:
                    if (Require(handlers.PushAll, StringTable.GetCachedString4032(), result)) handlers.PushAll();
                    break;

                case BridgeVerb.ExportCoordination:
                    // TryGetValue leaves coordPath null when the key is absent, and the
                    // null-coalescing below turns that into an empty string.
                    payload.TryGetValue(StringTable.GetCachedString4033(), out string coordPath);
                    if (Require(handlers.ExportCoordination, StringTable.GetCachedString4034(), result)) handlers.ExportCoordination(coordPath ?? string.Empty);
                    break;

                case BridgeVerb.ApplyMetrado:
                    payload.TryGetValue(StringTable.GetString1317(), out string metradoPath);
                    if (Require(handlers.ApplyMetrado, StringTable.GetCachedString4035(), result)) handlers.ApplyMetrado(metradoPath ?? string.Empty);
                    break;

                case BridgeVerb.SelectElements:
                    payload.TryGetValue(StringTable.GetCachedString4036(), out string ids);
                    payload.TryGetValue(StringTable.GetCachedString4037(), out string mode);
                    // A missing mode takes a fixed default from the string table rather than an
                    // empty string.
                    if (Require(handlers.SelectElements, StringTable.GetCachedString4038(), result)) handlers.SelectElements(ids ?? string.Empty, mode ?? StringTable.GetCachedString4039());
                    break;

                case BridgeVerb.ImportResults:
                    payload.TryGetValue(StringTable.GetCachedString4040(), out string resultMode);
                    // Only an exact match on the mode value routes to ImportViewpoint, which
                    // receives the whole payload; any other value, including a missing one, takes
                    // the file-import path.
                    if (resultMode == StringTable.GetCachedString4041())
                    {
                        if (Require(handlers.ImportViewpoint, StringTable.GetCachedString4042(), result)) handlers.ImportViewpoint(payload);
                    }
                    else
                    {
                        payload.TryGetValue(StringTable.GetCachedString4043(), out string resultPath);
                        payload.TryGetValue(StringTable.GetCachedString4040(), out string resultModeAgain);
                        if (Require(handlers.ImportResults, StringTable.GetCachedString4042(), result)) handlers.ImportResults(resultPath ?? string.Empty, resultModeAgain ?? string.Empty);
                    }
                    break;

                case BridgeVerb.Ping:
                    result.Success = true;
                    result.Message = Lang.Get(StringTable.GetCachedString4044());
                    break;

                default:
                    result.Success = false;
                    result.Message = string.Format(Lang.Get(StringTable.GetCachedString4045()), pending.Command.Verb);
                    break;
            }
        }

        /// <summary>
        /// Success is set from whether the delegate is present. The message key is the per-verb one
        /// when the delegate is present and a shared one when it is missing, and it is localized
        /// through Lang.Get. The same flag is returned so callers invoke the delegate only when it
        /// exists.
        /// </summary>
        private static bool Require(Delegate manejador, string campo, BridgeCommandResult result)
        {
            result.Success = manejador != null;
            result.Message = Lang.Get(manejador != null ? campo : StringTable.GetCachedString4047());
            return manejador != null;
        }

        public string GetName() => StringTable.GetCachedString4046();

        /// <summary>
        /// Bundles a command with the callbacks and completion action captured at enqueue time, so
        /// Execute uses the callbacks that were current when the command was sent.
        /// </summary>
        private sealed class QueuedCommand
        {
            public BridgeCommand Command;
            public BridgeHost.HostCallbacks Handlers;
            public Action<BridgeCommandResult> OnCompleted;
        }
    }

    /// <summary>
    /// Puente entre el modelo activo y el resto de la extension.
    /// Convierte los eventos de Revit (cambio en el modelo, guardado e inactividad)
    /// en un punto unico al que se puede suscribir y desuscribir cualquiera con nombre
    /// propio, en lugar de repartir el registro directo entre varias clases.
    /// </summary>
    public static class DocumentEvents
    {
        /// <summary>
        /// Se produce cuando el modelo cambia. La invocacion usa la misma instancia de
        /// argumentos que Revit entrega.
        /// </summary>
        public static event EventHandler<Autodesk.Revit.DB.Events.DocumentChangedEventArgs> DocumentoCambiado;

        /// <summary>
        /// Se produce cuando se guarda el modelo.
        /// </summary>
        public static event EventHandler<Autodesk.Revit.DB.Events.DocumentSavedEventArgs> DocumentoGuardado;

        /// <summary>
        /// Se produce en los momentos de inactividad de Revit. Util para postergar trabajo
        /// costoso hasta que el usuario deje de tocar el modelo.
        /// </summary>
        public static event EventHandler<IdlingEventArgs> Inactivo;

        /// <summary>
        /// Conecta este puente con los eventos del controlador de la aplicacion.
        /// </summary>
        public static void RegisterEvents(UIControlledApplication uiApp)
        {
            // The lambdas read the static event fields when Revit raises each event, so
            // subscribers added or removed after registration are honoured. Calling this method
            // again attaches a second set of lambdas and delivers every event twice.
            uiApp.ControlledApplication.DocumentChanged += (sender, args) => Invocar(DocumentoCambiado, sender, args);
            uiApp.ControlledApplication.DocumentSaved += (sender, args) => Invocar(DocumentoGuardado, sender, args);
            uiApp.Idling += (sender, args) => Invocar(Inactivo, sender, args);
        }

        /// <summary>
        /// Notifica a cada suscriptor por separado, de modo que el fallo de uno no
        /// impide avisar a los demas.
        /// </summary>
        private static void Invocar<T>(EventHandler<T> manejadores, object sender, T argumentos)
        {
            if (manejadores == null) return;
            // GetInvocationList returns a snapshot, so handlers added or removed during this loop
            // do not change who is notified this round.
            foreach (EventHandler<T> manejador in manejadores.GetInvocationList())
            {
                try { manejador(sender, argumentos); }
                catch (Exception ex)
                {
                    // The argument type name is appended to the log text, which tells a failure on
                    // a changed, saved or idling event apart.
                    Diagnostics2.ErrorLogger.LogException(StringTable.GetCachedString4027(), StringTable.GetCachedString4048() + typeof(T).Name, ex);
                }
            }
        }
    }
}
