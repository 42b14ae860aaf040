/*
 * Models data exchanged with a structural analysis model: imported results per story, base and
 * frame station, a summary of peak values, and element, material and section mappings with their
 * geometry. It also holds constants for COM launch retries, sync timing, log files,
 * extensible-storage field names and unit factors. One set object groups the result lists, which
 * start empty and relate to each other only through matching load-case names and labels. Nothing
 * here computes results; the derived members only classify mapped objects and count a selection.
 */
using System;
using System.Collections.Generic;

namespace MelmeBex.Models.RevitETABS
{
    /// <summary>
    /// Aggregated structural analysis results read from the ETABS model.
    /// </summary>
    public sealed class AnalysisResultSet
    {
        public List<LoadCaseInfo> LoadCases { get; set; } = new();
        public List<StoryForceResult> StoryForces { get; set; } = new();
        public List<StoryDriftResult> StoryDrifts { get; set; } = new();
        public List<BaseReaction> BaseReactions { get; set; } = new();
        public List<MemberForceResult> MemberForces { get; set; } = new();
        public DateTime ImportedUtc { get; set; } = DateTime.UtcNow;
        public string ETABSModelPath { get; set; } = string.Empty;
    }

    public sealed class LoadCaseInfo
    {
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Separates combinations from basic cases. Result rows refer to either kind by name
        /// through their LoadCase strings.
        /// </summary>
        public bool IsCombination { get; set; }
    }

    public sealed class StoryForceResult
    {
        public string StoryName { get; set; } = string.Empty;
        public string LoadCase { get; set; } = string.Empty;
        public double ShearVxKN { get; set; }
        public double ShearVyKN { get; set; }
        public double MomentMxKNm { get; set; }
        public double MomentMyKNm { get; set; }
        public double TorsionMzKNm { get; set; }
        public double AxialPKN { get; set; }
    }

    public sealed class StoryDriftResult
    {
        public string StoryName { get; set; } = string.Empty;
        public string LoadCase { get; set; } = string.Empty;
        public string Direction { get; set; } = string.Empty;
        /// <summary>
        /// Each row covers one story, load case and direction, so the same story and case can
        /// appear in several rows.
        /// </summary>
        public double DriftRatio { get; set; }
        public double DisplacementM { get; set; }
        public string Location { get; set; } = string.Empty;
    }

    public sealed class BaseReaction
    {
        public string LoadCase { get; set; } = string.Empty;
        public double FxKN { get; set; }
        public double FyKN { get; set; }
        public double FzKN { get; set; }
        public double MxKNm { get; set; }
        public double MyKNm { get; set; }
        public double MzKNm { get; set; }
    }

    /// <summary>
    /// Per-station internal forces for a frame element.
    /// </summary>
    public sealed class MemberForceResult
    {
        public string FrameLabel { get; set; } = string.Empty;
        public string LoadCase { get; set; } = string.Empty;
        /// <summary>
        /// Stores the Revit element id as a long, so a row can be matched to a model element
        /// without holding an ElementId.
        /// </summary>
        public long RevitElementId { get; set; }
        /// <summary>
        /// A frame under one load case spans several rows that differ only in Station and their
        /// force values.
        /// </summary>
        public double Station { get; set; }
        public double AxialPKN { get; set; }
        public double ShearV2KN { get; set; }
        public double ShearV3KN { get; set; }
        public double TorsionKNm { get; set; }
        public double MomentM2KNm { get; set; }
        public double MomentM3KNm { get; set; }
    }

    public sealed class AnalysisSummary
    {
        /// <summary>
        /// Holds plain values with no link to the rows they came from. MaxDriftStory names the
        /// story where MaxDriftRatio occurs.
        /// </summary>
        public double MaxDriftRatio { get; set; }
        public string MaxDriftStory { get; set; } = string.Empty;
        public double MaxBaseShearKN { get; set; }
        public double TotalWeightKN { get; set; }
        public double MaxAxialKN { get; set; }
        public double MaxMomentKNm { get; set; }
        public int StoryCount { get; set; }
        public int FrameCount { get; set; }
    }

    public static class Config
    {
        public const string RibbonButtonName = "RevitETABSCmd";
        public const string CommandClass = "MelmeBex.Commands.RevitETABS.PushButton";

        public const int COMRetryCount = 3;
        public const int COMRetryDelayMs = 1000;
        /// <summary>
        /// A 90,000 ms launch timeout checked every 1,500 ms allows at most 60 polls.
        /// </summary>
        public const int COMLaunchTimeoutMs = 90_000;
        public const int COMLaunchPollMs = 1500;

        /// <summary>
        /// Each debounce and poll default sits inside its min/max pair; the bounds are declared
        /// here but not applied.
        /// </summary>
        public const int DefaultDebounceMs = 800;
        public const int MinDebounceMs = 100;
        public const int MaxDebounceMs = 5000;
        public const int DefaultPollMs = 2000;
        public const int MinPollMs = 500;
        public const int MaxPollMs = 15000;
        public const int MaxBatchSize = 500;
        public const int SyncHeartbeatMs = 2000;
        public const int DiffQueueCapacity = 5000;

        public const string SchemaName = "RevitETABSMapping";
        /// <summary>
        /// Revit identifies an extensible-storage schema by its GUID. Changing this value or the
        /// field names below leaves data already stored in models unreachable through the new
        /// schema.
        /// </summary>
        public static readonly Guid SchemaGuid = new("B7E3A9D1-4F62-4C8A-9B0E-7D1F3A5C2E48");
        public const string SchemaVendorId = "TELVIVIO";
        public const string FieldETABSLabel = "ETABSLabel";
        public const string FieldETABSObjectType = "ETABSObjectType";
        public const string FieldLastSyncTicks = "LastSyncTicks";
        public const string FieldMappingVersion = "MappingVersion";
        public const int CurrentMappingVersion = 1;

        public static string LogPath => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evvilin", LogFolder, "Logs");
        public const string LogFolder = "RevitETABS";
        public const string LogFileTemplate = "RevitETABS-.log";
        public const int MaxLogFileSizeBytes = 50 * 1024 * 1024;
        public const int MaxLogRetainedFiles = 10;

        public const int MaxStoryResults = 200;
        public const int MaxMemberResults = 10000;

        /// <summary>
        /// These are multiplying factors, for example 10 ft × 0.3048 = 3.048 m. Revit's internal
        /// lengths are in feet.
        /// </summary>
        public const double FeetToMeters = 0.3048;
        public const double KNToKip = 0.2248090247334889;
        public const double KNmToKipFt = 0.7375610331754953;
    }

    /// <summary>
    /// A positional record, so two bars with the same name, section and end coordinates compare
    /// equal.
    /// </summary>
    public sealed record CsiBarra(
        string Nombre,
        string Seccion,
        double X1, double Y1, double Z1,
        double X2, double Y2, double Z2);

    public sealed class CsiSeleccion
    {
        /// <summary>
        /// The lists are get-only: callers fill them but cannot replace them. Total counts both, so
        /// 3 bars and 2 areas give 5.
        /// </summary>
        public List<string> Barras { get; } = new();
        public List<string> Areas { get; } = new();
        public int Total => Barras.Count + Areas.Count;
    }

    public sealed class ElementMappingEntry
    {
        public long RevitElementId { get; set; }
        public RevitElementCategory RevitCategory { get; set; }
        public string RevitTypeName { get; set; } = string.Empty;
        public string ETABSLabel { get; set; } = string.Empty;
        public ETABSObjectType ETABSType { get; set; }
        public MappingStatus Status { get; set; } = MappingStatus.Pending;
        /// <summary>
        /// Column, beam and brace frames count as bars, and wall and floor shells as areas. Any other type is
        /// neither, so both flags are false.
        /// </summary>
        public bool EsBarra => ETABSType is ETABSObjectType.FrameColumn or ETABSObjectType.FrameBeam or ETABSObjectType.FrameBrace;
        public bool EsArea => ETABSType is ETABSObjectType.ShellWall or ETABSObjectType.ShellFloor;
    }

    public sealed class MaterialMappingEntry
    {
        public string ETABSMaterialName { get; set; } = string.Empty;
        public StructuralMaterial MaterialType { get; set; }
        public double DesignStrengthKPa { get; set; }
        public double ElasticModulusKPa { get; set; }
        public double UnitWeightKNm3 { get; set; }
        public double PoissonRatio { get; set; }
    }

    public sealed class SectionMappingEntry
    {
        public string RevitTypeName { get; set; } = string.Empty;
        public string ETABSSectionName { get; set; } = string.Empty;
        public double Depth { get; set; }
        public double Width { get; set; }
        public double Thickness { get; set; }
        /// <summary>
        /// These flags are stored rather than derived from a type, so an entry can carry any
        /// combination of them.
        /// </summary>
        public bool EsArea { get; set; }
        public bool EsMuro { get; set; }
        public bool EsPerfilAcero { get; set; }
    }

    public sealed class ElementGeometry
    {
        /// <summary>
        /// Both points start as three-element arrays of zeros. Their length is not checked, so an
        /// assigned array replaces them as given.
        /// </summary>
        public double[] StartPoint { get; set; } = new double[3];
        public double[] EndPoint { get; set; } = new double[3];
        /// <summary>
        /// Starts empty, and each vertex is a separate array whose length is not checked.
        /// </summary>
        public List<double[]> ShellVertices { get; set; } = new();
        public double AnguloGrados { get; set; }
    }
}
