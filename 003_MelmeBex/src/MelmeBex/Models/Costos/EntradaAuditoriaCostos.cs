/*
 * Defines one audit-log record of changes in the cost module; its kinds are TipoAuditoriaCostos,
 * in CostosDefinitions. Each record holds who made the change, when, what kind it was, the entity
 * and field affected, and the old and new values as text.
 */
using System;

namespace MelmeBex.Models.Costos
{
    /// <summary>
    /// Entrada del registro de auditoría: QUIÉN cambió QUÉ y cuándo, con el valor
    /// anterior y el nuevo donde aplique.
    /// </summary>
    public class EntradaAuditoriaCostos
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        /// <summary>
        /// Id and Timestamp are set in local time when the object is constructed. A loaded entry
        /// keeps its saved values only if the loader assigns them over these defaults.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.Now;
        /// <summary>Usuario de Windows de la sesión que hizo el cambio.</summary>
        public string Usuario { get; set; } = Environment.UserName;
        public TipoAuditoriaCostos Tipo { get; set; }
        /// <summary>Código y/o descripción de la entidad afectada (p. ej. "01.02.03 Concreto...").</summary>
        public string EntidadDescripcion { get; set; } = "";
        /// <summary>Campo modificado (vacío para creación/eliminación/exportación).</summary>
        public string Campo { get; set; } = "";
        public string ValorAnterior { get; set; } = "";
        public string ValorNuevo { get; set; } = "";
    }
}
