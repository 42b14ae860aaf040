/*
 * Formwork area totals by element kind, with the reuse count, the effective and waste-adjusted areas, and breakdowns by level and by kind.
 */
using System.Collections.Generic;

namespace MelmeBex.Models.Metrados
{
    public class ResumenEncofradoDto
    {
        public double AreaTotal { get; set; }
        public double AreaColumnas { get; set; }
        public double AreaVigas { get; set; }
        public double AreaLosas { get; set; }
        public double AreaPlacas { get; set; }
        public double AreaZapatas { get; set; }
        public double AreaEscaleras { get; set; }
        public int NumeroUsos { get; set; }
        public int CantidadElementos { get; set; }
        public double AreaEfectiva { get; set; }
        public double PorcentajeDesperdicio { get; set; }
        public double AreaConDesperdicio { get; set; }
        public int ElementosMedidos { get; set; }
        public Dictionary<string, double> AreaPorNivel { get; set; } = new Dictionary<string, double>();
        public Dictionary<string, double> AreaPorTipo { get; set; } = new Dictionary<string, double>();
    }
}
