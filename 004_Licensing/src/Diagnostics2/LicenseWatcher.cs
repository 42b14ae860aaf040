/*
 * Re-checks the licence online every interval while the add-in runs. A refresh that answers (a
 * non-null CheckResult) is compared with the last state: active to refused calls onRevoked and
 * sets ServiceSuspension, refused to active calls onReactivated and clears it; every answer goes
 * to onChecked. No answer (offline) changes nothing; the gate keeps judging the cache.
 */
using System;
using System.Threading;
using Evvilin.Core.Services.Models;
using Licensing;

namespace Diagnostics2
{
    public sealed class LicenseWatcher : IDisposable
    {
        private readonly LicenseClient _core;
        private readonly TimeSpan _interval;
        private readonly Action<CheckResult> _onRevoked;
        private readonly Action<CheckResult>? _onChecked;
        private readonly Action<CheckResult>? _onReactivated;
        private Timer? _timer;
        private bool _wasActive;
        private int _running;

        public LicenseWatcher(LicenseClient core, TimeSpan interval, Action<CheckResult> onRevoked,
            Action<CheckResult>? onChecked, Action<CheckResult>? onReactivated)
        {
            _core = core ?? throw new ArgumentNullException(nameof(core));
            _interval = interval;
            _onRevoked = onRevoked;
            _onChecked = onChecked;
            _onReactivated = onReactivated;
        }

        public void Start()
        {
            _wasActive = _core.IsGateOpen();
            _timer = new Timer(_ => Tick(), null, _interval, _interval);
        }

        /// <summary>One pass; overlapping passes are skipped.</summary>
        internal void Tick()
        {
            if (Interlocked.Exchange(ref _running, 1) == 1) return;
            try
            {
                CheckResult result = _core.RefreshAsync().GetAwaiter().GetResult();
                if (result == null) return;
                bool active = result.Valid && _core.IsGateOpen();
                _onChecked?.Invoke(result);
                if (_wasActive && !active)
                {
                    ServiceSuspension.Set(true);
                    _onRevoked?.Invoke(result);
                }
                else if (!_wasActive && active)
                {
                    ServiceSuspension.Set(false);
                    _onReactivated?.Invoke(result);
                }
                _wasActive = active;
            }
            catch (Exception ex)
            {
                Logger.LogThrottled(nameof(LicenseWatcher), ex.Message, ex);
            }
            finally
            {
                Interlocked.Exchange(ref _running, 0);
            }
        }

        public void Dispose()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
