/*
 * Rebar grouped under one host element, with one row per diameter in DetallePorDiametro.
 */
using System.Collections.Generic;

namespace Evvilin.Structural.Models.StructuralIntelligence
{
    /// <summary>
    /// Agrupación de armadura por elemento host
    /// </summary>
    public sealed class ArmaduraPorHostDto
    {
        public string NombreHost { get; set; } = string.Empty;
        public string? NivelHost { get; set; }
        public string CategoriaHost { get; set; } = string.Empty;

        /// <summary>
        /// These totals are stored values, not sums over DetallePorDiametro, so whoever fills the
        /// object must keep them in step.
        /// </summary>
        public int CantidadBarras { get; set; }
        public double PesoTotalKg { get; set; }

        public List<ResumenArmaduraDto> DetallePorDiametro { get; set; } = new();
    }
}
