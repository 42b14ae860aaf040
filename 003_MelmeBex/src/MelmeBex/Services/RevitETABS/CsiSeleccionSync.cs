/*
 * Keeps the selection matched both ways between Revit and the analysis program through the saved
 * mapping. Start hooks OnIdling to the document's idle event and starts a timer that runs LeerCsi
 * on a thread-pool thread. Stop undoes both, and Dispose calls Stop once. Each side remembers the
 * last set it saw and the last set it received from the other side, so a selection that was just
 * applied is not echoed back. Every call into the program is made while holding its Cerrojo lock,
 * which serialises the background send and the timer read.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using ContractDocuments;
using MelmeBex.Helpers.RevitETABS;

namespace MelmeBex.Services.RevitETABS
{
    /// <summary>
    /// Selección enlazada entre Revit y el programa CSI:
    ///
    ///    - De Revit al programa: un manejador del Idling (el momento en que Revit ha
    ///      quedado libre tras una operación) mira qué hay seleccionado y, si ha cambiado
    ///      y no viene del programa, lo traduce a nombres y se lo manda.
    ///    - Del programa a Revit: un temporizador en hilo aparte lee la selección del
    ///      programa y la pide en Revit.
    /// </summary>
    public sealed class CsiSeleccionSync : IDisposable
    {
        /// <summary>Pausa mínima entre dos lecturas de la selección de Revit.</summary>
        private const int PausaRevitMs = 300;

        /// <summary>Cada cuanto mira la selección en el programa</summary>
        private const int IntervaloCsiMs = 700;

        private readonly IRevitContext _revitContext;
        private readonly IETABSConnection _etabs;
        private readonly ElementMappingService _mapping;
        /// <summary>
        /// Started at construction, so the first idle check can run once 300 ms have passed.
        /// OnIdling restarts it at each check.
        /// </summary>
        private readonly Stopwatch _reloj = Stopwatch.StartNew();
        private Timer? _timer;
        /// <summary>
        /// Holds 0 or 1 and is set with Interlocked, so a timer tick that arrives while the
        /// previous read is still running returns at once.
        /// </summary>
        private int _leyendo;
        private bool _enganchado;
        private bool _disposed;

        /// <summary>La última selección vista de cada lado, para no repetir lo mismo.</summary>
        private HashSet<long> _ultimaRevit = new HashSet<long>();
        /// <summary>
        /// The ids LeerCsi last asked Revit to select. When Revit's selection equals this set,
        /// OnIdling does not send it back.
        /// </summary>
        private HashSet<long> _recibidaDeCsi = new HashSet<long>();
        /// <summary>
        /// Written by both directions. OnIdling stores the names it sends, so the next timer read
        /// of those same names is ignored.
        /// </summary>
        private HashSet<string> _ultimaCsi = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Guards _ultimaCsi and _versionCsi between the idle handler and the timer.</summary>
        private readonly object _cerrojoCsi = new object();
        /// <summary>Raised by OnIdling each time it records names to send.</summary>
        private int _versionCsi;
        /// <summary>Sends started by OnIdling that have not yet finished.</summary>
        private int _enviosPendientes;

        /// <summary>
        /// When false, both directions skip their work, but the idle hook and the timer stay in
        /// place.
        /// </summary>
        public bool Activa { get; set; } = true;

        /// <summary>
        /// La selección de Revit sale por aquí cuando el programa no está conectado, para que
        /// quien lo monte la mande por el puente.
        /// </summary>
        public Action<IReadOnlyCollection<long>>? EnviarPorPuente { get; set; }

        public CsiSeleccionSync(
            IRevitContext revitContext,
            IETABSConnection etabs,
            ElementMappingService mapping)
        {
            _revitContext = revitContext;
            _etabs = etabs;
            _mapping = mapping;
        }

        public void Start()
        {
            // A disposed instance never restarts. Repeated Start calls add no second handler and
            // no second timer.
            if (_disposed) return;
            if (!_enganchado)
            {
                DocumentEvents.Inactivo += OnIdling;
                _enganchado = true;
            }
            if (_timer == null)
                _timer = new Timer(LeerCsi, null, IntervaloCsiMs, IntervaloCsiMs);
        }

        public void Stop()
        {
            if (_enganchado) { DocumentEvents.Inactivo -= OnIdling; _enganchado = false; }
            _timer?.Dispose();
            _timer = null;
        }

        #region De Revit al programa

        private void OnIdling(object? sender, Autodesk.Revit.UI.Events.IdlingEventArgs e)
        {
            // Allows at most one check every 300 ms. Idle events skipped here do not restart the
            // clock.
            if (!Activa || _reloj.ElapsedMilliseconds < PausaRevitMs) return;
            _reloj.Restart();

            var sel = new HashSet<long>(_revitContext.SeleccionActual());
            // _ultimaRevit is updated even for an empty selection or an echo, so later changes are
            // compared against what Revit really showed.
            if (sel.SetEquals(_ultimaRevit)) return;
            _ultimaRevit = sel;

            if (sel.Count == 0 || sel.SetEquals(_recibidaDeCsi)) return;

            // Si el programa no está conectado, la selección se entrega para mandarla por el puente.
            if (!_etabs.IsConnected)
            {
                // Hands over a copy of the ids. Nothing is sent when no handler is attached.
                EnviarPorPuente?.Invoke(sel.ToList());
                return;
            }

            var barras = new List<string>();
            var areas = new List<string>();
            foreach (var id in sel)
            {
                var e2 = _mapping.GetMapping(id);
                // Ids that are unmapped or have no label are skipped. EsBarra decides which of the
                // two name lists receives each label.
                if (e2 == null || string.IsNullOrEmpty(e2.ETABSLabel)) continue;
                (e2.EsBarra ? barras : areas).Add(e2.ETABSLabel!);
            }
            if (barras.Count + areas.Count == 0) return;

            // Recorded before sending, so when the timer reads back these same names they are not
            // turned into a Revit selection.
            lock (_cerrojoCsi)
            {
                _ultimaCsi = new HashSet<string>(barras.Concat(areas), StringComparer.OrdinalIgnoreCase);
                _versionCsi++;
                Interlocked.Increment(ref _enviosPendientes);
            }

            // The send runs on a thread-pool task under the program lock, so the idle handler
            // never waits for the program. The task is not awaited.
            Task.Run(() =>
            {
                lock (_etabs.Cerrojo)
                {
                    try { _etabs.Seleccionar(barras, areas); }
                    finally { Interlocked.Decrement(ref _enviosPendientes); }
                }
            });
        }

        #endregion

        #region Del programa a Revit

        private void LeerCsi(object? state)
        {
            // The compare-exchange lets only one tick read at a time. The outer finally resets the
            // flag on every path once it has been taken.
            if (!Activa || !_etabs.IsConnected || Interlocked.CompareExchange(ref _leyendo, 1, 0) != 0)
                return;
            try
            {
                int version;
                lock (_cerrojoCsi) version = _versionCsi;
                // Si el programa está ocupado en otra llamada, se salta esta lectura.
                if (!Monitor.TryEnter(_etabs.Cerrojo)) return;
                Models.RevitETABS.CsiSeleccion sel;
                bool pendiente;
                try
                {
                    // Only the read itself runs under the lock. The comparison and mapping lookups
                    // below run after the lock is released.
                    sel = _etabs.LeerSeleccion();
                    pendiente = Volatile.Read(ref _enviosPendientes) > 0;
                }
                finally
                {
                    Monitor.Exit(_etabs.Cerrojo);
                }

                var todos = new HashSet<string>(
                    sel.Barras.Concat(sel.Areas), StringComparer.OrdinalIgnoreCase);
                // A selection identical to the last one ends here, including the names OnIdling
                // just sent. An empty program selection is remembered but not applied to Revit.
                // A read taken while a send from Revit was pending, or overtaken by a newer one,
                // is stale and is dropped.
                lock (_cerrojoCsi)
                {
                    if (pendiente || version != _versionCsi || todos.SetEquals(_ultimaCsi)) return;
                    _ultimaCsi = todos;
                }
                if (todos.Count == 0) return;

                // Names with no mapped Revit id are dropped. For example, three names of which one
                // is unmapped give two ids.
                var ids = todos
                    .Select(n => _mapping.GetRevitElementId(n))
                    .Where(id => id.HasValue)
                    .Select(id => id!.Value)
                    .ToList();
                if (ids.Count == 0) return;
                // Remembered before the request, so that when Revit's idle check sees exactly
                // these ids it does not send them back.
                _recibidaDeCsi = new HashSet<long>(ids);
                _revitContext.SeleccionarAsync(ids, false);
            }
            catch (Exception ex)
            {
                // Errors from the program or the mapping are only logged at debug level, and the
                // next tick tries again.
                RevitETABSLogger.Debug("Selección desde el programa: " + ex.Message);
            }
            finally { Interlocked.Exchange(ref _leyendo, 0); }
        }

        #endregion

        public void Dispose()
        {
            // Only the first call stops the hook and the timer. Later calls return at once.
            if (_disposed) return; _disposed = true;
            Stop();
        }
    }
}
