/*
 * Keeps one settings object per type between runs: a JSON file named after the type in the
 * per-user RalnoVan folder. Load gives back a new object with its defaults when no file exists or
 * the file cannot be read; Save writes the object over the previous file.
 */
using System;
using System.IO;
using System.Text.Json;

namespace RalnoVan.Helpers
{
    public static class EvvilinSettings
    {
        /// <summary>Per-user roaming folder, created on the first save.</summary>
        private static readonly string Folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RalnoVan", "settings");

        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions { WriteIndented = true };

        private static string PathOf(Type t) => Path.Combine(Folder, t.Name + ".json");

        public static T Load<T>() where T : new()
        {
            try
            {
                string file = PathOf(typeof(T));
                if (!File.Exists(file)) return new T();
                return JsonSerializer.Deserialize<T>(File.ReadAllText(file), JsonOpts) ?? new T();
            }
            catch (Exception ex)
            {
                Log.Debug($"EvvilinSettings.Load<{typeof(T).Name}>: {ex.GetType().Name}: {ex.Message}");
                return new T();
            }
        }

        public static void Save<T>(T settings)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                File.WriteAllText(PathOf(typeof(T)), JsonSerializer.Serialize(settings, JsonOpts));
            }
            catch (Exception ex)
            {
                Log.Warn($"EvvilinSettings.Save<{typeof(T).Name}>: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }
}
