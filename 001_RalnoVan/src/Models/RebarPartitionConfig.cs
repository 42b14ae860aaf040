/*
 * Settings for pour partitions: where the sector comes from, the name template, the target
 * parameter, an optional pour date copy, and what to do with elements that have no sector.
 */
namespace RalnoVan.Models
{
    /// <summary>
    /// Origen y formato de la partición de vaciado.
    /// </summary>
    public class RebarPartitionConfig
    {
        public PartitionSource Source              { get; set; } = PartitionSource.ByLevel;
        public string          SectorParameter     { get; set; } = "Sector";     // origen si Source = ByParameter
        public string          TargetParameter     { get; set; } = "Partition";
        /// <summary>`{NIVEL}` y `{SECTOR}` se sustituyen por valor.</summary>
        public string          NameTemplate        { get; set; } = "{NIVEL}-{SECTOR}";

        /// <summary>
        /// Off by default, so the two pour date parameter names below are used only once it is
        /// turned on.
        /// </summary>
        public bool            WritePourDate       { get; set; } = false;
        public string          PourDateParameter   { get; set; } = "Fecha Vaciado";
        public string          PourDateTarget      { get; set; } = "Comments";

        /// <summary>
        /// Overwrite and SkipWhenNoSector both default to true, so FallbackSector is unused until
        /// skipping is turned off.
        /// </summary>
        public bool            Overwrite           { get; set; } = true;
        public bool            SkipWhenNoSector    { get; set; } = true;
        /// <summary>Cuando SkipWhenNoSector es false: con qué se llena lo que queda sin sector.</summary>
        public string          FallbackSector      { get; set; } = "S/S";
    }
}
