/*
 * Outcome of an auto-correction run: counts of problems found, fixed and left for manual work, the
 * individual corrections, and a one-line summary for display. With 5 fixed, 2 manual, 7 found and
 * 1.24 s, the summary reads "✅ 5 corregidos | ⚠ 2 manuales | 🔍 7 detectados | ⏱ 1.2s".
 */
using System;
using System.Collections.Generic;

namespace Evvilin.Structural.Models.StructuralIntelligence
{
    /// <summary>
    /// Resultado de operación de corrección
    /// </summary>
    public sealed class ResultadoCorreccion
    {
        public DateTime FechaInicio { get; set; }
        public DateTime FechaFin { get; set; }
        /// <summary>
        /// Meaningful only once both dates are set; before that it measures against the default
        /// DateTime.
        /// </summary>
        public TimeSpan Duracion => FechaFin - FechaInicio;

        public int TotalProblemasDetectados { get; set; }
        public int TotalCorregidos { get; set; }
        public int TotalNoPosible { get; set; }
        public int TotalElementosAnalizados { get; set; }

        public List<CorreccionAplicada> Correcciones { get; set; } = new();

        // Propiedades calculadas para UI
        public string ResumenTexto => $"✅ {TotalCorregidos} corregidos | ⚠ {TotalNoPosible} manuales | 🔍 {TotalProblemasDetectados} detectados | ⏱ {Duracion.TotalSeconds:F1}s";
    }

    /// <summary>
    /// Corrección individual aplicada
    /// </summary>
    public sealed class CorreccionAplicada
    {
        public long ElementoId { get; set; }

        public string NombreElemento { get; set; } = string.Empty;

        public string AccionRealizada { get; set; } = string.Empty;

        public bool Exitosa { get; set; }

        public string? Nota { get; set; }

        /// <summary>
        /// True shows "Corregido" and false shows "Manual".
        /// </summary>
        public string SeveridadTexto => Exitosa ? "Corregido" : "Manual";
    }
}
