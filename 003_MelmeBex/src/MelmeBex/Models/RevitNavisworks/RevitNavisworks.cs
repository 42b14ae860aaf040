/*
 * Plain data carriers for a clash-review link: clash rows naming the two elements involved,
 * timestamped sync messages, user settings, per-test clash counts and the outcome of a model
 * export. Constants cover button names, debounce limits and file locations. The computed
 * properties only format text from stored fields on each read.
 */
using System;
using Autodesk.Revit.DB;

namespace MelmeBex.Models.RevitNavisworks
{
    public sealed class ClashItem
    {
        public int Index { get; set; }
        public long ElementIdA { get; set; }
        public long ElementIdB { get; set; }
        public string CategoryA { get; set; } = "";
        public string NameA { get; set; } = "";
        public string LevelA { get; set; } = "";
        public string CategoryB { get; set; } = "";
        public string NameB { get; set; } = "";
        public string LevelB { get; set; } = "";
        /// <summary>
        /// Rebuilt from the four category and name fields on every read. No change notification is
        /// raised, so a bound view will not refresh if those fields change after binding.
        /// </summary>
        public string Description => $"{CategoryA}: {NameA} ↔ {CategoryB}: {NameB}";
        public string Severity { get; set; } = "Choque";
        public XYZ CenterPoint { get; set; } = XYZ.Zero;
        public string Distance { get; set; } = "";
        public string Origen { get; set; } = "Revit";
        public string Prueba { get; set; } = "";
        public string Estado { get; set; } = "";
    }

    public static class Config
    {
        public const string RibbonButtonName = "RevitNavisworksCmd";
        public const string CommandClass = "MelmeBex.Commands.RevitNavisworks.PushButton";
        /// <summary>
        /// The default lies inside the 500..10000 ms bounds below, but nothing in this class
        /// applies those bounds.
        /// </summary>
        public const int DefaultDebounceMs = 1200;
        public const int MinDebounceMs = 500;
        public const int MaxDebounceMs = 10000;
        /// <summary>
        /// Settings go under roaming application data and logs under local application data, each
        /// in a LogFolder subfolder.
        /// </summary>
        public static string AppDataFolder => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EVVILIN", LogFolder);
        public static string LogPath => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evvilin", LogFolder, "Logs");
        public const string LogFolder = "RevitNavisworks";
        public const string LogFileTemplate = "RevitNavisworks-.log";
        /// <summary>
        /// 50 × 1024 × 1024 = 52,428,800 bytes.
        /// </summary>
        public const int MaxLogFileSizeBytes = 50 * 1024 * 1024;
        public const int MaxLogRetainedFiles = 10;
        public static string ConfigFilePath => System.IO.Path.Combine(AppDataFolder, "config.json");
    }

    public sealed class SyncEvent
    {
        public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;
        public string Message { get; set; } = string.Empty;
        public string Severity { get; set; } = "Info";
        public string Hora
        {
            get
            {
                // Converted with the machine's current time zone on every read and shown in
                // 24-hour form, for example 14:05:09.
                var local = TimestampUtc.ToLocalTime();
                return local.ToString("HH:mm:ss");
            }
        }
    }

    public sealed class NavisAjustes
    {
        public bool IncluirVinculos { get; set; } = false;
        public string Carpeta { get; set; } = string.Empty;
        /// <summary>
        /// DebounceMs is not clamped here, so a loaded value can fall outside Config's minimum and
        /// maximum.
        /// </summary>
        public int DebounceMs { get; set; } = Config.DefaultDebounceMs;
        public bool ExportarAlGuardar { get; set; } = true;
        public bool ConvertirIds { get; set; } = true;
        public bool SeleccionCompartida { get; set; } = true;
        public bool TiempoReal { get; set; } = true;
    }

    public sealed class ClashResult
    {
        public string TestName { get; set; } = "";
        public int TotalClashes { get; set; }
        public int NewClashes { get; set; }
        public int ResolvedClashes { get; set; }
        public int ActiveClashes { get; set; }
        public DateTime LastRunUtc { get; set; } = DateTime.UtcNow;
    }

    public sealed class NavisExportResult
    {
        public bool Success { get; set; }
        public string OutputPath { get; set; } = "";
        public long FileSizeBytes { get; set; }
        public TimeSpan Duration { get; set; }
        public string ErrorMessage { get; set; } = "";
        /// <summary>
        /// A success taking 2.34 s that wrote 1,536,000 bytes reads "Exported (2.3s, 1500 KB)",
        /// with numbers in the current culture. On failure, a null or empty ErrorMessage gives just
        /// "Export failed".
        /// </summary>
        public string Summary => Success
            ? $"Exported ({Duration.TotalSeconds:F1}s, {FileSizeBytes / 1024.0:F0} KB)"
            : string.IsNullOrEmpty(ErrorMessage) ? "Export failed" : $"Export failed: {ErrorMessage}";
    }
}
