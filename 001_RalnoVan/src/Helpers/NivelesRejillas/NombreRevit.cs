/*
 * Accepts a name only when it is not null or blank and contains none of the characters in
 * Prohibidos.
 */
namespace RalnoVan.Helpers.NivelesRejillas;

/// <summary>
/// Lo que Revit no acepta como nombre de vista, nivel o familia.
/// </summary>
public static class NombreRevit
{
    private const string Prohibidos = "\\:{}[]|;<>?`~";

    public static bool EsValido(string? nombre)
    {
        if (nombre == null || nombre.Trim().Length == 0) return false;
        return nombre.IndexOfAny(Prohibidos.ToCharArray()) < 0;
    }
}
