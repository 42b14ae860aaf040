/*
 * The Claude desktop client's configuration block for the bridge, in JSON, and the step that adds
 * the server entry to claude_desktop_config.json.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;

namespace MelmeBex.Mcp;

public static class McpClaudeDesktop
{
    public static string RutaConfig => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Claude", "claude_desktop_config.json");

    private static JsonObject Entrada(string rutaPuente) => new JsonObject { ["command"] = rutaPuente };

    public static string Bloque(string rutaPuente) =>
        new JsonObject { ["mcpServers"] = new JsonObject { [McpStorage.NombreServidor] = Entrada(rutaPuente) } }.ToJsonString();

    /// <summary>Apunta la entrada del servidor al puente; el informe dice qué archivo se cambió.</summary>
    public static void Asegurar(string rutaPuente, out string? informe)
    {
        JsonObject raiz = (File.Exists(RutaConfig) ? JsonNode.Parse(File.ReadAllText(RutaConfig, Encoding.UTF8)) as JsonObject : null) ?? new JsonObject();
        if (raiz["mcpServers"] is not JsonObject servidores) raiz["mcpServers"] = servidores = new JsonObject();
        servidores[McpStorage.NombreServidor] = Entrada(rutaPuente);
        Directory.CreateDirectory(Path.GetDirectoryName(RutaConfig)!);
        File.WriteAllText(RutaConfig, raiz.ToJsonString(), new UTF8Encoding(false));
        informe = RutaConfig;
    }
}
