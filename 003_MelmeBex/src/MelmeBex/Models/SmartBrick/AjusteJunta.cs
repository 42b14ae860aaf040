/*
 * Holds the mortar joint settings and saves them as one semicolon-separated line, which Leer
 * parses back.
 */
using System;
using System.Globalization;
using System.Linq;

namespace MelmeBex.Models.SmartBrick;

/// <summary>
/// Como se dispone el mortero de las juntas y hasta donde.
/// </summary>
public sealed class AjusteJunta
{
    /// <summary>Perfil del rehundido de la junta.</summary>
    public PerfilJunta Perfil { get; set; } = PerfilJunta.Enrasada;

    /// <summary>Profundidad del rehundido.</summary>
    public double ProfundidadM { get; set; }

    /// <summary>Tope del ancho de mortero en las juntas.</summary>
    public double JuntaMaxM { get; set; } = 0.05;

    /// <summary>Reglas de aparejo guardadas junto al ajuste.</summary>
    public AparejoGuardado? Aparejo { get; set; }

    /// <summary>Profundidad efectiva (0 en enrasada).</summary>
    public double ProfundidadUsada => Perfil == PerfilJunta.Enrasada ? 0.0 : ProfundidadM;

    /// <summary>
    /// Writes "v1", the profile name, the depth and the cap, then any fields from Aparejo. Numbers
    /// use round-trip "R" formatting with invariant culture, so the defaults give
    /// "v1;Enrasada;0;0.05".
    /// </summary>
    public string Serializar() => string.Join(";",
        new[] { "v1", Perfil.ToString(), ProfundidadM.ToString("R", CultureInfo.InvariantCulture),
                JuntaMaxM.ToString("R", CultureInfo.InvariantCulture) }
            .Concat(Aparejo?.Campos() ?? Enumerable.Empty<string>()));

    public static AjusteJunta? Leer(string? texto)
    {
        var c = (texto ?? string.Empty).Split(';');
        // Null or empty text splits into a single field and returns null, as does a missing or
        // different version tag.
        if (c.Length < 4 || c[0] != "v1") return null;
        if (!Enum.TryParse<PerfilJunta>(c[1], out var perfil)) return null;
        if (!double.TryParse(c[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var h)) return null;
        if (!double.TryParse(c[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var tope)) return null;
        // Any fields from index 4 onward are handed to AparejoGuardado.Leer.
        return new AjusteJunta { Perfil = perfil, ProfundidadM = h, JuntaMaxM = tope, Aparejo = AparejoGuardado.Leer(c, 4) };
    }
}
