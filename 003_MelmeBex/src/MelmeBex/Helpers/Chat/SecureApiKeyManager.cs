/*
 * Keeps named API keys in a hidden per-user JSON file, with each value encrypted by Windows DPAPI
 * for the current user plus a random 32-byte entropy file made on first use. Reads go through
 * GetApiKey, which tries the decrypted stored value first and then an environment variable. Writes
 * and removals load the whole dictionary, change one entry and rewrite the whole file. Each
 * load-change-save runs under one lock, and names are lowercased so lookups ignore case. The
 * constructor must succeed first, because it creates the folder and fixes the entropy that every
 * later encrypt and decrypt uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MelmeBex.Helpers.Chat
{
    /// <summary>
    /// Administrador seguro de API Keys usando encriptació DPAPI
    /// </summary>
    public sealed class SecureApiKeyManager
    {
        /// <summary>
        /// Lazy builds one shared instance on the first access to Instance, using Lazy's default
        /// thread-safe initialisation.
        /// </summary>
        private static readonly Lazy<SecureApiKeyManager> _instance = 
            new Lazy<SecureApiKeyManager>(() => new SecureApiKeyManager());
        
        public static SecureApiKeyManager Instance => _instance.Value;
        
        private readonly string _storagePath;
        /// <summary>
        /// Extra secret mixed into every Protect and Unprotect call. If the entropy file is
        /// deleted, a new random one is generated, and values written under the old one can no
        /// longer be decrypted.
        /// </summary>
        private readonly byte[] _entropy;
        /// <summary>
        /// Serialises the load-change-save sequences so that two threads in this process do not
        /// overwrite each other's changes.
        /// </summary>
        private readonly object _lockObj = new object();
        private readonly StructuredLogger _logger;
        private const string StorageFileName = "chat_keys.enc";
        private const string EntropyFileName = "chat_entropy.dat";

        public SecureApiKeyManager()
        {
            _logger = StructuredLogger.Instance;
            
            // Usar directori local d'usuari per mes seguretat
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string securityDir = Path.Combine(appData, "Evvilin", "Chat", "Security");
            Directory.CreateDirectory(securityDir);
            
            _storagePath = Path.Combine(securityDir, StorageFileName);
            string entropyFile = Path.Combine(securityDir, EntropyFileName);

            // An existing entropy file is reused as it is, whatever its length.
            if (File.Exists(entropyFile))
            {
                _entropy = File.ReadAllBytes(entropyFile);
            }
            else
            {
                _entropy = new byte[32];
                using (var rng = RandomNumberGenerator.Create())
                    rng.GetBytes(_entropy);
                File.WriteAllBytes(entropyFile, _entropy);
                File.SetAttributes(entropyFile, FileAttributes.Hidden);
            }
        }

        /// <summary>
        /// Obté una API key desencriptada
        /// </summary>
        public string GetApiKey(string keyName)
        {
            if (string.IsNullOrWhiteSpace(keyName))
                throw new ArgumentException("Key name is required", nameof(keyName));
            
            try
            {
                // Stored names are lowercased, so 'Chat_Key' and 'chat_key' find the same entry.
                string normalizedName = keyName.ToLowerInvariant();
                
                // Primer intenta del storage segur
                var storedKey = GetStoredKey(normalizedName);
                // Null and empty both fall through here, so a missing entry and a value Decrypt
                // could not read are handled the same way.
                if (!string.IsNullOrEmpty(storedKey))
                {
                    _logger.Debug($"API key '{keyName}' loaded from secure storage");
                    return storedKey;
                }
                
                // Després de variables d'entorn
                var envKey = Environment.GetEnvironmentVariable(keyName);
                if (!string.IsNullOrEmpty(envKey))
                {
                    _logger.Debug($"API key '{keyName}' loaded from environment variable");
                    return envKey;
                }
                
                return null;
            }
            catch (Exception ex)
            {
                // Any failure is logged and returned as null, the same as a missing key; a file
                // that cannot be read was already treated as holding no key.
                _logger.Error($"Error getting API key '{keyName}'", ex);
                return null;
            }
        }

        /// <summary>
        /// Desa una API key de forma encriptada
        /// </summary>
        public bool StoreApiKey(string keyName, string apiKey)
        {
            if (string.IsNullOrWhiteSpace(keyName))
                throw new ArgumentException("Key name is required", nameof(keyName));
            if (string.IsNullOrWhiteSpace(apiKey))
                throw new ArgumentException("API key is required", nameof(apiKey));
            
            // Concurrent calls must not run between another call's LoadAllKeys and SaveAllKeys, or
            // that call's entry would be lost in the rewrite.
            lock (_lockObj)
            {
                try
                {
                    var keys = LoadAllKeys();
                    // Replaces any existing value under the same lowercased name; the dictionary
                    // holds Base64 ciphertext, never the plain key.
                    keys[keyName.ToLowerInvariant()] = Encrypt(apiKey);
                    SaveAllKeys(keys);
                    
                    _logger.Info($"API key '{keyName}' stored securely");
                    return true;
                }
                catch (Exception ex)
                {
                    _logger.Error($"Error storing API key '{keyName}'", ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Elimina una API key emmagatzemada
        /// </summary>
        public bool RemoveApiKey(string keyName)
        {
            // A blank name returns false here rather than throwing, unlike in GetApiKey and
            // StoreApiKey.
            if (string.IsNullOrWhiteSpace(keyName))
                return false;
            
            lock (_lockObj)
            {
                try
                {
                    var keys = LoadAllKeys();
                    // The file is rewritten only when an entry was actually removed.
                    if (keys.Remove(keyName.ToLowerInvariant()))
                    {
                        SaveAllKeys(keys);
                        _logger.Info($"API key '{keyName}' removed");
                        return true;
                    }
                    return false;
                }
                catch (Exception ex)
                {
                    _logger.Error($"Error removing API key '{keyName}'", ex);
                    return false;
                }
            }
        }

        private string GetStoredKey(string keyName)
        {
            // Taken on reads too, so a read in this process does not see the file while another
            // thread is rewriting it. A file that cannot be read counts as holding no key here,
            // so GetApiKey still falls back to the environment.
            lock (_lockObj)
            {
                Dictionary<string, string> keys;
                try { keys = LoadAllKeys(); }
                catch { return null; }
                if (keys.TryGetValue(keyName, out var encrypted))
                {
                    // Decrypt returns null on bad Base64 or a failed Unprotect, which makes
                    // GetApiKey fall back to the environment.
                    return Decrypt(encrypted);
                }
                return null;
            }
        }

        private Dictionary<string, string> LoadAllKeys()
        {
            if (!File.Exists(_storagePath))
                return new Dictionary<string, string>();
            
            // Any read or parse error is passed to the caller, so a store or removal fails
            // instead of rewriting the file without the entries it could not read.
            try
            {
                string encryptedJson = File.ReadAllText(_storagePath);
                // A file holding the JSON literal null deserialises to null, which is why this
                // falls back to an empty dictionary.
                var result = JsonSerializer.Deserialize<Dictionary<string, string>>(encryptedJson) 
                    ?? new Dictionary<string, string>();
                
                // Normalitzar claus a minúscules
                var normalized = new Dictionary<string, string>();
                // If two stored names differ only in case, the one enumerated later wins.
                foreach (var kvp in result)
                    normalized[kvp.Key.ToLowerInvariant()] = kvp.Value;
                
                return normalized;
            }
            catch
            {
                // Si el fitxer està malmès o bloquejat, propagar l'error
                throw;
            }
        }

        private void SaveAllKeys(Dictionary<string, string> keys)
        {
            string json = JsonSerializer.Serialize(keys);
            // Hidden is cleared first because Windows refuses to overwrite a hidden file in create
            // mode; it is set again after the write.
            if (File.Exists(_storagePath))
                File.SetAttributes(_storagePath, FileAttributes.Normal);
            File.WriteAllText(_storagePath, json);
            File.SetAttributes(_storagePath, FileAttributes.Hidden);
        }

        private string Encrypt(string plainText)
        {
            byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
            // CurrentUser scope ties the ciphertext to this Windows user, so another account
            // cannot Unprotect it even with the same entropy.
            byte[] encryptedBytes = ProtectedData.Protect(plainBytes, _entropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encryptedBytes);
        }

        private string Decrypt(string encryptedText)
        {
            try
            {
                byte[] encryptedBytes = Convert.FromBase64String(encryptedText);
                byte[] plainBytes = ProtectedData.Unprotect(encryptedBytes, _entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plainBytes);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Carrega la configuració des del storage segur (per compatibilitat)
        /// </summary>
        public SecureApiKeyManager LoadConfiguration()
        {
            // Reads nothing and returns the same instance, so a call to it has no effect on state.
            return this;
        }

        /// <summary>
        /// Obté la clau API per un proveïdor específic (per compatibilitat)
        /// </summary>
        public string GetApiKeyForProvider(string providerName)
        {
            return GetApiKey(providerName);
        }

        /// <summary>
        /// Estableix la clau API per un proveïdor específic (per compatibilitat)
        /// </summary>
        public void SetApiKey(string keyName, string apiKey)
        {
            // StoreApiKey's success flag is dropped, so a failed store shows only in the log,
            // though the blank-argument checks still throw.
            StoreApiKey(keyName, apiKey);
        }
    }
}
