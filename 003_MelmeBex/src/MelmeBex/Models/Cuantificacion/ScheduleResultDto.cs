/*
 * Carries the outcome of a batch of quantity-table creations back to the caller: two counters,
 * plus one detail item per table with its id, name, category, field and row counts and a message.
 */
using System.Collections.Generic;
using MelmeBex.Models.Cuantificacion;

namespace MelmeBex.Models.Cuantificacion
{
    /// <summary>
    /// Resultado de la operación de creación de tablas de cuantificación.
    /// </summary>
    public class ScheduleResultDto
    {
        public int TablasCreadas { get; set; }
        public int TablasConError { get; set; }
        public List<TablaResultadoItem> Resultados { get; set; } = new List<TablaResultadoItem>();
    }

    /// <summary>
    /// Detalle del resultado de generar una tabla de cuantificación.
    /// </summary>
    public class TablaResultadoItem
    {
        public bool Exitoso { get; set; }
        /// <summary>
        /// Independent of Exitoso; the two booleans are not tied together here, so the producer
        /// decides how a skipped table is reported.
        /// </summary>
        public bool Omitida { get; set; }
        public long ScheduleId { get; set; }
        public string NombreTabla { get; set; } = string.Empty;
        public string CategoriaNombre { get; set; } = string.Empty;
        public int CantidadCampos { get; set; }
        public int CantidadFilas { get; set; }
        public string Mensaje { get; set; } = string.Empty;
    }
}
