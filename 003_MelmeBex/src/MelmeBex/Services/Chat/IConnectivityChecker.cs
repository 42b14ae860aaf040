using System;
using System.Threading;
using System.Threading.Tasks;

namespace MelmeBex.Services.Chat
{
    /// <summary>
    /// Interfaz para el verificador de conectividad de red.
    /// </summary>
    public interface IConnectivityChecker
    {
        /// <summary>
        /// Estado de conectividad en caché (sin hacer ping al servidor).
        /// </summary>
        bool LastKnownState { get; }

        /// <summary>
        /// Evento disparado cuando el estado de red cambia.
        /// </summary>
        event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged;

        /// <summary>
        /// Verifica la conectividad real con el servidor remoto y cachea el resultado.
        /// </summary>
        /// <param name="cancellationToken">Token de cancelación.</param>
        /// <returns>True si está online, False en caso contrario.</returns>
        Task<bool> IsOnlineAsync(CancellationToken cancellationToken = default);
    }
}
