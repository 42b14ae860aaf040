/*
 * Keeps chat history as a JSON Lines file under the user's local application data folder, with one
 * serialized Entry per line. Append adds a line and then trims the file to the newest MaxEntries
 * lines. LoadRecent parses the lines back and returns the newest ones, and Clear deletes the file.
 * All three hold one static lock, so calls within a process never interleave, and each passes its
 * own exceptions to ErrorLogger instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Diagnostics2;

// ============================================================================
// Memoria del Asistente (Persistencia)
// Ubicación: MelmeBex/Helpers/Chat/ChatMemoryStore.cs
// ============================================================================

namespace MelmeBex.Helpers.Chat
{
    /// <summary>
    /// Persistencia simple de historial de chat (JSONL).
    /// Restaurar la conversación al reabrir la ventana y entender referencias implícitas.
    /// </summary>
    public static class ChatMemoryStore
    {
        private static readonly object _lock = new object();
        /// <summary>
        /// Counts file lines, blank ones included, and is checked after every append.
        /// </summary>
        private const int MaxEntries = 600; // límite de entradas para no crecer indefinidamente

        public sealed class Entry
        {
            /// <summary>
            /// These one-letter JSON names are the on-disk format. Renaming them makes existing
            /// lines deserialize with an empty Message, and LoadRecent then drops those lines.
            /// </summary>
            [JsonPropertyName("t")]
            public string Timestamp { get; set; } = ""; // timestamp ISO
            [JsonPropertyName("r")]
            public string Role { get; set; } = ""; // rol: user|assistant|system
            [JsonPropertyName("m")]
            public string Message { get; set; } = ""; // mensaje
        }

        private static string StorePath
        {
            get
            {
                // Memoria separada del chat temporal
                // Se guarda en %LocalAppData%\\EVVILIN\\Chat\\history.jsonl
                var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var dir = Path.Combine(appData, "EVVILIN", "Chat");
                // Each read of StorePath creates the folder when it is missing, so no setup call
                // is needed.
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, "history.jsonl");
            }
        }

        public static void Append(string role, string message)
        {
            // Blank messages are never stored; role is stored as given, without checks.
            if (string.IsNullOrWhiteSpace(message)) return;

            // The "o" format writes a round-trip ISO 8601 local time that includes the offset.
            var entry = new Entry
            {
                Timestamp = DateTime.Now.ToString("o"),
                Role = role,
                Message = message
            };

            lock (_lock)
            {
                try
                {
                    File.AppendAllText(StorePath, JsonSerializer.Serialize(entry) + Environment.NewLine);
                    // Trimming runs inside the same lock, right after each write.
                    TrimIfNeeded();
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException("Chat", "ChatMemoryStore.Append", $"[ChatMemory] Append error: {ex.Message}", ex);
                }
            }
        }

        public static List<Entry> LoadRecent(int max)
        {
            lock (_lock)
            {
                try
                {
                    if (!File.Exists(StorePath)) return new List<Entry>();
                    var lines = File.ReadAllLines(StorePath);
                    // Only the last max entries are returned. A max of 0 gives an empty list; a
                    // negative max makes GetRange throw, and the outer catch turns that into an
                    // empty list.
                    var list = new List<Entry>();
                    foreach (var line in lines)
                    {
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        // Each line is parsed separately, so a corrupt line is skipped without
                        // losing the rest.
                        try
                        {
                            var e = JsonSerializer.Deserialize<Entry>(line);
                            if (e != null && !string.IsNullOrEmpty(e.Message)) list.Add(e);
                        }
                        catch (System.Exception ex)
                        {
                            ErrorLogger.LogException("Chat", "ChatMemoryStore.LoadRecent", ex);
                        }
                    }

                    // Últimos N
                    return list.Count > max ? list.GetRange(list.Count - max, max) : list;
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException("Chat", "ChatMemoryStore.LoadRecent", $"[ChatMemory] Load error: {ex.Message}", ex);
                    return new List<Entry>();
                }
            }
        }

        public static void Clear()
        {
            lock (_lock)
            {
                try
                {
                    if (File.Exists(StorePath)) File.Delete(StorePath);
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException("Chat", "ChatMemoryStore.Clear", $"[ChatMemory] Clear error: {ex.Message}", ex);
                }
            }
        }

        /// <summary>
        /// The caller must already hold _lock, as Append does, because this rewrites the whole file
        /// without locking.
        /// </summary>
        private static void TrimIfNeeded()
        {
            try
            {
                // Recorte sencillo: si el archivo supera MaxEntries, conserva los últimos.
                var all = File.ReadAllLines(StorePath);
                if (all.Length <= MaxEntries) return;

                // Example: with 601 lines, Skip(1) drops the oldest line and keeps the last 600.
                var keep = all.Skip(all.Length - MaxEntries).ToArray();
                File.WriteAllLines(StorePath, keep);
            }
            catch (System.Exception ex)
            {
                ErrorLogger.LogException("Chat", "ChatMemoryStore.TrimIfNeeded", ex);
            }
        }
    }
}
