/*
 * Holds the concrete volume totals of a takeoff, split by element kind, with open-ended breakdowns
 * keyed by strength name and by level name.
 */
using System.Collections.Generic;

namespace MelmeBex.Models.Metrados
{
    public class ResumenConcretoDto
    {
        public double VolumenTotal { get; set; }
        public double VolumenColumnas { get; set; }
        public double VolumenVigas { get; set; }
        public double VolumenLosas { get; set; }
        public double VolumenPlacas { get; set; }
        public double VolumenZapatas { get; set; }
        public double VolumenEscaleras { get; set; }
        /// <summary>
        /// Both breakdowns start empty, so they can be enumerated without a null check.
        /// </summary>
        public Dictionary<string, double> VolumenPorResistencia { get; set; } = new Dictionary<string, double>();
        public Dictionary<string, double> VolumenPorNivel { get; set; } = new Dictionary<string, double>();
    }
}
