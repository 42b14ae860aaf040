/*
 * Holds one index.json record per budget, stored as the dictionary value under the budget Id.
 */
using System;

namespace ContractDocuments
{
    /// <summary>
    /// Representa una entrada en el índice de presupuestos.
    /// </summary>
    public class BudgetIndexEntry
    {
        public string Id { get; set; } = "";
        public string Codigo { get; set; } = "";
        public string Nombre { get; set; } = "";
        public string Cliente { get; set; } = "";
        public DateTime FechaCreacion { get; set; }
        public DateTime FechaModificacion { get; set; }
        /// <summary>
        /// BudgetStore writes Activo on every save and Anulado when cancelling; listing compares
        /// the text exactly.
        /// </summary>
        public string Estado { get; set; } = "Activo";
        public int Version { get; set; } = 1;
        public string ArchivoPath { get; set; } = "";
    }
}
