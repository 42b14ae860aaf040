/*
 * One finding from validation or QA, with a severity, optional element and location details, a
 * suggested fix, and display texts derived from these.
 */
using System;

namespace Evvilin.Structural.Models.StructuralIntelligence
{
    /// <summary>
    /// Hallazgo individual de validación o QA
    /// </summary>
    public sealed class HallazgoValidacion
    {
        public string Mensaje { get; set; } = string.Empty;

        /// <summary>
        /// Critico and Error both display with the red marker, and any value outside the four named
        /// ones displays "?".
        /// </summary>
        public SeveridadValidacion Severidad { get; set; }

        public TipoValidacion? TipoValidacion { get; set; }

        public TipoCheckQA? TipoQA { get; set; }

        public string? NombreElemento { get; set; }

        public long? ElementoId { get; set; }

        public string? Ubicacion { get; set; }

        public string? Recomendacion { get; set; }

        /// <summary>
        /// Stamped with local time when the object is created.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.Now;

        // Propiedades calculadas para UI
        public string SeveridadTexto => Severidad switch
        {
            SeveridadValidacion.Critico => "🔴 CRÍTICO",
            SeveridadValidacion.Error => "🔴 Error",
            SeveridadValidacion.Advertencia => "🟡 Advertencia",
            SeveridadValidacion.Info => "🔵 Info",
            _ => "?"
        };

        /// <summary>
        /// A validation type takes precedence over a QA type; with neither set, the category reads
        /// "General".
        /// </summary>
        public string CategoriaTexto => TipoValidacion?.ToString() ?? TipoQA?.ToString() ?? "General";
    }
}
