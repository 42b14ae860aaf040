/*
 * Doors, windows and furniture counts and areas, by material, level and kind.
 */
using System.Collections.Generic;

namespace MelmeBex.Models.Metrados
{
    /// <summary>
    /// Holds counts as int and areas as double; nothing here keeps a total equal to the sum of its
    /// breakdowns, so whoever fills it must keep them consistent.
    /// </summary>
    public class ResumenCarpinteriaDto
    {
        public int TotalPuertas { get; set; }
        public double AreaTotalPuertas { get; set; }
        public Dictionary<string, int> PuertasPorMaterial { get; set; } = new Dictionary<string, int>();
        public Dictionary<string, int> PuertasPorNivel { get; set; } = new Dictionary<string, int>();
        public int TotalVentanas { get; set; }
        /// <summary>
        /// Windows carry a glass area, while doors carry a door area; windows have no overall area
        /// of their own.
        /// </summary>
        public double AreaTotalVidrio { get; set; }
        public Dictionary<string, int> VentanasPorMaterial { get; set; } = new Dictionary<string, int>();
        public Dictionary<string, int> VentanasPorNivel { get; set; } = new Dictionary<string, int>();
        public int TotalMuebles { get; set; }
        /// <summary>
        /// Keyed case-sensitively by default, like the other breakdowns, so "Madera" and "madera"
        /// would be counted as different keys.
        /// </summary>
        public Dictionary<string, int> MueblesPorTipo { get; set; } = new Dictionary<string, int>();
        public Dictionary<string, int> MueblesPorMaterial { get; set; } = new Dictionary<string, int>();
    }
}
