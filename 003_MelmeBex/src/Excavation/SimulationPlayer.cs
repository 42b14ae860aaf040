/*
 * Drives frame-by-frame playback of SimulationFrame items. A WPF DispatcherTimer advances an
 * index, and each step queues the frame on SimulationViewHandler, then raises the ExternalEvent so
 * the model change runs when Revit calls the handler. The handler reports back through
 * FrameApplied and ViewRestored, which are passed on as FrameChanged and a log line. Frames must
 * be loaded before Play does anything. Stop2 queues a restore of the original view state through
 * the same queue-and-raise path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using Autodesk.Revit.UI;
using App.Resources;
using MelmeBex.Models.Planning4D;

namespace Excavation
{
    /// <summary>
    /// Controlador de simulación 4D.
    /// Gestiona la reproducción frame-a-frame usando un DispatcherTimer
    /// en el hilo WPF y delega la manipulación del modelo a Revit via ExternalEvent.
    /// </summary>
    internal sealed class SimulationPlayer : IDisposable
    {
        private readonly SimulationViewHandler _handler;
        private readonly ExternalEvent _externalEvent;
        /// <summary>
        /// Kept by reference from LoadFrames; every use checks the index against its Count, so an
        /// empty list makes playback and seeks do nothing.
        /// </summary>
        private List<SimulationFrame> _frames = new List<SimulationFrame>();
        private int _currentFrameIndex;
        private DispatcherTimer? _timer;
        /// <summary>
        /// Paired with _isPaused, which Pause sets only while this is true; Play reads the pause
        /// flag to resume the existing timer instead of restarting at frame 0.
        /// </summary>
        private bool _isPlaying;
        private bool _isPaused;

        public bool IsPlaying  => _isPlaying;
        public bool IsPaused   => _isPaused;
        public int  CurrentFrameIndex => _currentFrameIndex;
        public int  TotalFrames       => _frames.Count;
        /// <summary>
        /// Null whenever the index is out of range, including an empty list and the state after the
        /// final tick, when the index has moved one past the end.
        /// </summary>
        public SimulationFrame? CurrentFrame =>
            (_currentFrameIndex >= 0 && _currentFrameIndex < _frames.Count)
                ? _frames[_currentFrameIndex] : null;

        public event Action<SimulationFrame>? FrameChanged;
        public event Action? SimulationCompleted;
        public event Action<string>? LogMessage;

        public SimulationSettings Settings { get; set; } = new SimulationSettings();

        public SimulationPlayer(SimulationViewHandler handler, ExternalEvent externalEvent)
        {
            _handler = handler;
            _externalEvent = externalEvent;

            _handler.FrameApplied += OnFrameApplied;
            _handler.ViewRestored  += OnViewRestored;
            // Forwards the handler's messages to this class's own LogMessage listeners.
            _handler.LogMessage    += OnHandlerLog;
        }

        // ── Carga ──────────────────────────────────────────────────────

        public void LoadFrames(List<SimulationFrame> frames)
        {
            // Replaces the list without touching the timer, and resets the index so the next seek
            // or Play starts from the first frame.
            _frames = frames;
            _currentFrameIndex = 0;
            LogMessage?.Invoke($"📦 Frames cargados: {frames.Count} " +
                               $"| Rango: {frames.FirstOrDefault()?.SimulationDate:dd/MM/yyyy} → {frames.LastOrDefault()?.SimulationDate:dd/MM/yyyy}");
        }

        // ── Controles de reproducción ──────────────────────────────────

        public void Play()
        {
            if (_frames.Count == 0) { LogMessage?.Invoke("⚠ Sin frames cargados."); return; }
            // Resuming keeps the current index and the timer's interval; only a fresh start below
            // resets to frame 0 and builds a new timer.
            if (_isPaused)
            {
                _isPaused = false;
                _timer?.Start();
                LogMessage?.Invoke(StringTable.GetCachedString1110());
                return;
            }

            _timer?.Stop();
            _isPlaying  = true;
            _isPaused   = false;
            _currentFrameIndex = 0;

            // The interval is the base interval divided by the speed multiplier, with a floor of
            // 50 ms: 500 ms at x2 gives 250 ms, while at x20 it gives 25 and is raised to 50.
            int ms = Math.Max(50, (int)(Settings.FrameIntervalMs / Settings.SpeedMultiplier));
            // Background priority makes ticks run on the UI thread below input and rendering work.
            _timer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(ms)
            };
            _timer.Tick += OnTimerTick;
            _timer.Start();

            LogMessage?.Invoke($"▶ Simulación iniciada (velocidad x{Settings.SpeedMultiplier:F1})");

            // Mostrar primer frame de inmediato
            RequestFrame(_currentFrameIndex);
        }

        public void Pause()
        {
            if (!_isPlaying) return;
            _isPaused = true;
            _timer?.Stop();
            LogMessage?.Invoke("⏸ Pausado.");
        }

        public void Stop2()
        {
            _timer?.Stop();
            _timer = null;
            _isPlaying = false;
            _isPaused  = false;
            // Restoring uses the same queue-then-raise path as frames, so the model is only
            // changed inside Revit's external event call; OnViewRestored logs once the handler
            // reports it done.
            _handler.QueueRestoreView();
            _externalEvent.Raise();
            LogMessage?.Invoke("⏹ Simulación detenida.");
        }

        public void SeekToIndex(int index)
        {
            if (index < 0 || index >= _frames.Count) return;
            _currentFrameIndex = index;
            RequestFrame(_currentFrameIndex);
        }

        public void SeekToDate(DateTime date)
        {
            if (_frames.Count == 0) return;
            // Picks the first frame dated on or after the requested day, ignoring time of day;
            // with frames on the 1st, 5th and 10th, seeking the 6th lands on the 10th and seeking
            // the 12th falls back to the last frame.
            int idx = _frames.FindIndex(f => f.SimulationDate.Date >= date.Date);
            SeekToIndex(idx >= 0 ? idx : _frames.Count - 1);
        }

        public void SetSpeed(double multiplier)
        {
            Settings.SpeedMultiplier = multiplier;
            if (_timer != null)
            {
                // Applied to a running timer at once; without a timer the multiplier is only
                // stored and used by the next Play.
                int ms = Math.Max(50, (int)(Settings.FrameIntervalMs / multiplier));
                _timer.Interval = TimeSpan.FromMilliseconds(ms);
            }
            LogMessage?.Invoke($"⏱ Velocidad: x{multiplier:F1}");
        }

        // ── Lógica interna ─────────────────────────────────────────────

        private void OnTimerTick(object? sender, EventArgs e)
        {
            // While _handler.IsReady is false the tick returns before advancing, so the index only
            // moves when the handler can take another frame.
            if (!_handler.IsReady) return;

            _currentFrameIndex++;
            // Running past the last frame ends playback: the timer is dropped and
            // SimulationCompleted fires, but unlike Stop2 no view restore is queued.
            if (_currentFrameIndex >= _frames.Count)
            {
                _timer?.Stop();
                _timer = null;
                _isPlaying = false;
                SimulationCompleted?.Invoke();
                LogMessage?.Invoke("✅ Simulación completada.");
                return;
            }

            RequestFrame(_currentFrameIndex);
        }

        private void RequestFrame(int index)
        {
            if (index < 0 || index >= _frames.Count) return;
            // Queue first, then raise, so the handler already holds the frame and settings when
            // Revit runs the external event.
            _handler.QueueApplyFrame(_frames[index], Settings);
            _externalEvent.Raise();
        }

        private void OnFrameApplied(SimulationFrame frame)
        {
            FrameChanged?.Invoke(frame);
        }

        private void OnViewRestored()
        {
            LogMessage?.Invoke("↩ Estado original restaurado.");
        }

        private void OnHandlerLog(string msg)
        {
            LogMessage?.Invoke(msg);
        }

        public void Dispose()
        {
            // Stops ticking so no more frames are requested after disposal, then detaches from the
            // handler's frame, restore and log events.
            _timer?.Stop();
            _timer = null;
            _handler.FrameApplied -= OnFrameApplied;
            _handler.ViewRestored  -= OnViewRestored;
            _handler.LogMessage    -= OnHandlerLog;
        }
    }
}
