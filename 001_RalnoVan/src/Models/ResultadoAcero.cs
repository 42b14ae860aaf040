/*
 * Counts of one stair or ramp generation run, read by the command's summary: runs found (and how
 * many of them curved), landings, bars and sets made, lap splices and couplers, pieces rejected,
 * and the generator's own notes.
 */
using System.Collections.Generic;

namespace RalnoVan.Models
{
    /// <summary>Resultado del armado de escaleras y rampas por pieza.</summary>
    public class ResultadoAcero
    {
        public int Tiros { get; set; }
        public int TirosCurvos { get; set; }
        public int Descansos { get; set; }
        public int Barras { get; set; }
        public int Conjuntos { get; set; }
        public int Traslapes { get; set; }
        public int Acopladores { get; set; }
        public int Rechazadas { get; set; }
        public List<string> Notas { get; } = new List<string>();
    }
}
