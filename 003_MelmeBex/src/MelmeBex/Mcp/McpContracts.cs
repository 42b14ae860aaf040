/*
 * Connection states of a remote tool link, and the contract for a provider that lists its tools
 * and runs one by name.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MelmeBex.Mcp
{
    public enum EstadoRemoto
    {
        Apagado = 0,
        Conectando = 1,
        Conectado = 2,
        SinConexion = 3,
    }

    public interface IToolProvider
    {
        IReadOnlyList<ToolDefinition> ListTools();
        Task<ToolResult> CallAsync(string name, JsonElement arguments, CancellationToken ct);
    }
}
