/*
 * Polls the analysis model on a timer and compares what it reads with the previous snapshot. Each
 * pass reads the bars and shell labels under the connection's lock. Mapping entries whose label
 * has vanished are marked orphaned, and entries whose label reappears go back to mapped. Bars
 * whose section or end points changed are collected, unmapped bars are counted, and notices are
 * raised only when those counts change. When the sync settings allow receiving into Revit, the
 * collected changes are applied in one transaction. The snapshot is shared by the timer thread,
 * Start's background task and the sync engine's completion handler, so it is swapped under its own
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using MelmeBex.Helpers.RevitETABS;
using MelmeBex.Models.RevitETABS;

namespace MelmeBex.Services.RevitETABS
{
    /// <summary>
    /// Sondeo inverso de ETABS.
    ///
    /// Cada pocos segundos lee las barras y las áreas del modelo CSI y las compara con la última foto:
    /// marca como huérfanos los espejos cuyo elemento ya no existe en el modelo, cuenta las barras
    /// que aún no tienen espejo en Revit y, si la sincronización admite cambios en Revit, mueve o
    /// retipa las barras que cambiaron.
    /// </summary>
    public sealed class ETABSReversePoller : IDisposable
    {
        private readonly IETABSConnection _etabs;
        private readonly IRevitContext _revitContext;
        private readonly ElementMappingService _mappingService;
        private readonly SyncEngine _syncEngine;

        private System.Threading.Timer _timer;
        /// <summary>
        /// 0 when idle and 1 while a tick is running; OnTick sets it with CompareExchange so that
        /// overlapping timer callbacks skip instead of queueing.
        /// </summary>
        private int _enCurso;
        private bool _disposed;

        /// <summary>Última foto tomada del modelo (tras sincronizar desde Revit y al arrancar el sondeo).</summary>
        private readonly object _cerrojoFoto = new object();
        /// <summary>
        /// Keyed by bar name ignoring case, matching the lookups in Comparar; the field is only
        /// ever replaced under _cerrojoFoto, so a reference taken inside the lock stays consistent.
        /// </summary>
        private Dictionary<string, CsiBarra> _foto = new Dictionary<string, CsiBarra>(StringComparer.OrdinalIgnoreCase);
        private int _intervaloMs = 2000;

        // Avisa de que cambió el recuento de diferencias, no en cada pasada.
        private int _huerfanosAvisados = -1;
        /// <summary>
        /// Both counters start at -1, so the first pass always differs and fires
        /// DiferenciasCambiaron, even when both counts are zero.
        /// </summary>
        private int _nuevosAvisados = -1;

        public ETABSReversePoller(IETABSConnection etabs, IRevitContext revitContext,
            ElementMappingService mappingService, SyncEngine syncEngine)
        {
            _etabs = etabs;
            _revitContext = revitContext;
            _mappingService = mappingService;
            _syncEngine = syncEngine;

            // Tras sincronizar desde Revit, rehacer la foto para no avisar de cambios propios.
            _syncEngine.SyncCompleted += _ => { if (!_disposed) TakeSnapshot(); };
        }

        /// <summary>Activo mientras dure el sondeo.</summary>
        public bool Activo => _timer != null;

        /// <summary>Barras del modelo CSI que aún no tienen espejo en Revit.</summary>
        public int Nuevos { get; private set; }

        /// <summary>Intervalo del sondeo en milisegundos.</summary>
        public int IntervaloMs
        {
            get => _intervaloMs;
            set
            {
                // Clamped to 500–15000 ms, e.g. 100 becomes 500 and 20000 becomes 15000; Change
                // restarts a running timer with the clamped value as both due time and period.
                _intervaloMs = Math.Max(500, Math.Min(15000, value));
                _timer?.Change(_intervaloMs, _intervaloMs);
            }
        }

        /// <summary>Avisa de las diferencias y de los cambios aplicados en Revit.</summary>
        public event Action<SyncEvent> EventOccurred;

        /// <summary>Avisa de que el recuento de diferencias cambió, para refrescar el indicador del panel.</summary>
        public event Action DiferenciasCambiaron;

        /// <summary>Arranca el sondeo y toma una foto inicial del modelo CSI para tener con qué comparar.</summary>
        public void Start()
        {
            if (_disposed) return;
            if (_timer != null) return;
            // The first tick fires one interval later, and the snapshot is read on the thread pool
            // so Start does not block on the model; if a tick runs first, Comparar installs its
            // own read as the baseline anyway.
            _timer = new System.Threading.Timer(OnTick, null, _intervaloMs, _intervaloMs);
            System.Threading.Tasks.Task.Run(new System.Action(TakeSnapshot));
        }

        /// <summary>Para el sondeo.</summary>
        public void Stop()
        {
            // Disposing the timer does not wait for a callback already in progress, so a running
            // tick may still finish after Stop returns.
            _timer?.Dispose();
            _timer = null;
        }

        /// <summary>Toma una foto de las barras del modelo CSI.</summary>
        public void TakeSnapshot()
        {
            // While disconnected, the previous snapshot is kept unchanged.
            if (!_etabs.IsConnected) return;
            try
            {
                IReadOnlyList<CsiBarra> barras;
                // Waits for the connection lock here, whereas OnTick only tries it and gives up.
                lock (_etabs.Cerrojo)
                {
                    // Reads inside the SI-units scope, as OnTick does, so both snapshots compare
                    // coordinates in the same units.
                    using (_etabs.UnidadesSI())
                    {
                        barras = _etabs.LeerBarras();
                    }
                }
                lock (_cerrojoFoto)
                {
                    // ToDictionary throws on names that repeat ignoring case; the catch then logs
                    // it and the old snapshot stays.
                    _foto = barras.ToDictionary(b => b.Nombre, StringComparer.OrdinalIgnoreCase);
                }
            }
            catch (Exception ex)
            {
                RevitETABSLogger.Debug("TakeSnapshot: " + ex.Message);
            }
        }

        private void OnTick(object state)
        {
            // Skips the pass while the engine is pushing from Revit, so a half-written model is
            // not read as remote changes.
            if (!_etabs.IsConnected || _syncEngine.Status == MelmeBex.Models.RevitETABS.SyncStatus.Syncing)
            {
                return;
            }
            if (System.Threading.Interlocked.CompareExchange(ref _enCurso, 1, 0) != 0)
            {
                return;
            }
            try
            {
                // If another operation holds the connection, this tick is dropped rather than
                // blocking a pool thread.
                bool tomado = System.Threading.Monitor.TryEnter(_etabs.Cerrojo);
                if (!tomado)
                {
                    return;
                }

                IReadOnlyList<CsiBarra> barras;
                HashSet<string> areas;
                try
                {
                    using (_etabs.UnidadesSI())
                    {
                        barras = _etabs.LeerBarras();
                        areas = new HashSet<string>(_etabs.GetAllShellLabels(), StringComparer.OrdinalIgnoreCase);
                    }
                }
                finally
                {
                    // The lock is released before Comparar, so the comparison and the Revit write
                    // never hold the connection.
                    System.Threading.Monitor.Exit(_etabs.Cerrojo);
                }
                Comparar(barras, areas);
            }
            catch (Exception ex)
            {
                RevitETABSLogger.Error("Sondeo inverso: " + ex.Message);
            }
            finally
            {
                // Always clears the guard, including after an early return or an exception, so
                // later ticks can run.
                Interlocked.Exchange(ref _enCurso, 0);
            }
        }

        private void Comparar(IReadOnlyList<CsiBarra> barras, HashSet<string> areas)
        {
            // A duplicate name throws here, and OnTick's catch logs it.
            Dictionary<string, CsiBarra> csiMar = barras.ToDictionary(b => b.Nombre, StringComparer.OrdinalIgnoreCase);
            Dictionary<string, CsiBarra> fotoAnterior;
            lock (_cerrojoFoto)
            {
                // The current read becomes the baseline for the next tick, so each change is
                // collected once rather than on every pass.
                fotoAnterior = _foto;
                _foto = csiMar;
            }

            var cambios = new List<(ElementMappingEntry entry, CsiBarra csi)>();
            foreach (ElementMappingEntry m in _mappingService.AllMappings)
            {
                string nombre = m.ETABSLabel;
                if (string.IsNullOrEmpty(nombre)) {
                    continue;
                }
                // Bar entries are checked against bar names and all other entries against shell
                // labels.
                bool existe = m.EsBarra ? csiMar.ContainsKey(nombre) : areas.Contains(nombre);
                if (!existe) {
                    if (m.Status == MappingStatus.Mapped) {
                        // Only entries still mapped are marked, so an orphan is not marked again
                        // on every pass.
                        _mappingService.MarcarHuerfano(nombre);
                    }
                }
                else {
                    if (m.Status == MappingStatus.Orphaned) {
                        // An orphan whose label exists again is restored directly on the entry.
                        m.Status = MappingStatus.Mapped;
                    }
                    // Shells and bars missing from the previous snapshot are never compared, for
                    // example a bar created since the last read.
                    if (!m.EsBarra || !fotoAnterior.TryGetValue(nombre, out CsiBarra anterior)) {
                        continue;
                    }
                    CsiBarra actual = csiMar[nombre];
                    if (!Igual(anterior, actual))
                    {
                        cambios.Add((m, actual));
                    }
                }
            }

            // Counts bars in the current read for which the mapping service returns no Revit
            // element id.
            Nuevos = csiMar.Keys.Count(k => !_mappingService.GetRevitElementId(k).HasValue);
            AvisarDiferencias();
            // Notices are raised before this check, so differences are reported even when
            // RecibeRevit is off.
            if (cambios.Count == 0 || !_syncEngine.Settings.RecibeRevit)
            {
                return;
            }
            AplicarEnRevit(cambios);
        }

        private static bool Igual(CsiBarra a, CsiBarra b)
        {
            // Equal when the sections match ignoring case and MismaBarra accepts the two end-point
            // triples with a tolerance of 0.01.
            return string.Equals(a.Seccion, b.Seccion, StringComparison.OrdinalIgnoreCase)
                && CsiGeometria.MismaBarra(new double[]
                {
                    a.X1,
                    a.Y1,
                    a.Z1
                }, new double[]
                {
                    a.X2,
                    a.Y2,
                    a.Z2
                }, new double[]
                {
                    b.X1,
                    b.Y1,
                    b.Z1
                }, new double[]
                {
                    b.X2,
                    b.Y2,
                    b.Z2
                }, 0.01);
        }

        private void AvisarDiferencias()
        {
            int orphanCount = _mappingService.OrphanCount;
            // For example, if 3 orphans were already reported, 3 again raises nothing and 4 raises
            // a warning; a drop to 0 raises no warning but still refreshes the panel below.
            if (orphanCount != _huerfanosAvisados && orphanCount > 0) {
                RaiseEvent(SyncSeverity.Warning, string.Format(MelmeBex.Localization.Lang.Get("CSI_PollHuerfanos"), orphanCount, _etabs.Producto.Nombre));
            }
            if (Nuevos != _nuevosAvisados && Nuevos > 0) {
                RaiseEvent(SyncSeverity.Info, string.Format(MelmeBex.Localization.Lang.Get("CSI_PollNuevos"), Nuevos, _etabs.Producto.Nombre));
            }
            if (orphanCount != _huerfanosAvisados || Nuevos != _nuevosAvisados)
            {
                _huerfanosAvisados = orphanCount;
                _nuevosAvisados = Nuevos;
                DiferenciasCambiaron?.Invoke();
            }
        }

        /// <summary>Aplica los cambios del modelo CSI sobre Revit: mueve cada barra y cambia su tipo
        /// si varió su perfil. Todo en una sola transacción.</summary>
        private void AplicarEnRevit(List<(ElementMappingEntry entry, CsiBarra csi)> cambios)
        {
            var sw = Stopwatch.StartNew();
            int aplicados = 0;
            int sinTipo = 0;
            // ExecuteInTransaction returns false when the transaction fails, and every change
            // shares the one transaction.
            bool ok = _revitContext.ExecuteInTransaction(string.Format(MelmeBex.Localization.Lang.Get("CSI_TxDesdeCsi"), _etabs.Producto.Nombre), doc =>
            {
                foreach (var (entry, csi) in cambios)
                {
                    var resultado = CsiRevit.AplicarBarra(doc, entry.RevitElementId, csi);
                    // A bar counts once as applied, whether it moved, was retyped or both.
                    if (resultado.Movido || resultado.TipoCambiado) aplicados++;
                    if (resultado.SinTipoEquivalente) sinTipo++;
                }
            });
            sw.Stop();

            if (ok && aplicados > 0)
                RaiseEvent(SyncSeverity.Info,
                    string.Format(MelmeBex.Localization.Lang.Get("CSI_PollAplicados"),
                        aplicados, _etabs.Producto.Nombre, sw.ElapsedMilliseconds));
            // The missing-type count comes from the loop and is reported whatever ok is.
            if (sinTipo > 0)
                RaiseEvent(SyncSeverity.Warning,
                    string.Format(MelmeBex.Localization.Lang.Get("CSI_PollSinTipo"),
                        sinTipo, _etabs.Producto.Nombre));
            if (!ok)
                RaiseEvent(SyncSeverity.Error,
                    string.Format(MelmeBex.Localization.Lang.Get("CSI_PollFallo"), cambios.Count));
        }

        private void RaiseEvent(SyncSeverity severity, string message)
        {
            var evt = new SyncEvent
            {
                Severity = severity,
                Message = message,
                TimestampUtc = DateTime.UtcNow
            };
            // Subscribers are invoked on the calling thread, usually the timer's pool thread.
            EventOccurred?.Invoke(evt);
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            // Set before Stop, so a later Start returns at its first check.
            _disposed = true;
            Stop();
        }
    }
}
