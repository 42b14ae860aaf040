using MelmeBex.Helpers.Chat;
using System.Threading;
using System.Threading.Tasks;

namespace MelmeBex.Services.Chat
{
    /// <summary>
    /// Servicio de inferencia local para resolver consultas sin conexión.
    /// </summary>
    public interface IOfflineModeService
    {
        /// <summary>
        /// Resuelve una consulta del usuario de forma local.
        /// </summary>
        /// <param name="query">Texto de la consulta.</param>
        /// <param name="bimContext">Contexto opcional del modelo BIM.</param>
        /// <param name="cancellationToken">Token de cancelación.</param>
        /// <returns>Respuesta del motor local.</returns>
        Task<Result<TransformerResponse>> InferAsync(
            string query,
            BimInferenceContext? bimContext = null,
            CancellationToken cancellationToken = default);
    }
}
