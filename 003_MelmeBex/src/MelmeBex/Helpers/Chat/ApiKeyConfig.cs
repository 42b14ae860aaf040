/*
 * Resolves the Gemini chat key and caches it for ten minutes behind a lock. GetGeminiKey returns a
 * cached value while it is unexpired; otherwise it calls ResolveKey outside the lock, then stores
 * the result with a fresh expiry. ResolveKey tries the secure storage configuration first, then
 * the two environment variables. InvalidateCache clears both the key and the expiry, so the next
 * call resolves again.
 */
using System;
using MelmeBex.Services.Chat;

namespace MelmeBex.Helpers.Chat
{
    public static class ApiKeyConfig
    {
        private static string _cachedGeminiKey;
        private static readonly object _cacheLock = new object();
        private static DateTime _cacheExpiry = DateTime.MinValue;
        private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(10);

        public static string GetGeminiKey()
        {
            lock (_cacheLock)
            {
                // A null cached key always counts as a miss. When no key is found anywhere, the
                // storage and environment lookups repeat on every call instead of being cached.
                if (_cachedGeminiKey != null && DateTime.UtcNow < _cacheExpiry)
                    return _cachedGeminiKey;
            }

            // Resolution runs outside the lock, so two threads that miss at the same moment may
            // both resolve. Whichever finishes last writes the cache.
            string key = ResolveKey();

            lock (_cacheLock)
            {
                _cachedGeminiKey = key;
                _cacheExpiry = DateTime.UtcNow.Add(CacheDuration);
            }

            return key;
        }

        /// <summary>
        /// Counts as configured only when the resolved key is non-empty. It goes through the same
        /// cache as GetGeminiKey.
        /// </summary>
        public static bool IsGeminiConfigured() => !string.IsNullOrEmpty(GetGeminiKey());

        public static bool IsAnyAIConfigured() => true; // Siempre disponible con rule-based

        public static void InvalidateCache()
        {
            lock (_cacheLock)
            {
                _cachedGeminiKey = null;
                _cacheExpiry = DateTime.MinValue;
            }
        }

        private static string ResolveKey()
        {
            // 1. Primero intentar cargar desde SecureStorage (configurado desde UI)
            try
            {
                var apiKeyManager = new SecureApiKeyManager();
                var config = apiKeyManager.LoadConfiguration();
                var keyFromStorage = config.GetApiKeyForProvider("gemini");
                // An empty stored key falls through to the environment lookup, just as a missing
                // one does. Any exception is logged and also falls through.
                if (!string.IsNullOrEmpty(keyFromStorage))
                    return keyFromStorage;
            }
            catch (Exception ex)
            {
                Licensing.Logger.LogError("Chat", "ApiKeyConfig.ResolveKey: " +
                    "[ApiKeyConfig] Error cargando key Gemini desde SecureStorage: " + ex.Message, ex);
            }

            // 2. Luego variables de entorno
            return Environment.GetEnvironmentVariable("GEMINI_API_KEY")
                ?? Environment.GetEnvironmentVariable("GOOGLE_AI_API_KEY");
        }
    }
}
