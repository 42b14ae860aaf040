/*
 * Wraps another IToolProvider for calls that arrive through the relay. It hides the local-only
 * tools from the catalog and refuses them, whether they are named directly or nested inside a
 * batch. Every other call passes to the wrapped provider unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MelmeBex.Mcp
{
    /// <summary>
    /// Vista del catálogo para el relé: las herramientas que solo deben servirse en local no se
    /// ofrecen ni se admiten desde las apps web; en local siguen funcionando, este contrato solo
    /// afecta a lo que viaja por la nube.
    /// </summary>
    public sealed class ProveedorRemoto : IToolProvider
    {
        /// <summary>
        /// Herramientas que solo se sirven en local, nunca por la nube.
        /// </summary>
        public static readonly IReadOnlyCollection<string> SoloLocales =
            new HashSet<string>(StringComparer.Ordinal) { "revit_execute_code" };

        /// <summary>
        /// The same provider keeps serving local clients without these limits.
        /// </summary>
        private readonly IToolProvider _local;

        public ProveedorRemoto(IToolProvider local) { _local = local; }

        /// <summary>
        /// Filters by exact, case-sensitive name and copies the result into an array.
        /// </summary>
        public IReadOnlyList<ToolDefinition> ListTools() =>
            _local.ListTools().Where(h => !SoloLocales.Contains(h.Name)).ToArray();

        public Task<ToolResult> CallAsync(string name, JsonElement arguments, CancellationToken ct)
        {
            // Además del catálogo, se comprueba el cuerpo: el lote puede invocarlas desde dentro, y
            // entonces la herramienta que viaja por el relé es revit_run_batch.
            if (SoloLocales.Contains(name) || name == "revit_run_batch" && LlamaASoloLocales(arguments))
                return Task.FromResult(ToolResult.Error(
                    "Esta herramienta no está disponible desde apps web; úsala desde una IA de escritorio."));
            // Any name that passed the checks above reaches the wrapped provider, including
            // unknown names.
            return _local.CallAsync(name, arguments, ct);
        }

        /// <summary>
        /// True only when the arguments are an object with a "calls" array and some element's
        /// "name", as read by Args.Texto, is local-only. For example,
        /// {"calls":[{"name":"revit_execute_code"}]} is refused, while a missing or non-array
        /// "calls" passes.
        /// </summary>
        private static bool LlamaASoloLocales(JsonElement a) =>
            a.ValueKind == JsonValueKind.Object && a.TryGetProperty("calls", out JsonElement calls) &&
            calls.ValueKind == JsonValueKind.Array &&
            calls.EnumerateArray().Any(c => SoloLocales.Contains(Args.Texto(c, "name") ?? string.Empty));
    }
}
