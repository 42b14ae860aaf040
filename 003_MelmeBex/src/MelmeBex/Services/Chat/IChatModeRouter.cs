using System;
using System.Threading;
using System.Threading.Tasks;
using MelmeBex.Helpers.Chat;
using Microsoft.Extensions.Logging;

namespace MelmeBex.Services.Chat;

/// <summary>
/// Despachador de modo de chat. Decide en cada consulta si esta
/// debe resolverse contra el servicio online o con la red neuronal local offline. Para ello usa
/// un <see cref="IConnectivityChecker"/>, que se consulta en cada petición.
///
/// Soporta tres estrategias de routing:
/// <list type="bullet">
///   <item><description><c>Auto</c>: sigue la conectividad actual. Si el sistema está online y el servicio
///   de IA está disponible → usa el servicio en la nube; si no → usa la red neuronal local.
///   Tiene fallback automático: si el servicio online falla, intenta la inferencia local.</description></item>
///   <item><description><c>ForceOnline</c>: siempre intenta el servicio de IA en la nube. Retorna un error
///   si el servicio falla o no está configurado.</description></item>
///   <item><description><c>ForceOffline</c>: siempre usa la red neuronal local.</description></item>
/// </list>
/// </summary>
/// <remarks>
/// Los 3 modos de routing:
/// <list type="number">
///   <item><description><c>Auto</c> — Si hay internet, usa el servicio online. Si no, usa la red local.
///   Si el servicio online falla, fallback automático a local.</description></item>
///   <item><description><c>ForceOnline</c> — Requiere el servicio online configurado.
///   Si falla, retorna error sin fallback.</description></item>
///   <item><description><c>ForceOffline</c> — Solo red local. No requiere internet.</description></item>
/// </list>
/// </remarks>
public interface IChatModeRouter
{
    /// <summary>
    /// Modo de routing actual.
    /// </summary>
    ChatRouterMode CurrentMode { get; }

    /// <summary>
    /// Evento que se dispara cuando cambia el servicio usado para responder.
    /// </summary>
    event EventHandler<ModeChangedEventArgs>? ModeChanged;

    /// <summary>
    /// Procesa una consulta del usuario decidiendo dinámicamente el servicio de IA a usar
    /// según el modo actual y el estado de conectividad.
    ///
    /// Flujo en modo Auto:
    /// <list type="number">
    ///   <item><description>Evalúa conectividad</description></item>
    ///   <item><description>Si online y AIRevitService disponible → consulta en la nube</description></item>
    ///   <item><description>Si falla online → fallback automático a red neuronal local</description></item>
    ///   <item><description>Si offline → directo a red neuronal local</description></item>
    /// </list>
    ///
    /// El método retorna <see cref="Result{ChatResponse}"/> con la respuesta generada,
    /// incluyendo metadata sobre qué servicio se usó (<c>Mode: "online"</c> o <c>"offline"</c>),
    /// nivel de confianza, y tiempo de procesamiento.
    /// </summary>
    /// <param name="query">Pregunta o instrucción del usuario.</param>
    /// <param name="bimContext">
    /// Contexto BIM opcional extraído de Revit.
    /// </param>
    /// <param name="cancellationToken">Token de cancelación.</param>
    /// <returns>Resultado con la respuesta generada o error descriptivo.</returns>
    Task<Result<ChatResponse>> ProcessQueryAsync(
        string query,
        BimInferenceContext? bimContext = null,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Modos de routing del chat. Define la estrategia de decisión entre inferencia online y offline.
/// </summary>
public enum ChatRouterMode
{
    /// <summary>
    /// Decide automáticamente según conectividad.
    /// Si online + servicio disponible → AI Service en la nube.
    /// Si offline o servicio no disponible → red neuronal local.
    /// Incluye fallback automático si el servicio online falla.
    /// </summary>
    Auto,

    /// <summary>
    /// Fuerza el uso del servicio de IA en la nube.
    /// Retorna error si el servicio falla o no está configurado.
    /// </summary>
    ForceOnline,

    /// <summary>
    /// Fuerza el uso de la red neuronal local.
    /// Siempre disponible sin internet.
    /// </summary>
    ForceOffline
}

/// <summary>
/// Respuesta unificada del chat, independientemente del servicio de inferencia que la generó.
/// Contiene metadata sobre el procesamiento para que la UI pueda mostrar estadísticas.
/// </summary>
public class ChatResponse
{
    /// <summary>
    /// Texto de respuesta visible al usuario.
    /// </summary>
    public string ResponseText { get; set; } = null!;

    /// <summary>
    /// Modo que generó la respuesta, p. ej. <c>"online"</c>.
    /// </summary>
    public string Mode { get; set; } = null!;

    /// <summary>
    /// Nivel de confianza de la respuesta [0.0 — 1.0].
    /// Para online: 0.95.
    /// Para offline: el valor informado por el modelo local.
    /// </summary>
    public double Confidence { get; set; }

    /// <summary>
    /// Tiempo de procesamiento de la request completa.
    /// Medido de principio a fin en ProcessQueryAsync.
    /// </summary>
    public double ProcessingTimeMs { get; set; }

    /// <summary>
    /// Indicador de éxito de la generación.
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Nombre del servicio o proveedor que generó la respuesta.
    /// </summary>
    public string Provider { get; set; } = null!;

    /// <summary>
    /// Nombre y versión del modelo usado.
    /// </summary>
    public string Model { get; set; } = null!;

    /// <summary>
    /// Número de tokens generados. Solo se llena en modo offline.
    /// </summary>
    public int? TokensGenerated { get; set; }

    /// <summary>
    /// Indica si se usó contexto BIM en la generación.
    /// </summary>
    public bool BimContextUsed { get; set; }

    /// <summary>
    /// Indica si esta respuesta fue generada como fallback
    /// (servicio online falló y se usó la red neuronal local).
    /// </summary>
    public bool WasFallback { get; set; }
}

/// <summary>
/// Configuración del enrutador de chat.
/// </summary>
public class ChatModeRouterSettings
{
    /// <summary>
    /// Habilita fallback automático a modo offline si el servicio cloud falla.
    /// Por defecto: <c>true</c>.
    /// </summary>
    public bool EnableAutoFallback { get; set; } = true;

    /// <summary>
    /// Timeout en milisegundos para modo online.
    /// Por defecto: 30 segundos (30000 ms).
    /// </summary>
    public int OnlineTimeoutMs { get; set; } = 30_000;

    /// <summary>
    /// Confianza mínima aceptable para respuestas offline.
    /// Por debajo de este valor se registra una advertencia, pero la respuesta aún se envía.
    /// Por defecto: 0.70 (70%).
    /// </summary>
    public double MinOfflineConfidence { get; set; } = 0.70;

    /// <summary>
    /// Habilita logging detallado de métricas de routing.
    /// Registra qué servicio se usó, si tuvo éxito y el tiempo de respuesta.
    /// </summary>
    public bool DetailedMetrics { get; set; }
}
