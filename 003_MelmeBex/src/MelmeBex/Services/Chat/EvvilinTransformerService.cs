/*
 * Defines the JSON shapes exchanged with a local inference server: the request body with the
 * query, optional design context and sampling values, the health-check reply, the generation
 * reply, and client settings for reaching the server. Wire names come only from the
 * JsonPropertyName attributes. Renaming a C# property leaves the JSON unchanged, but editing an
 * attribute string breaks the match with the server's keys.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelmeBex.Services.Chat
{
    // ==================== DTOs para comunicacion con Python ====================

    /// <summary>
    /// Contexto BIM enviado al servidor de inferencia como parte del payload.
    /// Propiedades en snake_case via atributos [JsonPropertyName].
    /// </summary>
    public class BimInferenceContext
    {
        [JsonPropertyName("active_view")]
        public string? ActiveView { get; set; }

        [JsonPropertyName("selected_elements")]
        public string? SelectedElements { get; set; }

        [JsonPropertyName("active_document")]
        public string? ActiveDocument { get; set; }

        [JsonPropertyName("phase")]
        public string? Phase { get; set; }

        [JsonPropertyName("workset")]
        public string? Workset { get; set; }

        [JsonPropertyName("discipline")]
        public string? Discipline { get; set; }

        [JsonPropertyName("level")]
        public string? Level { get; set; }

        [JsonPropertyName("family_name")]
        public string? FamilyName { get; set; }
    }

    /// <summary>
    /// Cuerpo de la peticion de inferencia al servidor.
    /// </summary>
    internal class InferRequestBody
    {
        [JsonPropertyName("query")]
        public string Query { get; set; } = "";

        /// <summary>
        /// Nullable, so a request can be sent without design context; with default serializer
        /// options a null value is still written as JSON null rather than left out.
        /// </summary>
        [JsonPropertyName("bim_context")]
        public BimInferenceContext? BimContext { get; set; }

        /// <summary>
        /// The defaults of 256 tokens and temperature 0.7 repeat DefaultMaxTokens and
        /// DefaultTemperature in OfflineModeSettings as separate literals, so changing one does not
        /// change the other.
        /// </summary>
        [JsonPropertyName("max_tokens")]
        public int MaxTokens { get; set; } = 256;

        [JsonPropertyName("temperature")]
        public double Temperature { get; set; } = 0.7;

        /// <summary>
        /// Top-k and top-p have no counterpart in OfflineModeSettings, so these defaults of 50 and
        /// 0.9 apply unless a caller sets them.
        /// </summary>
        [JsonPropertyName("top_k")]
        public int TopK { get; set; } = 50;

        [JsonPropertyName("top_p")]
        public double TopP { get; set; } = 0.9;

        [JsonPropertyName("stream")]
        public bool Stream { get; set; } = false;
    }

    /// <summary>
    /// Respuesta del chequeo de estado del servidor.
    /// </summary>
    internal class HealthCheckResponse
    {
        /// <summary>
        /// On deserialization, keys missing from the reply keep these initial values, so an absent
        /// model_loaded reads as false.
        /// </summary>
        [JsonPropertyName("status")]
        public string Status { get; set; } = "";

        [JsonPropertyName("model_loaded")]
        public bool ModelLoaded { get; set; }

        [JsonPropertyName("device")]
        public string Device { get; set; } = "";

        [JsonPropertyName("vocab_size")]
        public int VocabSize { get; set; }

        [JsonPropertyName("uptime_seconds")]
        public double UptimeSeconds { get; set; }
    }

    /// <summary>
    /// Respuesta de inferencia del Transformer
    /// (response, mode, confidence, tokens_generated, inference_time_ms,
    /// bim_context_used, model_name, model_version, device).
    /// </summary>
    public class TransformerResponse
    {
        [JsonPropertyName("response")]
        public string Response { get; set; } = "";

        /// <summary>
        /// If the reply lacks mode or device, the initial values offline and cpu remain, so they do
        /// not show what the server reported.
        /// </summary>
        [JsonPropertyName("mode")]
        public string Mode { get; set; } = "offline";

        [JsonPropertyName("confidence")]
        public double Confidence { get; set; }

        [JsonPropertyName("tokens_generated")]
        public int TokensGenerated { get; set; }

        [JsonPropertyName("inference_time_ms")]
        public double InferenceTimeMs { get; set; }

        [JsonPropertyName("bim_context_used")]
        public bool BimContextUsed { get; set; }

        [JsonPropertyName("model_name")]
        public string ModelName { get; set; } = "";

        [JsonPropertyName("model_version")]
        public string ModelVersion { get; set; } = "";

        [JsonPropertyName("device")]
        public string Device { get; set; } = "cpu";
    }

    /// <summary>
    /// Configuracion del modo offline.
    /// </summary>
    public class OfflineModeSettings
    {
        public string InferenceServerUrl { get; set; } = "http://127.0.0.1:8477";
        /// <summary>
        /// Both timeouts are in milliseconds: 30000 gives inference 30 seconds and 3000 gives a
        /// health check 3 seconds.
        /// </summary>
        public int InferenceTimeoutMs { get; set; } = 30000;
        public int HealthCheckTimeoutMs { get; set; } = 3000;
        public int DefaultMaxTokens { get; set; } = 256;
        public double DefaultTemperature { get; set; } = 0.7;
        public int MaxRetries { get; set; } = 2;
        /// <summary>
        /// Also in milliseconds, so 500 is half a second between attempts.
        /// </summary>
        public int RetryDelayMs { get; set; } = 500;
        public bool AutoStartServer { get; set; } = false;
        public string ServerScriptPath { get; set; } = "";
    }
}
