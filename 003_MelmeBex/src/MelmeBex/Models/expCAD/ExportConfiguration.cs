/*
 * Plain holders for drawing export: a configuration or preset says how to export, selectable items
 * say what to export, and per-item results roll up into one batch result. No logic runs here. The
 * defaults set on construction give a DWG export in meters, with layers mapped by category and
 * Revit colours kept.
 */
using System.Collections.Generic;

namespace MelmeBex.Models.expCAD
{
    public class ExportConfiguration
    {
        /// <summary>
        /// Each new configuration gets a fresh GUID written as 32 hex digits with no hyphens, so
        /// two instances never share an Id unless one is assigned.
        /// </summary>
        public string Id { get; set; } = System.Guid.NewGuid().ToString("N");
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public ExportFormat Format { get; set; } = ExportFormat.DWG;
        public DwgVersion Version { get; set; } = DwgVersion.AutoCAD2018;
        public ExportUnit Unit { get; set; } = ExportUnit.Meters;
        public ExportTarget Target { get; set; } = ExportTarget.AutoCAD;
        public string OutputDirectory { get; set; } = string.Empty;
        public LayerMappingStrategy LayerMapping { get; set; } = LayerMappingStrategy.ByCategory;
        public ColorMappingStrategy ColorMapping { get; set; } = ColorMappingStrategy.PreserveRevitColors;
        public bool ExportRoomsAsPolylines { get; set; } = true;
        public bool MergeViewsIntoSingleFile { get; set; } = false;
        public bool UsePaperSpace { get; set; } = true;
        public bool IncludeCivil3DData { get; set; } = false;
        /// <summary>
        /// The brace tokens are stored literally, and nothing in this class replaces them.
        /// </summary>
        public string FileNamingPattern { get; set; } = "{ProjectName}_{ViewName}";
        public bool OrganizarPorDisciplina { get; set; } = true;
        /// <summary>
        /// Stamped with local machine time when the object is built, not when it is saved or used.
        /// </summary>
        public System.DateTime CreatedAt { get; set; } = System.DateTime.Now;
    }

    /// <summary>
    /// One candidate for export. IsSelected starts false, so nothing is selected until it is set.
    /// </summary>
    public class ExportableItem
    {
        public long ElementId { get; set; }
        public ExportableItemType ItemType { get; set; }
        public string Name { get; set; } = string.Empty;
        public string ViewTypeName { get; set; } = string.Empty;
        public string AssociatedLevel { get; set; } = string.Empty;
        public string SheetNumber { get; set; } = string.Empty;
        public string EstimatedInfo { get; set; } = string.Empty;
        public string Discipline { get; set; } = string.Empty;
        public bool IsSelected { get; set; }
    }

    /// <summary>
    /// The outcome for one exported item. ErrorMessage and Warnings start empty, so readers need no
    /// null checks.
    /// </summary>
    public class ExportItemResult
    {
        public string ItemName { get; set; } = string.Empty;
        public ExportableItemType ItemType { get; set; }
        public ExportStatus Status { get; set; }
        public string OutputFilePath { get; set; } = string.Empty;
        public string ErrorMessage { get; set; } = string.Empty;
        public long FileSizeBytes { get; set; }
        public long ExportTimeMs { get; set; }
        public List<string> Warnings { get; set; } = new List<string>();
        public string Discipline { get; set; } = string.Empty;
        public string RelativeFolder { get; set; } = string.Empty;
    }

    /// <summary>
    /// SuccessCount, FailedCount and SkippedCount are set separately from TotalItems and
    /// ItemResults, and nothing here keeps them consistent.
    /// </summary>
    public class ExportBatchResult
    {
        public bool Success { get; set; }
        public int TotalItems { get; set; }
        public int SuccessCount { get; set; }
        public int FailedCount { get; set; }
        public int SkippedCount { get; set; }
        public long TotalTimeMs { get; set; }
        public string OutputDirectory { get; set; } = string.Empty;
        public string ProjectName { get; set; } = string.Empty;
        public List<ExportItemResult> ItemResults { get; set; } = new List<ExportItemResult>();
        public string Summary { get; set; } = string.Empty;
        public System.DateTime Timestamp { get; set; } = System.DateTime.Now;
    }

    public class ExportPreset
    {
        /// <summary>
        /// Unlike ExportConfiguration, a preset gets no generated Id and starts with an empty one.
        /// </summary>
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public ExportTarget Target { get; set; }
        public bool IncludeCivil3DData { get; set; }
        public ExportFormat Format { get; set; } = ExportFormat.DWG;
        public DwgVersion Version { get; set; } = DwgVersion.AutoCAD2018;
        public ExportUnit Unit { get; set; } = ExportUnit.Meters;
        public LayerMappingStrategy LayerMapping { get; set; } = LayerMappingStrategy.ByCategory;
        public ColorMappingStrategy ColorMapping { get; set; } = ColorMappingStrategy.PreserveRevitColors;
        public bool UsePaperSpace { get; set; } = true;
        /// <summary>
        /// Only a stored number; nothing here sorts by it.
        /// </summary>
        public int DisplayOrder { get; set; }
    }
}
