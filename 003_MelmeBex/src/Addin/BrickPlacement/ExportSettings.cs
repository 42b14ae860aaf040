/*
 * Loads the add-in's persistent settings from a JSON file in the user's roaming application data
 * folder and writes them back there. Any missing file, null result or read error falls back to a
 * default instance, and save errors are only logged, so neither call ever throws to its caller.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using App.Resources;
using Diagnostics2;

namespace Addin.BrickPlacement
{
    /// <summary>
    /// Configuración persistente del módulo Ladrillo
    /// </summary>
    public sealed class ExportSettings
    {
        /// <summary>
        /// The path is computed once per process, and the folder name in its second segment comes
        /// from the string table.
        /// </summary>
        private static readonly string ArchivoAjustes = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            StringTable.DecodedString210(),
            "MelmeBex",
            "ajustes.json"
        );

        // Propiedades
        public string Folder { get; set; } = StringTable.DecodedString195();
        public bool Combine { get; set; } = true;
        public bool ColorOutput { get; set; } = true;
        public bool FitToPage { get; set; } = true;
        public bool HideCropBoundaries { get; set; } = true;
        public bool HideScopeBoxes { get; set; } = true;
        public bool HideReferencePlanes { get; set; } = true;
        public bool HideUnreferencedTags { get; set; } = true;

        // Métodos
        public static ExportSettings Load()
        {
            try
            {
                // A missing file, or JSON that deserializes to null, both yield an instance with
                // the property defaults.
                if (File.Exists(ArchivoAjustes))
                    return JsonConvert.DeserializeObject<ExportSettings>(File.ReadAllText(ArchivoAjustes)) ?? new ExportSettings();
            }
            catch (Exception ex)
            {
                // Unreadable or malformed files are logged and then replaced by defaults rather
                // than stopping the caller.
                ErrorLogger.LogException("MelmeBex", "Error al cargar configuración", ex);
            }
            return new ExportSettings();
        }

        public void Save()
        {
            try
            {
                // The folder is created first because WriteAllText does not create missing
                // directories, and the call does nothing if the folder already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(ArchivoAjustes));
                File.WriteAllText(ArchivoAjustes, JsonConvert.SerializeObject(this, Formatting.Indented));
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("MelmeBex", "Error al guardar configuración", ex);
            }
        }
    }
}
