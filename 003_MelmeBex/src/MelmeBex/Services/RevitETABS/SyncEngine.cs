/*
 * Collects per-element changes from Revit into a keyed pending queue and pushes them to the
 * analysis model in batches. Batches go directly, under the connection's lock, or through the
 * EnvioPorPuente delegate when there is no direct connection. EnqueueChange merges each new diff
 * with any pending one for the same element and re-arms a one-shot debounce timer. When that timer
 * fires, ProcessBatch takes up to MaxBatchSize diffs, applies them through ElementMappingService
 * and finishes in Cerrar, while batches that cannot be delivered go back to the queue through
 * Devolver. A separate heartbeat pings the connection, and no timer-driven work happens until
 * Start has created the timers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evvilin.Bridge;
using MelmeBex.Helpers.RevitETABS;
using MelmeBex.Localization;
using MelmeBex.Models.RevitETABS;

namespace MelmeBex.Services.RevitETABS;

/// <summary>
/// Motor del puente Revit ⇄ ETABS.
///
/// <para>Trabaja siempre contra la INTERFAZ ( IETABSConnection ), no
/// contra una versión concreta. El producto activo (ETABS o SAP2000) y su
/// COM están encapsulados en la conexión.</para>
///
/// <para>Reglas que gobiernan el hilo:</para>
/// <list type="bullet">
///   <item>Todo acceso a COM ocurre dentro de `_etabs.Cerrojo`.</item>
///   <item>Si el modelo está bloqueado, se ESPERA: el lote vuelve a la cola.</item>
///   <item>El consumidor puede suscribirse a los eventos antes o después de Start().</item>
/// </list>
/// </summary>
public sealed class SyncEngine : IDisposable
{
    private readonly ElementMappingService _mappingService;
    private readonly IRevitContext _revitContext;
    private readonly IETABSConnection _etabs;

    /// <summary>
    /// Lock object guarding _pendientes; every read or write of the queue takes it, PendingCount
    /// included.
    /// </summary>
    private readonly object _cola = new();
    /// <summary>
    /// Pending diffs keyed by Revit element id, so the queue holds at most one diff per element and
    /// a later change replaces an earlier one.
    /// </summary>
    private readonly Dictionary<long, ElementDiff> _pendientes = new();
    /// <summary>
    /// Created disarmed in Start and armed only by Change calls, so it fires once per quiet period
    /// rather than periodically.
    /// </summary>
    private System.Threading.Timer? _debounceTimer;
    private System.Threading.Timer? _heartbeatTimer;
    private bool _disposed;

    // 0 libre · 1 trabajando (bool nativo no admite CompareExchange atómico). `Interlocked`
    // sobre este campo es obligatorio: Task.Run y el temporizador de debounce corren en hilos distintos.
    private int _isSyncing;

    // Avisos de atasco ya emitidos: cada lote los repetiría sin fin si no se sofocan.
    private bool _avisoBloqueo;
    private bool _avisoSinCanal;

    /// <summary>
    /// Changed only through SetStatus, which raises StatusChanged only when the value actually
    /// differs.
    /// </summary>
    public SyncStatus Status { get; private set; } = SyncStatus.Idle;
    /// <summary>
    /// Read on every enqueue and batch (category filter, debounce delay, batch size), so replacing
    /// it takes effect on the next call.
    /// </summary>
    public SyncSettings Settings { get; set; } = new();

    /// <summary>
    /// Only stores the dependencies; no timers exist until Start is called.
    /// </summary>
    public SyncEngine(ElementMappingService mappingService, IRevitContext revitContext, IETABSConnection etabs)
    {
        _mappingService = mappingService;
        _revitContext = revitContext;
        _etabs = etabs;
    }

    /// <summary>
    /// Canal por el que salen los cambios cuando no hay conexión directa al modelo. Devuelve
    /// <c>true</c> si el canal aceptó el lote.
    /// </summary>
    public Func<BridgeModel, bool>? EnvioPorPuente { get; set; }

    /// <summary>
    /// Takes the queue lock, so it can be read from any thread, but the count can change as soon as
    /// it returns.
    /// </summary>
    public int PendingCount { get { lock (_cola) return _pendientes.Count; } }

    // -- Eventos ----------------------------------------------------------------------

    public event Action<SyncStatus>? StatusChanged;
    public event Action<SyncResult>? SyncCompleted;
    public event Action<SyncEvent>? EventOccurred;

    /// <summary>Progreso 0..1 de la carga inicial y de cada lote.</summary>
    public event Action<double>? ProgressChanged;

    /// <summary>Cada vez que la cola cambia de tamaño.</summary>
    public event Action<int>? PendingChanged;

    /// <summary>El modelo se cerró o se perdió la conexión.</summary>
    public event Action? ConexionPerdida;

    // -- Lifecycle --------------------------------------------------------------------

    public void Start()
    {
        // A disposed engine never recreates its timers.
        if (_disposed) return;
        // The ??= keeps repeated Start calls from creating extra timers; both infinite values
        // leave it disarmed until EnqueueChange or Reanudar arms it.
        _debounceTimer ??= new System.Threading.Timer(_ => ProcesarSiHay(), null,
                                                     System.Threading.Timeout.InfiniteTimeSpan,
                                                     System.Threading.Timeout.InfiniteTimeSpan);
        // First ping after two seconds, then one every two seconds.
        _heartbeatTimer ??= new System.Threading.Timer(OnHeartbeat, null, 2000, 2000);

        // Una cola ya llena al arrancar deja el estado en Pending.
        SetStatus(PendingCount > 0 ? SyncStatus.Pending : SyncStatus.Idle);
    }

    /// <summary>
    /// Only disarms the debounce timer; queued diffs stay in place and the heartbeat timer keeps
    /// running.
    /// </summary>
    public void Stop() => _debounceTimer?.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);

    // -- Entrada ----------------------------------------------------------------------

    /// <summary>Encola un diff desde el RevitChangeListener. Los diffs se agrupan por elemento.</summary>
    public void EnqueueChange(long revitElementId, DiffOperation operation, RevitElementCategory category)
    {
        // Changes are ignored while sending from Revit is disabled in Settings; a Delete skips the
        // category check, so it is queued whatever the element's category.
        if (_disposed || !Settings.EnviaRevit) return;
        if (operation != DiffOperation.Delete && !Settings.Incluye(category)) return;

        // Borrar un elemento que nunca llegó a materializarse no debe
        // arrastrar un Delete a ETABS por un objeto que no existe.
        if (operation == DiffOperation.Delete && _mappingService.GetMapping(revitElementId) is null)
        {
            lock (_cola) _pendientes.Remove(revitElementId);   // el Add que lo hubiera precedido también se va
            PendingChanged?.Invoke(PendingCount);
            return;
        }

        // Only non-delete diffs read element data from Revit, and they read it now, so a batch
        // sends the state captured by the latest change.
        var diff = new ElementDiff
        {
            RevitElementId = revitElementId,
            Operation = operation,
            TransferData = operation == DiffOperation.Delete ? null : _revitContext.GetElementData(revitElementId)
        };
        // Sin datos de transferencia no hay nada que migrar.
        if (operation != DiffOperation.Delete && diff.TransferData is null) return;

        lock (_cola)
        {
            // Merging with a pending diff for the same element: Add then Modify keeps Add with the
            // newer data, Add then Delete drops both, and any other pair lets the new diff replace
            // the old one.
            if (_pendientes.TryGetValue(revitElementId, out var previo))
            {
                // Crear y borrar el mismo objeto dentro de la misma ventana: nunca llegó a ETABS.
                if (previo.Operation == DiffOperation.Add && operation == DiffOperation.Delete)
                {
                    _pendientes.Remove(revitElementId);
                    // Marks that nothing should be stored; the check below then skips the insert.
                    diff = null!;
                }
                // Crear y luego modificar antes del sync: sigue siendo un alta, con el dato último.
                else if (previo.Operation == DiffOperation.Add)
                {
                    diff.Operation = DiffOperation.Add;
                }
            }

            if (diff is not null)
            {
                // Cola llena: solo se admiten diffs de elementos que ya están en ella.
                if (_pendientes.Count >= 5000 && !_pendientes.ContainsKey(revitElementId))
                {
                    RaiseEvent(SyncSeverity.Warning,
                        string.Format(Lang.Get("CSI_EngColaLlena"), 5000));
                    return;
                }
                _pendientes[revitElementId] = diff;
            }
        }
        PendingChanged?.Invoke(PendingCount);

        // Only Idle moves to Pending here; Syncing, Locked, Error or Disconnected are left as they
        // are.
        if (Status == SyncStatus.Idle) SetStatus(SyncStatus.Pending);
        // Each call restarts the one-shot timer, so a burst produces a single batch: with
        // DebounceMs 500 and changes at 0, 200 and 400 ms, the batch starts at about 900 ms. With
        // auto sync off the queue waits for SyncNowAsync or Reanudar.
        if (Settings.AutoSyncEnabled)
            _debounceTimer?.Change(Settings.DebounceMs, System.Threading.Timeout.Infinite);
    }

    /// <summary>Sincroniza ahora (síncrono envuelto en Task para el botón).</summary>
    public Task<SyncResult> SyncNowAsync() => Task.Run(ProcessBatch);

    /// <summary>Rearma los avisos y reprograma el lote si queda cola.</summary>
    public void Reanudar()
    {
        // Clearing both flags lets the next locked-model or refused-channel batch warn again.
        _avisoBloqueo = false;
        _avisoSinCanal = false;
        // Arms the debounce timer even when AutoSyncEnabled is off, so pending diffs go out about
        // 50 ms later.
        if (PendingCount > 0) _debounceTimer?.Change(50, System.Threading.Timeout.Infinite);
    }

    // -- Carga masiva -----------------------------------------------------------------

    /// <summary>Carga inicial completa. Síncrono para el hilo de escritura, por eso va en Task.Run.</summary>
    public Task<int> FullSyncAsync(IReadOnlyList<ElementTransferData> datos, Action<double>? progress = null)
        => Task.Run(() =>
        {
            // Status becomes Syncing before the lock is taken, so a heartbeat tick during the load
            // skips its ping.
            SetStatus(SyncStatus.Syncing);
            RaiseEvent(SyncSeverity.Info, Lang.Get("CSI_EngCompletaInicio"));
            try
            {
                int mapped;
                // The connection lock is held for the whole initial mapping, so a batch waits on
                // it and a heartbeat skips until the load ends.
                lock (_etabs.Cerrojo)
                {
                    _etabs.AsegurarModelo();
                    // Unlike a batch, a locked model makes the full load fail through the catch
                    // below instead of waiting.
                    if (_etabs.ModeloBloqueado)
                        throw new InvalidOperationException(string.Format(Lang.Get("CSI_EngBloqueado"), _etabs.Producto.Nombre));

                    // The SI units scope is disposed when mapping returns or throws.
                    using (_etabs.UnidadesSI())
                        mapped = _mappingService.BuildInitialMapping(datos, p =>
                        {
                            progress?.Invoke(p);
                            ProgressChanged?.Invoke(p);
                        });
                }
                _mappingService.GuardarEtiquetas();
                // Any diffs queued before or during the full load are discarded once it succeeds.
                lock (_cola) _pendientes.Clear();
                PendingChanged?.Invoke(0);
                SetStatus(SyncStatus.Idle);
                RaiseEvent(SyncSeverity.Info, string.Format(Lang.Get("CSI_EngCompletaFin"), _mappingService.MappedCount, _etabs.Producto.Nombre));
                SyncCompleted?.Invoke(new SyncResult { Success = true, SuccessCount = mapped });
                return mapped;
            }
            catch (Exception ex)
            {
                // Rethrowing faults the returned task, so the caller sees the exception after the
                // Error status and event have been raised.
                SetStatus(SyncStatus.Error);
                RaiseEvent(SyncSeverity.Error, ex.Message);
                throw;
            }
        });

    // -- Lote -------------------------------------------------------------------------

    private void ProcesarSiHay() { if (PendingCount > 0) ProcessBatch(); }

    /// <summary>
    /// Removes up to MaxBatchSize diffs from the queue under its lock and returns them; Math.Max
    /// makes a zero or negative setting still take one diff.
    /// </summary>
    private List<ElementDiff> Tomar()
    {
        lock (_cola)
        {
            var lote = _pendientes.Values.Take(Math.Max(1, Settings.MaxBatchSize)).ToList();
            foreach (var d in lote) _pendientes.Remove(d.RevitElementId);
            return lote;
        }
    }

    /// <summary>
    /// Puts a batch back, except for elements that received a newer diff while the batch was out:
    /// if element 7 went out as Modify and a Delete for 7 arrived meanwhile, the Delete stays and
    /// the returned Modify is dropped.
    /// </summary>
    private void Devolver(IEnumerable<ElementDiff> lote)
    {
        lock (_cola)
            foreach (var d in lote)
                if (!_pendientes.ContainsKey(d.RevitElementId)) _pendientes[d.RevitElementId] = d;
    }

    /// <summary>
    /// Entered by the debounce timer and by SyncNowAsync; the guard below lets only one run at a
    /// time, and a concurrent call returns a failed result without touching the queue.
    /// </summary>
    private SyncResult ProcessBatch()
    {
        // Interlocked es OBLIGATORIO: el temporizador de debounce y Task.Run corren en
        // hilos distintos y un `if (_isSyncing) return;` plano dejaba entrar a dos tandas a la vez.
        if (Interlocked.CompareExchange(ref _isSyncing, 1, 0) != 0)
            return new SyncResult { Success = false };

        var sw = Stopwatch.StartNew();
        var result = new SyncResult();
        List<ElementDiff>? sinAplicar = null;

        try
        {
            // Desconectado: los cambios salen por el puente, y si nadie escucha quedan en cola.
            if (!_etabs.IsConnected) return EnviarPorPuente(result, sw);

            // Diffs leave the queue before the lock is taken, so changes arriving meanwhile are
            // queued again as new entries.
            var lote = Tomar();
            if (lote.Count == 0) return result;
            sinAplicar = lote;

            SetStatus(SyncStatus.Syncing);

            lock (_etabs.Cerrojo)
            {
                _etabs.AsegurarModelo();
                if (_etabs.ModeloBloqueado)
                {
                    // Modelo bloqueado: el lote vuelve a la cola.
                    Devolver(lote);
                    SetStatus(SyncStatus.Locked);
                    // The warning is raised only for the first locked batch in a row; the flag is
                    // cleared by the next batch that finds the model unlocked, or by Reanudar.
                    if (!_avisoBloqueo) RaiseEvent(SyncSeverity.Warning, string.Format(Lang.Get("CSI_EngBloqueado"), _etabs.Producto.Nombre));
                    _avisoBloqueo = true;
                    return result;
                }
                _avisoBloqueo = false;

                // Unidades SI mientras dure el lote.
                using (_etabs.UnidadesSI())
                {
                    int hechos = 0;
                    // Each diff is tried on its own, so a failing or throwing element counts as
                    // one failure and the rest of the batch still runs.
                    foreach (var diff in lote)
                    {
                        try
                        {
                            // Add counts as a success only when the mapping ends as Mapped; Add or
                            // Modify without transfer data, and any other operation value, count
                            // as failures.
                            bool ok = diff.Operation switch
                            {
                                DiffOperation.Add    => diff.TransferData is not null
                                                        && _mappingService.MapElement(diff.TransferData).Status == MappingStatus.Mapped,
                                DiffOperation.Modify => diff.TransferData is not null && _mappingService.UpdateElement(diff.TransferData),
                                DiffOperation.Delete => _mappingService.RemoveElement(diff.RevitElementId),
                                _                    => false
                            };
                            if (ok) result.SuccessCount++; else result.FailureCount++;
                        }
                        catch (Exception ex)
                        {
                            result.FailureCount++;
                            RevitETABSLogger.Warn($"Revit {diff.RevitElementId}: {ex.Message}");
                        }
                        // Progress is the share of diffs handled so far: the third of four reports
                        // 0.75.
                        ProgressChanged?.Invoke((double)(++hechos) / lote.Count);
                    }
                }

                sinAplicar = null;
                // The view is refreshed once per batch, still under the lock.
                _etabs.RefreshView();
            }

            // Labels are saved after the connection lock has been released.
            _mappingService.GuardarEtiquetas();
            return Cerrar(result, sw, string.Format(Lang.Get("CSI_EngTandaOk"), result.SuccessCount, _etabs.Producto.Nombre, sw.ElapsedMilliseconds));
        }
        catch (Exception ex)
        {
            // Reached on errors outside the per-diff loop, such as AsegurarModelo throwing.
            if (sinAplicar is not null) Devolver(sinAplicar);
            result.Success = false;
            SetStatus(SyncStatus.Error);
            RaiseEvent(SyncSeverity.Error, ex.Message);
            return result;
        }
        finally
        {
            // Done in finally, so an exception cannot leave the guard set and block every later
            // batch.
            Interlocked.Exchange(ref _isSyncing, 0);
            PendingChanged?.Invoke(PendingCount);   // los diffs que llegaron a mitad del lote ya están en cola
        }
    }

    /// <summary>
    /// La vía sin conexión directa: el motor no toca el COM — empaqueta el lote y lo entrega
    /// a <see cref="EnvioPorPuente"/>. Si el canal no lo acepta, el lote vuelve a la cola.
    /// </summary>
    private SyncResult EnviarPorPuente(SyncResult result, Stopwatch sw)
    {
        // Read once into a local so the delegate cannot change between the null check and the
        // call.
        var canal = EnvioPorPuente;
        // With no channel set nothing is taken, so the queue stays intact and the status is left
        // unchanged.
        if (canal is null) return result;

        var lote = Tomar();
        if (lote.Count == 0) return result;

        // Add and Modify diffs contribute their element data and Delete diffs only their ids;
        // CsiExtractor.APuente combines both into one package for the channel.
        var datos = lote.Where(d => d.TransferData is not null).Select(d => d.TransferData!);
        var borrados = lote.Where(d => d.Operation == DiffOperation.Delete).Select(d => d.RevitElementId);

        bool aceptado;
        try { aceptado = canal(CsiExtractor.APuente(datos, borrados)); }
        catch { Devolver(lote); throw; }
        if (!aceptado)
        {
            Devolver(lote);                                // no cayó al buzón: va en la próxima vuelta
            SetStatus(SyncStatus.Pending);
            if (!_avisoSinCanal) RaiseEvent(SyncSeverity.Warning, string.Format(Lang.Get("CSI_EngSinCanal"), _etabs.Producto.Nombre));
            _avisoSinCanal = true;
            return result;
        }

        _avisoSinCanal = false;
        // An accepted package counts every diff as a success, so FailureCount stays zero and
        // Cerrar reports success.
        result.SuccessCount = lote.Count;
        return Cerrar(result, sw, string.Format(Lang.Get("CSI_EngTandaPuente"), lote.Count, _etabs.Producto.Nombre));
    }

    /// <summary>Cierre común: estado, eventos y la cola bajo vigilancia.</summary>
    private SyncResult Cerrar(SyncResult result, Stopwatch sw, string mensajeOk)
    {
        sw.Stop();
        // Success means no diff failed; with 8 successes and 2 failures the partial message is
        // raised as a warning instead of mensajeOk.
        result.Success = result.FailureCount == 0;
        // Status goes back to Pending while diffs are still queued, such as the rest of a queue
        // larger than MaxBatchSize; with auto sync on, the debounce timer is armed again for them.
        SetStatus(PendingCount > 0 ? SyncStatus.Pending : SyncStatus.Idle);
        if (!_disposed && PendingCount > 0 && Settings.AutoSyncEnabled)
            _debounceTimer?.Change(Settings.DebounceMs, System.Threading.Timeout.Infinite);
        RaiseEvent(result.Success ? SyncSeverity.Info : SyncSeverity.Warning,
                   result.Success
                       ? mensajeOk
                       : string.Format(Lang.Get("CSI_EngTandaParcial"), result.SuccessCount, result.FailureCount));
        SyncCompleted?.Invoke(result);
        return result;
    }

    // -- Vigilancia -------------------------------------------------------------------

    private void OnHeartbeat(object? state)
    {
        // Runs on a timer thread; no ping is made while disconnected or while Status reports a
        // batch in progress.
        if (!_etabs.IsConnected || Status == SyncStatus.Syncing) return;
        // Si alguien tiene cogido el cerrojo, esta vuelta se omite.
        if (!System.Threading.Monitor.TryEnter(_etabs.Cerrojo)) return;
        bool alive;
        try { alive = _etabs.Ping(); }
        finally { System.Threading.Monitor.Exit(_etabs.Cerrojo); }

        if (alive) return;
        // Each failing tick sets Disconnected and raises both the error event and ConexionPerdida;
        // queued diffs are kept.
        SetStatus(SyncStatus.Disconnected);
        RaiseEvent(SyncSeverity.Error, string.Format(Lang.Get("CSI_EngPerdida"), _etabs.Producto.Nombre));
        ConexionPerdida?.Invoke();
    }

    private void SetStatus(SyncStatus nuevo)
    {
        if (Status == nuevo) return;
        Status = nuevo;
        StatusChanged?.Invoke(nuevo);
    }

    /// <summary>
    /// Every event carries a UTC timestamp taken when it is raised.
    /// </summary>
    private void RaiseEvent(SyncSeverity severity, string message)
        => EventOccurred?.Invoke(new SyncEvent { Severity = severity, Message = message, TimestampUtc = DateTime.UtcNow });

    public void Dispose()
    {
        // Repeated calls do nothing; after disposal EnqueueChange and Start ignore every call.
        if (_disposed) return;
        _disposed = true;
        _debounceTimer?.Dispose();
        _heartbeatTimer?.Dispose();
    }
}
