/*
 * Loads and saves a PluginSettings as indented JSON in a folder under the user's roaming
 * application data. Whenever reading or writing fails, it logs the error and either returns
 * defaults or carries on, instead of throwing.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using App.Resources;
using Diagnostics2;

namespace Budgeting
{
    /// <summary>Persiste la última configuración elegida para retomarla al volver a abrir.</summary>
    public static class SettingsStore
    {
        public static PluginSettings Load()
        {
            try
            {
                // A missing file, a file holding the JSON literal null, and unreadable or
                // malformed content all end in a new default object, so callers always get a
                // non-null result.
                if (File.Exists(_file))
                    return JsonConvert.DeserializeObject<PluginSettings>(File.ReadAllText(_file)) ?? new PluginSettings();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.GetString2396(), StringTable.GetString2410(), ex);
            }
            return new PluginSettings();
        }

        public static void Save(PluginSettings a)
        {
            try
            {
                // CreateDirectory does nothing when the folder already exists. The write replaces
                // the whole file, and any failure reaches only the log, never the caller.
                Directory.CreateDirectory(_dir);
                File.WriteAllText(_file, JsonConvert.SerializeObject(a, Formatting.Indented));
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.GetString2396(), StringTable.GetString2411(), ex);
            }
        }

        /// <summary>
        /// Static initializers run in textual order, so _dir must stay declared above _file, which
        /// is built from it.
        /// </summary>
        private static readonly string _dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringTable.DecodedString210(), StringTable.GetString2396());

        private static readonly string _file = Path.Combine(_dir, StringTable.GetString585());
    }
}
