/*
 * Sorts template presets into view kinds by reading the enum member's name, and strips the
 * numbering prefix from template names. De splits the preset's name on underscores and reads the
 * second part; EsPerspectiva builds on De and then also reads the third part.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace MelmeBex.Models.ViewTemplates;

public static class TiposDeVista
{
    /// <summary>El orden en que se listan: de la planta a la perspectiva.</summary>
    public static readonly IReadOnlyList<TipoVista> Orden =
    [
        TipoVista.Planta, TipoVista.Cielo, TipoVista.Area,
        TipoVista.Alzado, TipoVista.Seccion, TipoVista.Detalle,
        TipoVista.Vista3D, TipoVista.Recorrido
    ];

    /// <summary>El tipo de vista de un preset, según la segunda parte de su nombre.</summary>
    public static TipoVista De(TemplatePreset preset)
    {
        // A member with no underscore gives an empty kind and reaches the throwing arm, as does
        // any second part that is not listed.
        string[] partes = preset.ToString().Split('_');
        string tipo = partes.Length > 1 ? partes[1] : string.Empty;
        return tipo switch
        {
            "FloorPlan" => TipoVista.Planta,
            "Ceiling" => TipoVista.Cielo,
            "Area" => TipoVista.Area,
            "Elevation" => TipoVista.Alzado,
            "Section" => TipoVista.Seccion,
            "Detail" => TipoVista.Detalle,
            "3D" => TipoVista.Vista3D,
            "Walkthrough" => TipoVista.Recorrido,
            _ => throw new ArgumentOutOfRangeException(nameof(preset), preset, null)
        };
    }

    /// <summary>
    /// Los recorridos y las vistas 3D cuyo nombre indica perspectiva,
    /// interior, exterior, render, vista nocturna o explosionada.
    /// </summary>
    public static bool EsPerspectiva(TemplatePreset preset)
    {
        // A preset that De cannot classify throws here as well.
        if (De(preset) == TipoVista.Recorrido) return true;
        if (De(preset) != TipoVista.Vista3D) return false;
        string[] partes = preset.ToString().Split('_');
        return (partes.Length > 2 ? partes[2] : string.Empty) is
            "Perspective" or "Interior" or "Exterior" or "Render" or "NightView" or "Exploded";
    }

    /// <summary>
    /// El nombre de la plantilla sin el número y el guion que lo ordenan.
    /// </summary>
    public static string NombreCorto(string nombre)
    {
        if (string.IsNullOrWhiteSpace(nombre)) return string.Empty;
        // «NNN - …»: sólo si el guion aparece en los primeros caracteres.
        int sep = nombre.IndexOf(" - ", StringComparison.Ordinal);
        // Example: "012 - Planta baja" has the separator at index 3 and returns "Planta baja"; a
        // separator at index 0, or at index 8 or later, leaves the name whole.
        return sep is > 0 and < 8 ? nombre.Substring(sep + 3) : nombre;
    }
}
