/*
 * Collects the outcome of writing a layout: counts for Colocados, Borrados, DeMisFamilias and
 * Ambientes, plus a warning list that always exists.
 */
using System.Collections.Generic;

namespace Floorplan
{
    /// <summary>Resultado de escribir una distribución: qué quedó y qué no se logró.</summary>
    public sealed class LayoutStats
    {
        public int Colocados { get; set; }
        public int Borrados { get; set; }
        public int DeMisFamilias { get; set; }
        public int Ambientes { get; set; }
        public List<string> Avisos { get; } = new List<string>();
    }
}
