/*
 * Holds plain records for a fixture with its assigned demand units, and for the chain of segments
 * that serves it. Their totals are derived when read.
 */
using System.Collections.Generic;
using System.Linq;

namespace Electrical.Catalog
{
    /// <summary>
    /// Aparato sanitario seleccionado con sus unidades de gasto asignadas.
    /// </summary>
    public sealed class Fixture
    {
        public long Id { get; set; }
        public string Nombre { get; set; } = "";
        public string Tipo { get; set; } = "";
        public string Nivel { get; set; } = "";
        public double UnidadesGasto { get; set; }
        public string CatalogoEtiqueta { get; set; } = "";

        /// <summary>
        /// Zero or negative units count as unassigned.
        /// </summary>
        public bool Asignado => UnidadesGasto > 0.0;
    }

    public sealed class PipeRun2
    {
        public Fixture? Aparato { get; set; }
        public List<PipeSegment> Tramos { get; set; } = new List<PipeSegment>();

        /// <summary>
        /// Recomputed from Tramos on every read, so it follows added or removed segments. An empty
        /// list gives 0.
        /// </summary>
        public double LargoM => Tramos.Sum(t => t.LargoM);
    }
}
