/*
 * Generic result of an Intelligence operation: timing, the number of elements processed, and the
 * findings, counted by severity on demand.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evvilin.Structural.Models.StructuralIntelligence
{
    /// <summary>
    /// Resultado de operación Intelligence genérica
    /// </summary>
    public sealed class ResultadoIntelligence
    {
        public string Operacion { get; set; } = string.Empty;

        public DateTime FechaInicio { get; set; }
        public DateTime FechaFin { get; set; }
        public TimeSpan Duracion => FechaFin - FechaInicio;

        public int TotalElementosProcesados { get; set; }

        /// <summary>
        /// Each count below walks this list again on every read. Errores covers both Error and
        /// Critico, so the three counts add up to the list size only when every finding has one of
        /// the four named severities.
        /// </summary>
        public List<HallazgoValidacion> Hallazgos { get; set; } = new();

        // Conteos calculados de hallazgos por severidad
        public int Errores => Hallazgos.Count(h => h.Severidad == SeveridadValidacion.Error || h.Severidad == SeveridadValidacion.Critico);
        public int Advertencias => Hallazgos.Count(h => h.Severidad == SeveridadValidacion.Advertencia);
        public int Infos => Hallazgos.Count(h => h.Severidad == SeveridadValidacion.Info);
    }
}
