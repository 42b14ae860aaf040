/*
 * Written from LosaWindow's callers: keeps the slab window's last floor type and level between
 * sessions. Instance loads the JSON file once (defaults when it is missing or unreadable) and
 * SaveConfig writes Config back; failures are logged and never reach the window.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Diagnostics2;

namespace MelmeBex.Job.Services
{
    internal sealed class SettingsStore
    {
        private static readonly Lazy<SettingsStore> _instance = new Lazy<SettingsStore>(() => new SettingsStore());

        private readonly string _file = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Evvilin", "MelmeBex", "losa.json");

        public static SettingsStore Instance => _instance.Value;

        public LosaConfig Config { get; }

        private SettingsStore()
        {
            Config = Load();
        }

        private LosaConfig Load()
        {
            try
            {
                if (File.Exists(_file))
                    return JsonConvert.DeserializeObject<LosaConfig>(File.ReadAllText(_file)) ?? new LosaConfig();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("MelmeBex", "SettingsStore.Load", ex);
            }
            return new LosaConfig();
        }

        public void SaveConfig()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_file));
                File.WriteAllText(_file, JsonConvert.SerializeObject(Config, Formatting.Indented));
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("MelmeBex", "SettingsStore.SaveConfig", ex);
            }
        }

        public sealed class LosaConfig
        {
            public string LastFloorType { get; set; } = string.Empty;
            public string LastLevel { get; set; } = string.Empty;
        }
    }
}
