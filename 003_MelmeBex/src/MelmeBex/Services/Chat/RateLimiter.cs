/*
 * Throttles callers with a sliding window over the timestamps of granted requests, checked against
 * an hourly cap and a per-minute cap. All three public methods take the same lock, drop entries
 * that are an hour old or more, and then count what is left. Only CanProceed records a new
 * request, while GetWaitTime and GetStatistics just read. Times are local DateTime.Now values, so
 * the windows follow the system clock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelmeBex.Services.Chat
{
    /// <summary>
    /// Implementación de rate limiting con ventana deslizante
    /// </summary>
    public class RateLimiter
    {
        /// <summary>
        /// Holds the timestamps of granted requests in enqueue order, oldest at the front. After
        /// pruning, its count equals the number of requests granted in the last hour.
        /// </summary>
        private readonly Queue<DateTime> _requests;
        private readonly int _maxRequestsPerHour;
        private readonly int _maxRequestsPerMinute;
        /// <summary>
        /// Every public method holds this lock for the whole prune, check and update sequence, so
        /// two threads cannot both pass the check for the last free slot.
        /// </summary>
        private readonly object _lock = new();

        /// <summary>
        /// By default the limiter allows 60 requests per hour and 10 per minute. A limit of zero or
        /// less makes CanProceed refuse every request.
        /// </summary>
        public RateLimiter(int maxRequestsPerHour = 60, int maxRequestsPerMinute = 10)
        {
            _requests = new Queue<DateTime>();
            _maxRequestsPerHour = maxRequestsPerHour;
            _maxRequestsPerMinute = maxRequestsPerMinute;
        }

        /// <summary>
        /// Verifica si se puede proceder con una nueva solicitud
        /// </summary>
        public bool CanProceed()
        {
            lock (_lock)
            {
                var now = DateTime.Now;
                // Pruning first turns the hourly check into a plain count of the queue.
                CleanOldRequests(now);

                // Verificar límite por hora
                if (_requests.Count >= _maxRequestsPerHour)
                {
                    return false;
                }

                // Verificar límite por minuto
                var recentRequests = _requests.Count(r => (now - r).TotalMinutes < 1);
                // The minute window is counted by scanning the whole queue, because the queue is
                // pruned only at the one-hour boundary.
                if (recentRequests >= _maxRequestsPerMinute)
                {
                    return false;
                }

                // Registrar la solicitud
                _requests.Enqueue(now);
                // Only granted requests are recorded, so refused calls neither count toward the
                // limits nor lengthen the wait.
                return true;
            }
        }

        /// <summary>
        /// Obtiene el tiempo de espera necesario antes de la próxima solicitud
        /// </summary>
        public TimeSpan GetWaitTime()
        {
            lock (_lock)
            {
                var now = DateTime.Now;
                CleanOldRequests(now);

                // Si excede límite por hora
                if (_requests.Count >= _maxRequestsPerHour)
                {
                    // The front entry is the oldest request in the hour, and the wait lasts until
                    // it turns an hour old. For example, with the oldest at 10:05:00 and now at
                    // 10:50:00, the wait is 15 minutes.
                    if (_requests.Count == 0)
                    {
                        return TimeSpan.MaxValue;
                    }
                    var oldest = _requests.Peek();
                    return oldest.AddHours(1) - now;
                }

                // Si excede límite por minuto
                var recentRequests = _requests.Where(r => (now - r).TotalMinutes < 1);
                // recentRequests is a deferred query. It is evaluated here and again by Min below,
                // under the same lock and with the same now, so both passes see the same entries.
                if (recentRequests.Count() >= _maxRequestsPerMinute)
                {
                    if (!recentRequests.Any())
                    {
                        return TimeSpan.MaxValue;
                    }
                    var oldestRecent = recentRequests.Min();
                    // For example, with a cap of 10 per minute and the oldest of ten recent
                    // requests 20 seconds ago, the wait is 40 seconds.
                    return oldestRecent.AddMinutes(1) - now;
                }

                // Zero means that a CanProceed call made at this moment would be granted.
                return TimeSpan.Zero;
            }
        }

        /// <summary>
        /// Obtiene estadísticas actuales
        /// </summary>
        public RateLimitStatistics GetStatistics()
        {
            lock (_lock)
            {
                var now = DateTime.Now;
                CleanOldRequests(now);

                var requestsLastHour = _requests.Count;
                var requestsLastMinute = _requests.Count(r => (now - r).TotalMinutes < 1);
                var requestsLast5Minutes = _requests.Count(r => (now - r).TotalMinutes < 5);

                // The remaining counts are the caps minus current usage.
                return new RateLimitStatistics
                {
                    RequestsInLastHour = requestsLastHour,
                    RequestsInLastMinute = requestsLastMinute,
                    RequestsInLast5Minutes = requestsLast5Minutes,
                    MaxRequestsPerHour = _maxRequestsPerHour,
                    MaxRequestsPerMinute = _maxRequestsPerMinute,
                    RemainingRequestsThisHour = _maxRequestsPerHour - requestsLastHour,
                    RemainingRequestsThisMinute = _maxRequestsPerMinute - requestsLastMinute
                };
            }
        }

        /// <summary>
        /// Limpia solicitudes antiguas (más de 1 hora)
        /// </summary>
        private void CleanOldRequests(DateTime now)
        {
            // An entry exactly one hour old is dropped (>= 1). The loop stops at the first younger
            // entry, because the queue is in time order.
            while (_requests.Count > 0 && (now - _requests.Peek()).TotalHours >= 1)
            {
                _requests.Dequeue();
            }
        }
    }

    /// <summary>
    /// Estadísticas del rate limiter
    /// </summary>
    public class RateLimitStatistics
    {
        public int RequestsInLastHour { get; set; }
        public int RequestsInLastMinute { get; set; }
        public int RequestsInLast5Minutes { get; set; }
        public int MaxRequestsPerHour { get; set; }
        public int MaxRequestsPerMinute { get; set; }
        public int RemainingRequestsThisHour { get; set; }
        public int RemainingRequestsThisMinute { get; set; }

        public override string ToString()
        {
            // Formats as, for example, "Rate Limit: 12/60 (hora), 3/10 (minuto)".
            return $"Rate Limit: {RequestsInLastHour}/{MaxRequestsPerHour} (hora), " +
                   $"{RequestsInLastMinute}/{MaxRequestsPerMinute} (minuto)";
        }
    }
}
