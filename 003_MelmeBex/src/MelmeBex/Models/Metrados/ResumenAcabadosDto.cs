/*
 * Finishes totals: plaster, paint and floor areas, plaster mortar and paint gallons, with areas by finish type.
 */
using System.Collections.Generic;

namespace MelmeBex.Models.Metrados
{
    /// <summary>
    /// A plain holder with no logic: every figure starts at 0 and the breakdown starts empty, so a
    /// summary that nobody filled reads as all zeros rather than null.
    /// </summary>
    public class ResumenAcabadosDto
    {
        public double AreaTarrajeoInterior { get; set; }
        public double AreaTarrajeoExterior { get; set; }
        public double AreaTarrajeoCieloRaso { get; set; }
        public double VolumenMorteroTarrajeo { get; set; }
        public double AreaPinturaInterior { get; set; }
        public double AreaPinturaExterior { get; set; }
        /// <summary>
        /// The gallon figure is a double, so it can hold fractional gallons.
        /// </summary>
        public double CantidadGalones { get; set; }
        public double AreaPisoCeramico { get; set; }
        public double AreaPisoPorcelanato { get; set; }
        public double AreaPisoLaminado { get; set; }
        public double AreaPisoOtros { get; set; }
        /// <summary>
        /// Keys use the Dictionary's default comparer, which is ordinal and case-sensitive, so two
        /// finish names that differ only in case are counted separately.
        /// </summary>
        public Dictionary<string, double> AreaPorTipoAcabado { get; set; } = new Dictionary<string, double>();
    }
}
