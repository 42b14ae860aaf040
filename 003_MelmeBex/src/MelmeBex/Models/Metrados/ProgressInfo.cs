/*
 * Carries one progress report of a long takeoff run: a percentage, the current stage and a short
 * message.
 */
namespace MelmeBex.Models.Metrados
{
    /// <summary>
    /// Reporte de progreso de una operación larga del motor de metrado: el porcentaje, la
    /// etapa en curso y un mensaje corto.
    /// </summary>
    public class ProgressInfo
    {
        public int Porcentaje { get; set; }
        /// <summary>
        /// Has no default, so it is null until set.
        /// </summary>
        public string Fase { get; set; }
        public string Mensaje { get; set; } = string.Empty;
    }
}
