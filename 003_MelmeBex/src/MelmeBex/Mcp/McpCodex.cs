/*
 * The Codex client's configuration block for the bridge, in TOML, and the step that adds it to
 * ~/.codex/config.toml when it is not there yet.
 */
using System;
using System.IO;
using System.Text;

namespace MelmeBex.Mcp;

public static class McpCodex
{
    public static string RutaConfig => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex", "config.toml");

    /// <summary>El bloque <c>[mcp_servers.revit-evvilin]</c> que lanza el puente.</summary>
    public static string Bloque(string rutaPuente, string nl) =>
        "[mcp_servers." + McpStorage.NombreServidor + "]" + nl +
        "command = \"" + rutaPuente.Replace("\\", "\\\\") + "\"" + nl;

    /// <summary>Añade el bloque si falta; false si ya estaba.</summary>
    public static bool Asegurar(string rutaPuente, out string aviso)
    {
        aviso = RutaConfig;
        string actual = File.Exists(RutaConfig) ? File.ReadAllText(RutaConfig, Encoding.UTF8) : string.Empty;
        if (actual.Contains("[mcp_servers." + McpStorage.NombreServidor + "]")) return false;
        Directory.CreateDirectory(Path.GetDirectoryName(RutaConfig)!);
        string sep = actual.Length == 0 || actual.EndsWith("\n") ? string.Empty : "\n";
        File.WriteAllText(RutaConfig, actual + sep + Bloque(rutaPuente, "\n"), new UTF8Encoding(false));
        return true;
    }
}
