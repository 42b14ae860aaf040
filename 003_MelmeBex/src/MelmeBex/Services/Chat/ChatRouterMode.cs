namespace MelmeBex.Services.Chat
{
    /// <summary>Modo de enrutado forzado o automático para el chat inteligente.</summary>
    public enum ChatRouterMode
    {
        /// <summary>Auto-detección de conectividad de red.</summary>
        Auto,

        /// <summary>Forza el uso del transformer online (API remota).</summary>
        ForceOnline,

        /// <summary>Forza el uso exclusivo de inferencia offline local.</summary>
        ForceOffline
    }
}
