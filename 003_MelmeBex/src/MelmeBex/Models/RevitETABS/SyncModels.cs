/*
 * Plain data carried between the Revit model and the analysis program during a sync: element
 * transfer data and diffs, batch results, timestamped log events and user settings. An ElementDiff
 * pairs an element id and an operation with an ElementTransferData. In that transfer data, Mapping
 * and Geometry start non-null, while the material and section mappings stay null until set.
 * SyncSettings derives its send and receive flags from Direction and filters categories through a
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MelmeBex.Models.RevitETABS
{
    /// <summary>
    /// Datos de transferencia de un elemento.
    /// </summary>
    public sealed class ElementTransferData
    {
        public MaterialMappingEntry MaterialMapping { get; set; }
        public SectionMappingEntry  SectionMapping  { get; set; }
        public ElementMappingEntry  Mapping         { get; set; }
            = new ElementMappingEntry();
        public ElementGeometry      Geometry        { get; set; }
            = new ElementGeometry();
    }

    /// <summary>Diferencia atómica entre dos snapshots.</summary>
    public sealed class ElementDiff
    {
        public long          RevitElementId { get; set; }
        public DiffOperation Operation      { get; set; }
        public ElementTransferData TransferData { get; set; }
    }

    public sealed class SyncResult
    {
        public bool Success       { get; set; }
        public int  SuccessCount  { get; set; }
        public int  FailureCount  { get; set; }
    }

    public sealed class SyncEvent
    {
        public DateTime     TimestampUtc { get; set; } = DateTime.UtcNow;
        public SyncSeverity Severity     { get; set; }
        public string       Message      { get; set; } = string.Empty;
        /// <summary>
        /// Converts the stored UTC timestamp to the machine's local time zone on every read, so the
        /// same event shows a different clock time on machines in other zones.
        /// </summary>
        public string       Hora         => TimestampUtc.ToLocalTime().ToString("HH:mm:ss");
    }

    public sealed class SyncSettings
    {
        /// <summary>
        /// Serialized under a fixed JSON name instead of the property name, so renaming the
        /// property does not change how saved settings are read.
        /// </summary>
        [JsonPropertyName("etabsExecutablePath")]
        public string RutaEjecutable { get; set; } = string.Empty;
        public SyncDirection Direction { get; set; } = SyncDirection.Bidirectional;
        public bool AutoSyncEnabled { get; set; } = true;
        public Dictionary<RevitElementCategory, bool> CategoryFilters { get; set; }
            = new Dictionary<RevitElementCategory, bool>
            {
                [RevitElementCategory.StructuralColumn]     = true,
                [RevitElementCategory.StructuralBeam]       = true,
                [RevitElementCategory.StructuralBrace]      = true,
                [RevitElementCategory.Floor]                = true,
                [RevitElementCategory.StructuralWall]       = true,
                [RevitElementCategory.StructuralFoundation] = true,
            };
        public bool SeleccionSincronizada { get; set; } = true;
        public int  DebounceMs            { get; set; } = 800;
        public int  IntervaloSondeoMs     { get; set; } = 2000;
        public int  MaxBatchSize          { get; set; } = 500;
        public UnitSystem Units           { get; set; } = UnitSystem.Metric;

        /// <summary>
        /// Bidirectional makes both flags true; each one-way direction clears only the flag for the
        /// opposite flow.
        /// </summary>
        public bool EnviaRevit   => Direction != SyncDirection.ETABSToRevit;
        public bool RecibeRevit  => Direction != SyncDirection.RevitToETABS;

        /// <summary>
        /// A category missing from CategoryFilters counts as excluded, the same as one mapped to
        /// false; a null CategoryFilters throws.
        /// </summary>
        public bool Incluye(RevitElementCategory categoria)
            => CategoryFilters.TryGetValue(categoria, out var b) && b;
    }
}
