/*
 * One bar size the document holds: the RebarBarType name and its nominal diameter in mm. The
 * automatic rebar job picks its bars only among these, so every proposal names a real type.
 */
using System;

namespace RalnoVan.Models
{
    public sealed class BarSize
    {
        public string Name { get; set; } = "";
        public double DiameterMm { get; set; }

        /// <summary>Nominal bar area in mm²: a 16 mm bar gives about 201 mm².</summary>
        public double AreaMm2 => Math.PI * DiameterMm * DiameterMm / 4.0;
    }
}
