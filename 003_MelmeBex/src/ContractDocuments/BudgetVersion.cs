/*
 * Describes one snapshot file written before a budget is overwritten.
 */
using System;

namespace ContractDocuments
{
    /// <summary>
    /// Representa una entrada en el historial de versiones de un presupuesto.
    /// </summary>
    public class BudgetVersion
    {
        public string Id { get; set; } = "";
        public string PresupuestoId { get; set; } = "";
        public int VersionNumber { get; set; }
        public DateTime CreatedAt { get; set; }
        public string Description { get; set; } = "";
        /// <summary>
        /// Holds the earlier budget's full content as a JSON string.
        /// </summary>
        public string SnapshotData { get; set; } = ""; // JSON serializado
    }
}
