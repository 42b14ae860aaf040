namespace RalnoVan.Models
{
    public class BvbsConfig
    {
        public BvbsScope Scope { get; set; } = BvbsScope.ActiveView;
        public string ProjectCode { get; set; } = "";
        public string DrawingCode { get; set; } = "";
        public string MarkParameter { get; set; } = "Mark";
        public string SteelGrade { get; set; } = "B500B";
        public bool CollapseIdentical { get; set; } = true;
        public bool SkipUnmarked { get; set; } = true;
        public string OutputFolder { get; set; } = "";
        public bool OpenFolderAfter { get; set; } = true;
    }
}
