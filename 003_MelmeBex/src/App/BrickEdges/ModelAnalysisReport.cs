/*
 * Holds the result of inspecting a model: inventory counts, model flags, template names already
 * present and the presets judged necessary. Callers fill the settable properties; only
 * TotalElements and Summary are computed, and both read the current values each time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;
using MelmeBex.Models.ViewTemplates;

namespace App.BrickEdges
{
    public sealed class ModelAnalysisReport
    {
        public bool Success { get; set; }
        /// <summary>
        /// ErrorMessage starts from a string table entry rather than null, so it has a value even
        /// when Success is true.
        /// </summary>
        public string ErrorMessage { get; set; } = StringTable.DecodedString195();
        public Dictionary<BuiltInCategory, int> Inventory { get; set; } = new();
        public int ActiveLevelCount { get; set; }
        public int RoomCount { get; set; }
        public bool HasLinks { get; set; }
        public int PhaseCount { get; set; }
        public bool IsWorkshared { get; set; }
        public bool HasDesignOptions { get; set; }
        /// <summary>
        /// Names are compared ignoring case, so a name that differs only in letter case still
        /// counts as existing.
        /// </summary>
        public HashSet<string> ExistingTemplateNames { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public int LoadedFamilyCount { get; set; }
        public ComplexityTier Complexity { get; set; }

        public List<TemplatePreset> RequiredPresets { get; set; } = new();
        public int AlreadyExistCount { get; set; }
        public int NewPresetsCount { get; set; }

        /// <summary>Desglose por disciplina para mostrar en UI.</summary>
        public List<DisciplineStats> DisciplineBreakdown { get; set; } = new();

        /// <summary>Disciplinas activas detectadas.</summary>
        public List<TemplateDiscipline> ActiveDisciplines { get; set; } = new();

        public List<string> Warnings { get; set; } = new();

        /// <summary>
        /// Sum of every per-category count; an empty inventory gives 0.
        /// </summary>
        public int TotalElements => Inventory.Values.Sum();
        /// <summary>
        /// The discipline and warning parts become null when their lists are empty and are filtered
        /// out before joining, so they never leave blank entries.
        /// </summary>
        public string Summary => string.Join(StringTable.GetString547(), new[]
        {
            string.Format(StringTable.GetString542(), TotalElements, Inventory.Count),
            string.Format(StringTable.GetString543(), ActiveLevelCount),
            string.Format(StringTable.GetString544(), RequiredPresets.Count, NewPresetsCount, AlreadyExistCount),
            string.Format(StringTable.GetString511(), Complexity),
            ActiveDisciplines.Count > 0 ? StringTable.GetString545() + string.Join(StringTable.GetString516(), ActiveDisciplines) : null,
            Warnings.Count > 0 ? string.Format(StringTable.GetString546(), Warnings.Count) : null
        }.Where(s => s != null));
    }
}
