/*
 * Preset names: NombreValido cleans a typed name into one usable as a file name (no invalid
 * characters, single spaces, no earlier date stamp); NombreSugerido appends the save date, so
 * every save or rename gives a new, dated name.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace RalnoVan.UI.Controls;

internal static class NombresPreset
{
    private const string FormatoFecha = "yyyy-MM-dd HH.mm";
    private static readonly Regex Fecha = new Regex(@"\s*\d{4}-\d{2}-\d{2} \d{2}\.\d{2}$");

    /// <summary>Nombre limpio; vacío si no queda nada utilizable.</summary>
    public static string NombreValido(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return "";
        var invalidos = Path.GetInvalidFileNameChars();
        string limpio = new string(texto!.Select(c => invalidos.Contains(c) ? ' ' : c).ToArray());
        limpio = Regex.Replace(limpio, @"\s+", " ").Trim();
        return Fecha.Replace(limpio, "").Trim();
    }

    public static string NombreSugerido(string nombre, DateTime fecha) =>
        nombre + " " + fecha.ToString(FormatoFecha, System.Globalization.CultureInfo.InvariantCulture);
}
