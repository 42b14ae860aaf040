/*
 * Settings for automatic lap splices: stock bar length (9.0 by default), lap mode, a lap length
 * per diameter key, and whether laps are staggered.
 */
using System.Collections.Generic;

namespace RalnoVan.Models
{
    public class AutoLapConfig
    {
        public double BarLengthM { get; set; } = 9.0;
        public LapMode Mode { get; set; } = LapMode.Traditional;
        public Dictionary<string, double> LapLengthsByDiameter { get; set; } = new();
        public bool StaggerEnabled { get; set; } = true;
    }
}
