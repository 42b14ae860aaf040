/*
 * Keeps one shared, reference-counted bridge between Revit and outside clients. Acquire starts a
 * timer that runs Poll every 1.5 s. Each tick publishes the shared state, settles the outgoing
 * commands this host is tracking, and reads incoming commands addressed to Revit. Each command is
 * queued on the handler together with the callbacks of its origin, and the external event is
 * raised so the commands run on Revit's thread. Per-origin callbacks, the live-sync set and the
 * state object are shared by the timer thread and callers. Every Acquire must be matched by one
 * Release.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Evvilin.Bridge;

namespace ContractDocuments
{
    /// <summary>
    /// Puente del addin: escucha sus canales de comando y le expone a Revit lo que piden los clientes.
    ///
    /// ¿Por qué vive en el addin y no desde la app?
    ///   Porque leer y modificar un modelo de Revit exige el hilo de la aplicación. Un
    ///   IExternalEventHandler es justamente el cauce sancionado por Autodesk para ejecutar
    ///   código en su hilo desde afuera; cualquier otro (BackgroundWorker, Dispatcher) es
    ///   una carrera esperando aparecer.
    ///
    /// Instancia única y compartida: uno o varios clientes hablan con el mismo Revit.
    /// </summary>
    public sealed class BridgeHost : IDisposable
    {
        /// <summary>
        /// Guards _instance and _usos so that Acquire and Release see one consistent count.
        /// </summary>
        private static readonly object Cerrojo = new object();
        private static BridgeHost _instance;

        /// <summary>
        /// Holds the queued commands; the external event created over it is the only path by which
        /// they get executed.
        /// </summary>
        private readonly CommandQueueHandler _executor;
        private readonly ExternalEvent _externalEvent;
        /// <summary>
        /// Callbacks are keyed by command source; a source with no entry gets a fresh empty
        /// HostCallbacks in Poll.
        /// </summary>
        private readonly ConcurrentDictionary<BridgeApp, HostCallbacks> _porOrigen = new ConcurrentDictionary<BridgeApp, HostCallbacks>();

        /// <summary>
        /// Orígenes con la sincronización automática pedida.
        /// </summary>
        private readonly ConcurrentDictionary<BridgeApp, bool> _liveSync = new ConcurrentDictionary<BridgeApp, bool>();

        /// <summary>
        /// Comandos enviados que aún esperan resultado, por id. Queda registrado hasta que la
        /// respuesta aparece o vence el tiempo máximo de espera.
        /// </summary>
        private readonly ConcurrentDictionary<string, (DateTime Desde, Action<BridgeCommandResult> Respuesta)> _seguimiento =
            new ConcurrentDictionary<string, (DateTime, Action<BridgeCommandResult>)>();
        /// <summary>
        /// The same object is republished on every tick, so changes from SetLiveSyncFor or
        /// UpdateModelPath appear within one interval.
        /// </summary>
        private readonly BridgeHostState _state = new BridgeHostState { App = BridgeApp.Revit };

        /// <summary>
        /// Avisa cuando se atendió un comando remoto, con su origen y una etiqueta legible.
        /// </summary>
        public event Action<BridgeApp, string> RemoteCommandReceived;

        public BridgeHostState State => _state;

        private Timer _pollTimer;
        /// <summary>
        /// This is 0 when idle and 1 while a tick runs; it is switched only through Interlocked.
        /// </summary>
        private int _isPolling;
        private int _usos;
        private bool _disposed;

        /// <summary>
        /// This is null before the first Acquire and after the last Release disposes the instance.
        /// </summary>
        public static BridgeHost Current => _instance;

        private BridgeHost(UIApplication app)
        {
            _executor = new CommandQueueHandler();
            _externalEvent = ExternalEvent.Create(_executor);
            _state.HostVersion = ReadRevitVersion(app);
            _state.ProcessId = Process.GetCurrentProcess().Id;
        }

        public static BridgeHost Acquire(UIApplication app)
        {
            lock (Cerrojo)
            {
                // A disposed instance is replaced rather than revived, so callers get a new timer
                // and a new external event.
                if (_instance == null || _instance._disposed)
                {
                    var uno = new BridgeHost(app);
                    BridgeChannel.EnsureFolders();
                    BridgeChannel.Cleanup();

                    // The first tick fires after 1000 ms and then every 1500 ms on a thread-pool
                    // thread, which is why Poll only queues work and never touches the model.
                    uno._pollTimer = new Timer(_ => uno.Poll(), null, 1000, 1500);
                    _instance = uno;
                }
                // The count rises for an existing instance too. Two Acquire calls give 2, and only
                // the second Release disposes the instance (2→1→0).
                _instance._usos++;
                return _instance;
            }
        }

        /// <summary>
        /// El último que se suelta libera el puente para que un Revit sin clientes no lo conserve.
        /// </summary>
        public void Release()
        {
            lock (Cerrojo)
            {
                if (_disposed) return;
                if (--_usos <= 0) Dispose();
            }
        }

        /// <summary>
        /// Acciones del modelo que un cliente remoto puede pedir, por origen.
        /// </summary>
        public HostCallbacks GetCallbacks(BridgeApp a) => _porOrigen.GetOrAdd(a, _ => new HostCallbacks());

        /// <summary>
        /// Commands that arrive later from a detached origin still run, but with empty callbacks.
        /// </summary>
        public void DetachOrigin(BridgeApp a) { _porOrigen.TryRemove(a, out _); SetLiveSyncFor(a, false); }

        public void SetLiveSyncFor(BridgeApp a, bool enabled)
        {
            // The dictionary works as a set, so the value is always true.
            if (enabled) _liveSync[a] = true;
            else _liveSync.TryRemove(a, out _);

            // The list is rebuilt from all remaining keys on each change, so the state always
            // lists every enabled origin.
            State.LiveSyncTargets = string.Join(StringTable.GetString516(), _liveSync.Keys.Select(x => x.ToString()));
            State.LiveSyncEnabled = !_liveSync.IsEmpty;
        }

        /// <summary>
        /// Recuerda la ruta del documento abierto para mostrarla en el estado.
        /// </summary>
        public void UpdateModelPath(Document doc)
        {
            // A null document gives an empty path, and a failure while reading the path is logged
            // rather than thrown.
            try { State.ModelPath = doc?.PathName ?? string.Empty; }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException(StringTable.GetCachedString4027(), StringTable.GetCachedString4049(), ex); }
        }

        /// <summary>
        /// Escribe un comando con origen Revit y, si se pasa, arma el seguimiento para que el
        /// llamador reciba el resultado.
        /// </summary>
        public string Enviar(BridgeCommand cmd, Action<BridgeCommandResult> respuesta = null)
        {
            // Any source the caller already set is overwritten.
            cmd.Source = BridgeApp.Revit;
            string id = BridgeChannel.Send(cmd);
            // A result is tracked only when the send returned an id and a callback was given.
            // Otherwise the command is fire-and-forget.
            if (!string.IsNullOrEmpty(id) && respuesta != null)
                _seguimiento[id] = (DateTime.UtcNow, respuesta);
            return id;
        }
        /// <summary>
        /// Runs once per timer tick. The order is: publish state, settle tracked results, then take
        /// in new commands.
        /// </summary>
        private void Poll()
        {
            // Si el tic anterior aún no terminó, este se omite.
            if (Interlocked.CompareExchange(ref _isPolling, 1, 0) != 0) return;

            try
            {
                BridgeChannel.PublishState(_state);
                AtenderResultados();

                var cmds = BridgeChannel.Receive(BridgeApp.Revit);
                // With nothing to run, the event is not raised, and the finally block still clears
                // the flag.
                if (cmds.Count == 0) return;

                foreach (var cmd in cmds)
                {
                    _porOrigen.TryGetValue(cmd.Source, out var cb);
                    // The completion lambda publishes the result and then notifies subscribers. A
                    // throwing subscriber is logged, so it does not affect the published result.
                    _executor.Enqueue(cmd, cb ?? new HostCallbacks(), respuesta =>
                    {
                        BridgeChannel.PublishResult(respuesta);
                        try { RemoteCommandReceived?.Invoke(cmd.Source, IngresoRevit(cmd)); }
                        catch (Exception ex) { Diagnostics2.ErrorLogger.LogException(StringTable.GetCachedString4027(), StringTable.GetCachedString4050(), ex); }
                    });
                }
                // One Raise covers every command queued in this batch.
                _externalEvent.Raise();
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException(StringTable.GetCachedString4027(), StringTable.GetCachedString4050(), ex);
            }
            finally
            {
                // The flag is cleared in finally so that one failing tick cannot block every later
                // tick.
                Interlocked.Exchange(ref _isPolling, 0);
            }
        }

        /// <summary>
        /// Cierra los seguimientos cuyo resultado ya llegó del hilo de Revit o venció el plazo.
        /// Lo hace aunque el cliente ya no esté, para que el plazo libere el seguimiento aun si su proceso se fue.
        /// </summary>
        private void AtenderResultados()
        {
            // Iterating a snapshot lets Enviar add entries while this loop runs.
            foreach (var kv in _seguimiento.ToList())
            {
                var res = BridgeChannel.ReadResult(kv.Key);
                bool vencido = DateTime.UtcNow - kv.Value.Desde >= BridgeChannel.CommandTimeout;
                if (res == null && !vencido) continue;   // aún sin resultado: se vuelve a mirar el próximo tic
                // If another path already removed the entry, its callback is not invoked a second
                // time.
                if (!_seguimiento.TryRemove(kv.Key, out var pendiente)) continue;   // ya no está en seguimiento
                // When the timeout is reached with no result, the caller gets a failed result
                // carrying the same id.
                if (res == null) res = new BridgeCommandResult { CommandId = kv.Key, Success = false, Message = MelmeBex.Localization.Lang.Get(StringTable.GetCachedString4051()) };
                // A throwing callback is logged, and the remaining tracked entries are still
                // processed.
                try { pendiente.Respuesta(res); }
                catch (Exception ex) { Diagnostics2.ErrorLogger.LogException(StringTable.GetCachedString4027(), StringTable.GetCachedString4052(), ex); }
            }
        }

        /// <summary>Etiqueta legible del comando para la entrada reciente.</summary>
        private static string IngresoRevit(BridgeCommand c)
        {
            // Every known verb formats a localized text with the source. The fallback text also
            // receives the verb as a second argument.
            switch (c.Verb)
            {
                case BridgeVerb.EnableLiveSync: return string.Format(MelmeBex.Localization.Lang.Get(StringTable.GetCachedString4053()), c.Source);
                case BridgeVerb.DisableLiveSync: return string.Format(MelmeBex.Localization.Lang.Get(StringTable.GetCachedString4054()), c.Source);
                case BridgeVerb.SyncNow: return string.Format(MelmeBex.Localization.Lang.Get(StringTable.GetCachedString4055()), c.Source);
                case BridgeVerb.PushAll: return string.Format(MelmeBex.Localization.Lang.Get(StringTable.GetCachedString4056()), c.Source);
                case BridgeVerb.ExportCoordination: return string.Format(MelmeBex.Localization.Lang.Get(StringTable.GetCachedString4057()), c.Source);
                case BridgeVerb.SelectElements: return string.Format(MelmeBex.Localization.Lang.Get(StringTable.GetCachedString4058()), c.Source);
                case BridgeVerb.ImportResults: return string.Format(MelmeBex.Localization.Lang.Get(StringTable.GetCachedString4059()), c.Source);
                default: return string.Format(MelmeBex.Localization.Lang.Get(StringTable.GetCachedString4060()), c.Source, c.Verb);
            }
        }

        /// <summary>
        /// Acciones que un cliente remoto pide ejecutar sobre Revit. Cada origen tiene las suyas,
        /// para que ninguno pise al otro.
        /// </summary>
        public sealed class HostCallbacks
        {
            public Action<bool> SetLiveSync { get; set; }
            public Action SyncNow { get; set; }
            public Action PushAll { get; set; }
            public Action<string> ExportCoordination { get; set; }
            public Action<string> ApplyMetrado { get; set; }
            public Action<string, string> SelectElements { get; set; }
            public Action<string, string> ImportResults { get; set; }
            public Action<System.Collections.Generic.IReadOnlyDictionary<string, string>> ImportViewpoint { get; set; }
        }

        private static string ReadRevitVersion(UIApplication app)
        {
            // Any failure while reading the version leaves it empty instead of breaking
            // construction.
            try { return app.Application.VersionNumber ?? string.Empty; } catch { return string.Empty; }
        }

        public void Dispose()
        {
            // The flag is set first, so repeated or nested calls return at once.
            if (_disposed) return;
            _disposed = true;
            try { _pollTimer?.Dispose(); } catch (Exception ex) { Diagnostics2.ErrorLogger.LogException(StringTable.GetCachedString4027(), StringTable.GetCachedString4061(), ex); }
            try { _externalEvent.Dispose(); } catch (Exception ex) { Diagnostics2.ErrorLogger.LogException(StringTable.GetCachedString4027(), StringTable.GetCachedString4061(), ex); }
            // Clears the published Revit state, so clients stop seeing this host.
            BridgeChannel.ClearState(BridgeApp.Revit);
            // _instance is cleared only if it still points to this object.
            if (ReferenceEquals(_instance, this)) _instance = null;
        }
    }
}
