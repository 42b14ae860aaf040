/*
 * Holds the data used to sort the document's warnings into severity tiers. Two lists of lower-case
 * phrase fragments in English, Spanish, German and French mark a warning as critical (duplicates,
 * overlaps, same place) or medium (not enclosed, not connected, missing, slightly off axis,
 * cannot). Two methods build sets of built-in failure definition ids for the same two tiers. Each
 * id is passed to Guids as a lambda, so the BuiltInFailures property is read inside Guids rather
 * than at the call site. Because FallosCriticos and FallosMedios are methods and not fields, their
 * expressions are evaluated again on every call.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using RalnoVan.VelteTec.Interfaces;
using RalnoVan.VelteTec.Logging;
using RalnoVan.VelteTec.Models;

namespace RalnoVan.VelteTec.Services
{
    /// <summary>
    /// Agrupa los avisos del documento por severidad: duplicados, solapes y recintos sin delimitar.
    /// </summary>
    public partial class WarningReviewService : IWarningReviewService
    {
        /// <summary>
        /// All instances write to the one shared Logger.Instance rather than to a logger of their
        /// own.
        /// </summary>
        private readonly ILogger _logger = Logger.Instance;

        // Tope de ids por fila
        private const int MaxIdsPorFila = 500;

        /// <summary>
        /// Nothing to set up here, because the keyword arrays and the id cap are static and are
        /// initialised where they are declared.
        /// </summary>
        public WarningReviewService() { }

        // Identifican el error de forma indiscutible (geometría duplicada / solapes)
        private static readonly string[] CriticalKeywords =
        {
            "duplicate", "duplicad", "identical", "idéntic", "identic", "identisch", "identique",
            "overlap", "solap", "superpon", "überlapp", "chevauch", "same place", "mismo lugar",
            "mismo sitio", "selben stelle", "même emplacement"
        };

        // Avisos funcionales habituales (recintos, conexiones, desviaciones involuntarias)
        private static readonly string[] MediumKeywords =
        {
            "not enclosed", "no está delimitad", "no esta delimitad", "nicht umschlossen", "pas délimité",
            "not connected", "no conectad", "sin conectar", "nicht verbunden", "non connecté",
            "missing", "falta", "fehl", "manquant", "slightly off axis", "ligeramente desviad",
            "leicht außerhalb", "légèrement désaxé", "cannot", "can't", "no se puede", "kann nicht", "impossible"
        };

        // ── Agrupación ───────────────────────────────────────────────────────────────────────────

        /// <summary>FailureDefinitionId incluidos en la regla → Crítico</summary>
        private static HashSet<Guid> FallosCriticos() => Guids(() => BuiltInFailures.OverlapFailures.DuplicateInstances,
                                                               () => BuiltInFailures.OverlapFailures.WallsOverlap,
                                                               () => BuiltInFailures.OverlapFailures.FloorsOverlap,
                                                               () => BuiltInFailures.OverlapFailures.DuplicateRebar,
                                                               () => BuiltInFailures.GeneralFailures.DuplicateValue);

        /// <summary>FailureDefinitionId incluidos en la regla → Medio</summary>
        private static HashSet<Guid> FallosMedios() => Guids(() => BuiltInFailures.RoomFailures.RoomNotEnclosed,
                                                             () => BuiltInFailures.OverlapFailures.RoomSeparationLinesOverlap,
                                                             () => BuiltInFailures.OverlapFailures.WallRoomSeparationOverlap);
    }
}
