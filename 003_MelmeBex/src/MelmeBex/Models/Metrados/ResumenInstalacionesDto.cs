/*
 * The installations summary: the plumbing and electrical summaries and the headline totals of both.
 */
using System.Collections.Generic;

namespace MelmeBex.Models.Metrados
{
    public class ResumenInstalacionesDto
    {
        public ResumenSanitariosDto Sanitarios { get; set; } = new ResumenSanitariosDto();
        public ResumenElectricosDto Electricos { get; set; } = new ResumenElectricosDto();
        public double LongitudTotalTuberias { get; set; }
        public double LongitudTotalConduits { get; set; }
        public double LongitudTotalCables { get; set; }
        public int TotalAparatosSanitarios { get; set; }
        public int TotalLuminarias { get; set; }
        public int TotalDispositivos { get; set; }
    }
}
