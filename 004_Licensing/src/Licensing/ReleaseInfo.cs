namespace Licensing
{
    /// <summary>Una versión publicada: número, notas y dirección del instalador.</summary>
    public sealed class ReleaseInfo
    {
        public string Version { get; set; } = "";
        public string Notes { get; set; } = "";
        public string DownloadUrl { get; set; } = "";
    }
}
