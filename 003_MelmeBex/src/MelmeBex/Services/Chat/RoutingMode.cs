namespace MelmeBex.Services.Chat
{
    /// <summary>
    /// Modos de enrutado (resolución) de las consultas del chat inteligente.
    /// </summary>
    public enum RoutingMode
    {
        /// <summary>Resuelto mediante un template predefinido estático.</summary>
        CommonResponse,
        /// <summary>Resuelto mediante reglas deterministas offline.</summary>
        OfflineCommand,
        /// <summary>Comando profesional detectado y resuelto offline.</summary>
        ProfessionalOffline,
        /// <summary>Resuelto mediante API remota de transformer.</summary>
        OnlineAI,
        /// <summary>Resuelto mediante fallback offline por error o sin conexión.</summary>
        Fallback,
        /// <summary>Error irrecuperable.</summary>
        Error
    }
}
