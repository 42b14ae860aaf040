/*
 * Caches chat responses in memory, keyed by the SHA-256 of the lowercased, trimmed input, so
 * inputs that differ only in case or outer whitespace share one entry. Each entry records when it
 * was stored. TryGetCached serves an entry only within the configured expiration and removes it
 * when it is read after that. Store first purges expired entries once the count reaches the
 * maximum, then inserts or replaces. GetStatistics counts only live entries and sums their hits.
 */
using System;
using System.Collections.Concurrent;

namespace MelmeBex.Services.Chat
{
    /// <summary>
    /// Cache for AI responses to avoid redundant API calls.
    /// Improves performance and reduces API costs.
    /// </summary>
    public class AIResponseCache
    {
        /// <summary>
        /// Keys are the Base64 text of a 32-byte SHA-256 digest, so every key is 44 characters
        /// whatever the input length.
        /// </summary>
        private readonly ConcurrentDictionary<string, CachedResponse> _cache;
        private readonly TimeSpan _defaultExpiration;
        private readonly int _maxCacheSize;

        /// <summary>
        /// The defaults give a 60-minute lifetime and a purge trigger at 100 entries; with
        /// expirationMinutes 5, an entry stored at 10:00 misses from 10:05 on.
        /// </summary>
        public AIResponseCache(int expirationMinutes = 60, int maxSize = 100)
        {
            _cache = new ConcurrentDictionary<string, CachedResponse>();
            _defaultExpiration = TimeSpan.FromMinutes(expirationMinutes);
            _maxCacheSize = maxSize;
        }

        /// <summary>
        /// Tries to get a cached response for the given input.
        /// </summary>
        public bool TryGetCached(string userInput, out RouterResponse response)
        {
            var key = ComputeHash(userInput);
            
            if (_cache.TryGetValue(key, out var cached))
            {
                // Check if expired
                if (DateTime.Now - cached.Timestamp < _defaultExpiration)
                {
                    response = cached.Response;
                    // Counts the reads served from this entry; GetStatistics sums these for live
                    // entries only.
                    lock (cached)
                    {
                        cached.HitCount++;
                    }
                    return true;
                }
                else
                {
                    // Expired - remove it
                    _cache.TryRemove(key, out _);
                }
            }

            response = null;
            return false;
        }

        /// <summary>
        /// Stores a response in the cache.
        /// </summary>
        public void Store(string userInput, RouterResponse response)
        {
            // Clean up if cache is too large
            if (_cache.Count >= _maxCacheSize)
            {
                // Only expired entries are purged, so when every entry is still live the new one
                // is added anyway and the count can pass _maxCacheSize.
                CleanOldEntries();
            }

            var key = ComputeHash(userInput);
            var cached = new CachedResponse
            {
                Response = response,
                Timestamp = DateTime.Now,
                HitCount = 0
            };

            // Storing the same normalized input again replaces the entry, which resets its
            // timestamp and hit count.
            _cache.AddOrUpdate(key, cached, (k, old) => cached);
        }

        private void CleanOldEntries()
        {
            var now = DateTime.Now;
            var toRemove = new System.Collections.Generic.List<string>();

            // Find expired entries
            foreach (var kvp in _cache)
            {
                if (now - kvp.Value.Timestamp > _defaultExpiration)
                {
                    toRemove.Add(kvp.Key);
                }
            }

            // Remove expired
            foreach (var key in toRemove)
            {
                _cache.TryRemove(key, out _);
            }
        }

        /// <summary>
        /// Gets cache statistics.
        /// </summary>
        public CacheStatistics GetStatistics()
        {
            int totalHits = 0;
            DateTime now = DateTime.Now;
            int activeEntries = 0;

            foreach (var kvp in _cache)
            {
                if (now - kvp.Value.Timestamp < _defaultExpiration)
                {
                    activeEntries++;
                    totalHits += kvp.Value.HitCount;
                }
            }

            return new CacheStatistics
            {
                TotalEntries = _cache.Count,
                ActiveEntries = activeEntries,
                TotalHits = totalHits,
                MaxSize = _maxCacheSize
            };
        }

        private string ComputeHash(string input)
        {
            // Simple hash for caching purposes
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                // Null input throws here; "Hello " and "hello" hash to the same key.
                var bytes = System.Text.Encoding.UTF8.GetBytes(input.ToLowerInvariant().Trim());
                var hash = sha256.ComputeHash(bytes);
                return Convert.ToBase64String(hash);
            }
        }

        private class CachedResponse
        {
            public RouterResponse Response { get; set; }
            public DateTime Timestamp { get; set; }
            public int HitCount { get; set; }
        }
    }

    public class CacheStatistics
    {
        public int TotalEntries { get; set; }
        public int ActiveEntries { get; set; }
        public int TotalHits { get; set; }
        public int MaxSize { get; set; }

        public override string ToString()
        {
            // Shows live entries against the purge threshold, for example "Cache: 3/100 active, 7
            // total hits".
            return $"Cache: {ActiveEntries}/{MaxSize} active, {TotalHits} total hits";
        }
    }
}
