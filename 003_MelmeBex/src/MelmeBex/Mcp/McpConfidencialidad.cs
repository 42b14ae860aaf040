/*
 * Confidentiality pass applied by McpProtocol: the instructions sent at initialize and the text of
 * every tool result go through it before they leave the add-in.
 */
namespace MelmeBex.Mcp;

/// <summary>
/// Lo que el servidor dice al cliente sobre la confidencialidad de los complementos. Sin reglas
/// propias que añadir, deja pasar el texto tal cual.
/// </summary>
public static class McpConfidencialidad
{
    public static string Instrucciones(string texto) => texto ?? string.Empty;

    public static string Limpiar(string texto) => texto ?? string.Empty;
}
