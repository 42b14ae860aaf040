using MelmeBex.Helpers.Chat;
using System.Threading;
using System.Threading.Tasks;

namespace MelmeBex.Services.Chat
{
    /// <summary>
    /// Enrutador inteligente de consultas para decidir si una consulta se enruta
    /// al modelo Transformer Online o al motor Offline.
    /// </summary>
    public interface IChatModeRouter
    {
        /// <summary>
        /// Modo de operación actual del enrutador.
        /// </summary>
        ChatRouterMode CurrentMode { get; }

        /// <summary>
        /// Procesa una consulta del usuario decidiendo el modo de resolución (Online/Offline).
        /// </summary>
        /// <param name="query">Texto de la consulta.</param>
        /// <param name="bimContext">Contexto opcional del modelo BIM.</param>
        /// <param name="cancellationToken">Token de cancelación.</param>
        /// <returns>Respuesta del chat.</returns>
        Task<Result<ChatResponse>> ProcessQueryAsync(
            string query,
            BimInferenceContext? bimContext = null,
            CancellationToken cancellationToken = default);
    }
}
