/*
 * Keeps one in-memory AppConfig backed by a JSON file under the user's application-data folder.
 * The constructor creates the folder and loads the file once; GetConfig and ReadConfig then return
 * that same cached instance, and SaveConfig or WriteConfig replaces it and rewrites the file. On
 * load, the tax country and default rate are realigned with the active RegionProfileContext, but
 * that change stays in memory until the next save. The static path and timestamp members let other
 * code inspect the file without creating an instance.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using MelmeBex.Models.Metrados.Regional;

namespace Budgeting
{
    /// <summary>
    /// Servicio de gestión de configuración
    /// </summary>
    public class ConfigManager
    {
        private readonly string _configPath;
        private readonly string _configFile;
        private readonly FileLogger _logger;
        private AppConfig _config;

        public ConfigManager()
        {
            _configPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Evvilin", "Basic");
            
            // Ensures SaveConfig can write the file later; it does nothing when the folder already
            // exists.
            Directory.CreateDirectory(_configPath);
            
            _configFile = Path.Combine(_configPath, "configuracion.json");
            _logger = new FileLogger();
            // Loading happens only here, so changes written to the file by others after
            // construction are not seen by this instance.
            _config = Cargar();
        }

        /// <summary>
        /// Returns the cached object itself, so edits made by callers change what every later
        /// GetConfig returns, even without saving.
        /// </summary>
        public AppConfig GetConfig() => _config;

        public AppConfig ReadConfig() => GetConfig(); // Alias

        /// <summary>
        /// Ruta absoluta del archivo de configuración compartida.
        /// </summary>
        public static string RutaArchivo =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Evvilin", "Basic", "configuracion.json");

        /// <summary>
        /// Última escritura conocida del archivo compartido (UTC), o
        /// <see cref="DateTime.MinValue"/> si no existe o no se puede leer.
        /// </summary>
        public static DateTime UltimaModificacion
        {
            get
            {
                try
                {
                    // Builds the same path as the constructor, so it works without a ConfigManager
                    // instance.
                    var ruta = RutaArchivo;
                    // Any I/O or permission error is swallowed and reported as DateTime.MinValue,
                    // the same as a missing file.
                    return File.Exists(ruta) ? File.GetLastWriteTimeUtc(ruta) : DateTime.MinValue;
                }
                catch { return DateTime.MinValue; }
            }
        }

        public void SaveConfig(AppConfig config)
        {
            try
            {
                // The cache is replaced before writing, so if serializing or writing fails, the
                // in-memory config already holds the new object while the exception is logged and
                // rethrown.
                _config = config;
                var json = JsonConvert.SerializeObject(config, Formatting.Indented);
                File.WriteAllText(_configFile, json);
                _logger.Info("Configuración guardada");
            }
            catch (Exception ex)
            {
                _logger.LogException("Error guardando configuración", ex);
                throw;
            }
        }

        public void WriteConfig(AppConfig config) => SaveConfig(config);

        private AppConfig Cargar()
        {
            try
            {
                if (File.Exists(_configFile))
                {
                    var json = File.ReadAllText(_configFile);
                    // A file containing the JSON literal null deserializes to null; the fallback
                    // substitutes defaults.
                    var loaded = JsonConvert.DeserializeObject<AppConfig>(json) 
                               ?? new AppConfig();
                    // Align the tax rate with the active region when the country changed.
                    ApplyRegionDefaults(loaded);
                    return loaded;
                }
            }
            catch (Exception ex)
            {
                _logger.LogException("No se pudo cargar configuración, usando valores por defecto", ex);
            }

            // Reached when the file is missing or loading failed. Region alignment is skipped here
            // because a new AppConfig already takes its tax rate from the current region.
            return new AppConfig();
        }

        /// <summary>
        /// Realigns the tax country to the ambient RegionProfileContext and, when
        /// it changed, overwrites IGVDefecto with that country's default rate.
        /// An empty PaisImpuesto while the ambient is the default edition only
        /// records the country and leaves the rate untouched.
        /// </summary>
        internal static void ApplyRegionDefaults(AppConfig config)
        {
            var region = RegionProfileContext.Current;
            // A null country code is treated as empty, so an empty PaisImpuesto matches it and
            // nothing changes.
            var ambient = region.CountryCode ?? "";
            var yaMigrado = string.Equals(config.PaisImpuesto, ambient, StringComparison.OrdinalIgnoreCase);
            bool esConfigNuevaSinMigrar =
                string.IsNullOrEmpty(config.PaisImpuesto) &&
                string.Equals(ambient, "PE-EDITION", StringComparison.OrdinalIgnoreCase);

            // A stored country that matches the ambient code, in any letter case, leaves
            // everything alone. A stored X with ambient Y overwrites IGVDefecto with Y's default
            // rate and stores Y. An empty stored country with ambient PE-EDITION only stores the
            // code and keeps the rate read from the file.
            if (!yaMigrado)
            {
                if (!esConfigNuevaSinMigrar)
                    config.IGVDefecto = (decimal)region.Tax.DefaultRatePct;
                config.PaisImpuesto = ambient;
            }
        }
    }
}
