/*
 * Holds the rebar summary of a takeoff: weight and length totals with their derived figures, the
 * name of the schedule applied to the bars, the weight per level and the individual bar lines. The
 * collections start empty, never null.
 */
using System.Collections.Generic;

namespace MelmeBex.Models.Metrados
{
    public class ResumenAceroDto
    {
        public double PesoTotal { get; set; }
        public double LongitudTotal { get; set; }
        public double RatioKgM3 { get; set; }
        public double PesoModelado { get; set; }
        public double PorcentajeDesperdicio { get; set; }
        public double LongitudComercialM { get; set; }
        public double PesoEmpalmesNoModelados { get; set; }
        // Norma aplicada a las barras.
        public string NormaAcero { get; set; } = string.Empty;
        public Dictionary<string, double> PesoPorNivel { get; set; } = new Dictionary<string, double>();
        public List<LineaBarras> Barras { get; set; } = new List<LineaBarras>();
    }
}
