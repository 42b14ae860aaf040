/*
 * Plumbing totals: pipe length (raw and with waste) by material and diameter, fittings and fixtures by type and level.
 */
using System.Collections.Generic;

namespace MelmeBex.Models.Metrados
{
    public class ResumenSanitariosDto
    {
        public double LongitudTotalTuberias { get; set; }
        public double LongitudConDesperdicio { get; set; }
        public Dictionary<string, double> LongitudPorMaterial { get; set; } = new Dictionary<string, double>();
        public Dictionary<string, double> LongitudPorDiametro { get; set; } = new Dictionary<string, double>();
        public int TotalAccesorios { get; set; }
        public Dictionary<string, int> AccesoriosPorTipo { get; set; } = new Dictionary<string, int>();
        public int TotalAparatos { get; set; }
        public Dictionary<string, int> AparatosPorTipo { get; set; } = new Dictionary<string, int>();
        public Dictionary<string, int> AparatosPorNivel { get; set; } = new Dictionary<string, int>();
    }
}
