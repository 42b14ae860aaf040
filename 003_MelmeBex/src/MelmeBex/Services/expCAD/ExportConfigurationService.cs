/*
 * Stores the export configuration and a history of batch results as JSON files in a folder under
 * the user's application data. The constructor creates that folder and loads the saved
 * configuration once. After that, reads come from memory, and SaveConfiguration updates both the
 * memory copy and the file. RecordExportHistory reads the history file, appends one entry per
 * batch, keeps the newest 50 and writes the file again. Read and write errors are logged and never
 * thrown, and defaults replace anything that cannot be read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using MelmeBex.Helpers.expCAD;
using MelmeBex.Models.expCAD;

namespace MelmeBex.Services.expCAD
{
    /// <summary>
    /// Servicio de configuración de exportación.
    /// Gestiona presets, historial y configuración por defecto.
    /// </summary>
    public class ExportConfigurationService
    {
        private readonly string _configDirectory;
        private readonly string _configFilePath;
        private readonly string _historyFilePath;

        /// <summary>
        /// Cached configuration. GetLastConfiguration returns this same instance, so a caller's
        /// edits change the cached object before anything is saved.
        /// </summary>
        private ExportConfiguration _lastConfiguration;

        public ExportConfigurationService()
        {
            _configDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "EVVILIN", "expCAD");

            // CreateDirectory does nothing if the folder exists, and creating it here means later
            // writes only have to deal with the files.
            Directory.CreateDirectory(_configDirectory);

            _configFilePath = Path.Combine(_configDirectory, "export-config.json");
            _historyFilePath = Path.Combine(_configDirectory, "export-history.json");

            _lastConfiguration = LoadLastConfiguration();
        }

        /// <summary>
        /// Obtiene la última configuración de exportación utilizada.
        /// </summary>
        public ExportConfiguration GetLastConfiguration()
        {
            return _lastConfiguration ?? CreateDefaultConfiguration();
        }

        /// <summary>
        /// Guarda la configuración de exportación.
        /// </summary>
        public void SaveConfiguration(ExportConfiguration config)
        {
            try
            {
                // Memory is updated before the write, so a failed write still leaves the new
                // configuration in use for this session.
                _lastConfiguration = config;
                var json = JsonConvert.SerializeObject(config, Formatting.Indented);
                File.WriteAllText(_configFilePath, json);
                ExpCADLogger.Debug("ConfigService", "Configuración guardada");
            }
            catch (Exception ex)
            {
                ExpCADLogger.Error("ConfigService", "Error guardando configuración", ex);
            }
        }

        /// <summary>
        /// Aplica un preset de exportación a la configuración actual.
        /// </summary>
        public ExportConfiguration ApplyPreset(ExportPreset preset, ExportConfiguration current)
        {
            // Copies the preset's export fields onto the given object and returns that same
            // object. Fields the preset does not carry, such as the output folder, the naming
            // pattern and discipline sorting, keep their current values.
            current.Format = preset.Format;
            current.Version = preset.Version;
            current.Unit = preset.Unit;
            current.Target = preset.Target;
            current.LayerMapping = preset.LayerMapping;
            current.ColorMapping = preset.ColorMapping;
            current.UsePaperSpace = preset.UsePaperSpace;
            current.IncludeCivil3DData = preset.IncludeCivil3DData;
            current.Name = preset.Name;
            current.Description = preset.Description;

            return current;
        }

        /// <summary>
        /// Registra una exportación en el historial.
        /// </summary>
        public void RecordExportHistory(ExportBatchResult result)
        {
            try
            {
                // An unreadable history file gives an empty list, so the next write replaces it
                // with only this entry.
                var history = LoadHistory();
                history.Add(new ExportHistoryEntry
                {
                    Timestamp = result.Timestamp,
                    TotalItems = result.TotalItems,
                    SuccessCount = result.SuccessCount,
                    FailedCount = result.FailedCount,
                    TotalTimeMs = result.TotalTimeMs,
                    OutputDirectory = result.OutputDirectory,
                    Summary = result.Summary
                });

                // Mantener solo los últimos 50 registros
                if (history.Count > 50)
                {
                    // The oldest entries sit at the start of the list, so with 53 entries the
                    // first 3 are removed and 50 remain.
                    history.RemoveRange(0, history.Count - 50);
                }

                var json = JsonConvert.SerializeObject(history, Formatting.Indented);
                File.WriteAllText(_historyFilePath, json);
            }
            catch (Exception ex)
            {
                ExpCADLogger.Error("ConfigService", "Error registrando historial", ex);
            }
        }

        private ExportConfiguration LoadLastConfiguration()
        {
            try
            {
                if (File.Exists(_configFilePath))
                {
                    var json = File.ReadAllText(_configFilePath);
                    // A file holding JSON null deserializes to null and is replaced by the
                    // defaults.
                    return JsonConvert.DeserializeObject<ExportConfiguration>(json)
                           ?? CreateDefaultConfiguration();
                }
            }
            catch (Exception ex)
            {
                ExpCADLogger.Error("ConfigService", "Error cargando configuración", ex);
            }

            return CreateDefaultConfiguration();
        }

        private List<ExportHistoryEntry> LoadHistory()
        {
            try
            {
                if (File.Exists(_historyFilePath))
                {
                    var json = File.ReadAllText(_historyFilePath);
                    return JsonConvert.DeserializeObject<List<ExportHistoryEntry>>(json)
                           ?? new List<ExportHistoryEntry>();
                }
            }
            catch (Exception ex)
            {
                ExpCADLogger.Error("ConfigService", "Error cargando historial", ex);
            }

            return new List<ExportHistoryEntry>();
        }

        /// <summary>
        /// The defaults do not set OutputDirectory, so DwgExportService chooses its own folder, and
        /// their ByCategory layer mapping is sent to Revit as AIA.
        /// </summary>
        private static ExportConfiguration CreateDefaultConfiguration()
        {
            return new ExportConfiguration
            {
                Name = "Default",
                Description = "Configuración predeterminada de exportación",
                Format = ExportFormat.DWG,
                Version = DwgVersion.AutoCAD2018,
                Unit = ExportUnit.Meters,
                Target = ExportTarget.AutoCAD,
                LayerMapping = LayerMappingStrategy.ByCategory,
                ColorMapping = ColorMappingStrategy.PreserveRevitColors,
                UsePaperSpace = true,
                FileNamingPattern = "{ProjectName}_{ViewName}"
            };
        }
    }

    /// <summary>
    /// Registro de historial de exportación.
    /// </summary>
    public class ExportHistoryEntry
    {
        /// <summary>
        /// Copied from ExportBatchResult. SkippedCount and the per-item results are not stored.
        /// </summary>
        public DateTime Timestamp { get; set; }
        public int TotalItems { get; set; }
        public int SuccessCount { get; set; }
        public int FailedCount { get; set; }
        public long TotalTimeMs { get; set; }
        /// <summary>
        /// The empty-string defaults keep these values non-null when a stored entry lacks them.
        /// </summary>
        public string OutputDirectory { get; set; } = string.Empty;
        public string Summary { get; set; } = string.Empty;
    }
}
