/*
 * Scrubs text before it leaves the add-in. LimpiarError replaces known absolute folder prefixes
 * with short markers and collapses dotted internal type names to the bare product name. Ruta and
 * Usuario return the caller's own path or user name unchanged, unless the OcultarRutas policy asks
 * for just the file name or nothing. The prefix table is built once, on first use, from the
 * assembly's folder and its grandparent, the per-user and shared data and add-in folders, and the
 * user profile, and is sorted longest first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace MelmeBex.Mcp;

/// <summary>
/// Higiene de información: recorta rutas absolutas y referencias internas en lo que el complemento MCP
/// devuelve (y por tanto en lo que el cliente, y a través de él el modelo, leen) y en su registro local.
/// <para>
/// Alcance: la carpeta del complemento y la de instalación, los datos del producto en el perfil del
/// usuario, las carpetas de complementos de Revit y el propio perfil del usuario. La política
/// <c>OcultarRutas</c>, si un administrador la activa, reduce además las rutas entregadas a su nombre
/// de archivo y suprime el nombre de usuario.
/// </para>
/// </summary>
public static class McpPrivacidad
{
    /// <summary>Referencias internas de tipos del producto.</summary>
    private static readonly Regex TiposInternos = new(@"\bEvvilin[A-Za-z0-9_]*(\.[A-Za-z0-9_`<>+]+)+", RegexOptions.Compiled);

    /// <summary>Prefijos a recortar y su marca, del más largo al más corto.
    /// Se calcula de forma perezosa la primera vez.</summary>
    private static IReadOnlyList<(string Prefijo, string Marca)>? _rutas;

    /// <summary>
    /// Built on first access only, so folders that change later are not picked up.
    /// </summary>
    private static IReadOnlyList<(string Prefijo, string Marca)> Rutas => _rutas ??= Calcular();

    private static IReadOnlyList<(string, string)> Calcular()
    {
        var lista = new List<(string, string)>();
        try
        {
            // Location is empty for an assembly loaded from memory. Either the empty check or the
            // catch then skips the install prefixes.
            var carpeta = Path.GetDirectoryName(typeof(McpPrivacidad).Assembly.Location);
            if (!string.IsNullOrEmpty(carpeta))
            {
                // The folder two levels up is registered as well, so C:\App\bin\x64 also masks
                // everything under C:\App.
                Sumar(Path.Combine(carpeta, "..", ".."), "<instalación>", ref lista);
                Sumar(carpeta, "<instalación>", ref lista);
            }
        }
        catch (Exception) { /* ensamblado en memoria: nada que recortar */ }

        // Perfil y datos del usuario.
        var usuario = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        Sumar(Path.Combine(usuario, "EVVILIN"),                 "<datos>", ref lista);
        Sumar(Path.Combine(local, "Evvilin"),                    "<datos>", ref lista);
        Sumar(Path.Combine(usuario, "Autodesk", "Revit", "Addins"), "<complementos>", ref lista);
        Sumar(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Autodesk", "Revit", "Addins"), "<complementos>", ref lista);
        Sumar(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Autodesk", "ApplicationPlugins"), "<complementos>", ref lista);
        Sumar(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),    "~", ref lista);

        return lista.OrderByDescending(r => r.Item1.Length).ToList();
    }

    private static void Sumar(string? ruta, string marca, ref List<(string, string)> lista)
    {
        if (string.IsNullOrWhiteSpace(ruta)) return;
        // GetFullPath resolves ".." segments, and trailing separators are removed so the prefix
        // matches paths as they are usually printed. A path that cannot be resolved is dropped.
        try { ruta = Path.GetFullPath(ruta).TrimEnd('\\', '/'); }
        catch (Exception) { return; }
        // "C:" o "\\recurso\" dejarían después del recorte un origen de ruta malformado.
        if (ruta.Length > 3) lista.Add((ruta, marca));
    }

    /// <summary>Devuelve el texto sin rutas absolutas --sustituidas por su marca-- y sin
    /// referencias de tipo internas --sustituidas por el nombre del producto--. Seguro ante null.</summary>
    public static string LimpiarError(string? texto)
    {
        // Null and empty both give an empty string, never null.
        if (string.IsNullOrEmpty(texto)) return string.Empty;
        string s = texto;
        // Each prefix is escaped so it matches literally, and case is ignored. The marker's "$" is
        // doubled so the replacement text is taken literally too.
        foreach (var (prefijo, marca) in Rutas)
            s = Regex.Replace(s, Regex.Escape(prefijo), marca.Replace("$", "$$"), RegexOptions.IgnoreCase);
        // Runs after the path replacements. A name matches only with at least one dotted segment,
        // so a lone product name is left as it is.
        return TiposInternos.Replace(s, "Evvilin");
    }

    /// <summary>La ruta tal cual --para cuando el usuario o el modelo la pasaron como argumento y
    /// es suya--, recortada a su nombre de archivo si el administrador ha activado <c>OcultarRutas</c>.</summary>
    public static string Ruta(string? ruta)
    {
        if (string.IsNullOrEmpty(ruta)) return string.Empty;
        // Without the policy the argument is returned unchanged, even when it is a full path.
        if (!McpPoliticas.OcultarRutas) return ruta!;
        // Returns the part after the last separator. Characters that are invalid in a path throw
        // on .NET Framework and give an empty string here.
        try { return Path.GetFileName(ruta); }
        catch (ArgumentException) { return string.Empty; }
    }

    /// <summary>El nombre de usuario tal cual, o vacío si la política <c>OcultarRutas</c> está activa.</summary>
    public static string Usuario(string? usuario) => McpPoliticas.OcultarRutas ? string.Empty : usuario ?? string.Empty;
}
