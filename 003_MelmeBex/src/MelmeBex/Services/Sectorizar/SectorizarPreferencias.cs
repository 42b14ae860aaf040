/*
 * Holds the grouping mode, parameter, prefix, gradient and chart choices, and fixed colours, kept
 * as indented JSON in the user's roaming application data folder. Cargar and Guardar log any
 * failure and never throw. A missing or unreadable file yields defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MelmeBex.Models.Sectorizar;
using Diagnostics2;
using Newtonsoft.Json;

namespace MelmeBex.Services.Sectorizar;

#nullable enable
/// <summary>
/// Recuerda el criterio y el prefijo de la última asignación y los colores
/// fijados a mano. Se escribe en un temporal que luego reemplaza al archivo.
/// </summary>
public sealed class SectorizarPreferencias
{
    public ModoAgrupacion Modo { get; set; } = ModoAgrupacion.Tipo;
    public string Parametro { get; set; } = string.Empty;
    public string Prefijo { get; set; } = "S";
    /// <summary>Colorea los grupos con un degradado \u00FAnico.</summary>
    public bool Degradado { get; set; }
    /// <summary>Curva del degradado elegida.</summary>
    public int IndiceDegradado { get; set; }
    /// <summary>Tipo de gr\u00E1fico seleccionado.</summary>
    public int TipoGrafico { get; set; }
    public Dictionary<string, string> Colores { get; set; } = new();

    private static string Ruta => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                               "EVVILIN", "Sectorizar", "preferencias.json");

    public static SectorizarPreferencias Cargar()
    {
        try
        {
            // A file whose content deserializes to null also falls back to a new instance with
            // default values.
            if (File.Exists(Ruta))
                return JsonConvert.DeserializeObject<SectorizarPreferencias>(File.ReadAllText(Ruta))
                       ?? new SectorizarPreferencias();
        }
        catch (Exception ex) { ErrorLogger.LogException("Sectorizar", "SectorizarPreferencias.Cargar", ex); }
        return new SectorizarPreferencias();
    }

    public void Guardar()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Ruta)!);
            // The full JSON goes first into a .tmp file beside the target. A failure while writing
            // leaves the previous preferences file intact.
            string tmp = Ruta + ".tmp";
            File.WriteAllText(tmp, JsonConvert.SerializeObject(this, Formatting.Indented));
            // File.Replace swaps the temporary file in over an existing file. A first save, with
            // no file yet, simply renames it.
            if (File.Exists(Ruta)) File.Replace(tmp, Ruta, null);
            else File.Move(tmp, Ruta);
        }
        catch (Exception ex) { ErrorLogger.LogException("Sectorizar", "SectorizarPreferencias.Guardar", ex); }
    }
}
