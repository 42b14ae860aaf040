/*
 * Saves and loads SyncSettings as indented camelCase JSON, with enums as strings, at the path
 * given by the CsiProducto passed to the constructor. Writes go to a temporary file that then
 * replaces or becomes the target. Failures are logged rather than thrown, and a missing or
 * unreadable file loads as new default settings.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using MelmeBex.Helpers.RevitETABS;
using MelmeBex.Models.RevitETABS;

namespace MelmeBex.Services.RevitETABS
{
    /// <summary>
    /// Configuración persistente: se guarda y se lee como JSON en la carpeta de datos del producto.
    /// </summary>
    public sealed class ConfigurationService
    {
        private readonly CsiProducto _producto;

        public ConfigurationService(CsiProducto producto) => _producto = producto;

        public void SaveSettings(SyncSettings settings)
            => Guardar(_producto.RutaConfiguracion, settings);

        public SyncSettings LoadSettings()
            => Leer<SyncSettings>(_producto.RutaConfiguracion) ?? new SyncSettings();

        private void Guardar<T>(string ruta, T valor)
        {
            try
            {
                Directory.CreateDirectory(_producto.CarpetaDatos);
                // Writing beside the target and then swapping leaves the previous file intact if
                // serialization or writing fails. File.Replace handles an existing target, since
                // File.Move fails when the destination exists.
                var tmp = ruta + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(valor, _jsonOptions));
                if (File.Exists(ruta)) File.Replace(tmp, ruta, null);
                else File.Move(tmp, ruta);
            }
            catch (Exception ex) { RevitETABSLogger.Error("No se pudo guardar " + Path.GetFileName(ruta) + ": " + ex.Message); }
        }

        private static T Leer<T>(string ruta) where T : class
        {
            try
            {
                // An absent file and a JSON null both give null, which LoadSettings turns into new
                // settings.
                return File.Exists(ruta) ? JsonSerializer.Deserialize<T>(File.ReadAllText(ruta), _jsonOptions) : null;
            }
            catch (Exception ex) { RevitETABSLogger.Warn("No se pudo leer " + Path.GetFileName(ruta) + ": " + ex.Message); return null; }
        }

        private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
        {
            WriteIndented         = true,
            PropertyNamingPolicy  = JsonNamingPolicy.CamelCase,
            Converters            = { new JsonStringEnumConverter() }
        };
    }
}
