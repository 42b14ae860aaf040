/*
 * Electrical totals: conduit and cable lengths, panels, circuits, installed power, luminaires and devices.
 */
using System.Collections.Generic;

namespace MelmeBex.Models.Metrados
{
    /// <summary>
    /// Holds totals and breakdowns side by side; this type computes nothing, so a total and the sum
    /// of its dictionary need not agree unless the filler keeps them in step.
    /// </summary>
    public class ResumenElectricosDto
    {
        public double LongitudTotalConduits { get; set; }
        public Dictionary<string, double> LongitudPorTipoConduit { get; set; } = new Dictionary<string, double>();
        public Dictionary<string, double> LongitudPorDiametro { get; set; } = new Dictionary<string, double>();
        public double LongitudTotalCables { get; set; }
        /// <summary>
        /// This is the cable length after waste, kept apart from the raw length above so both can
        /// be reported; the waste factor is applied by whoever fills it.
        /// </summary>
        public double LongitudCablesConDesperdicio { get; set; }
        public Dictionary<string, double> LongitudPorCalibre { get; set; } = new Dictionary<string, double>();
        public int TotalTableros { get; set; }
        public int TotalCircuitos { get; set; }
        /// <summary>
        /// Installed power and luminaire power are separate figures; the luminaire figure is not
        /// derived from or added into this one here.
        /// </summary>
        public double PotenciaTotalInstalada { get; set; }
        public int TotalLuminarias { get; set; }
        public double PotenciaTotalLuminarias { get; set; }
        public Dictionary<string, int> LuminariasPorTipo { get; set; } = new Dictionary<string, int>();
        public int TotalDispositivos { get; set; }
        public Dictionary<string, int> DispositivosPorTipo { get; set; } = new Dictionary<string, int>();
    }
}
