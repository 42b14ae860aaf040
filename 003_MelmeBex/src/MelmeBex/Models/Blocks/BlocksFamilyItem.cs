/*
 * View-model for one family entry, either a local file or a cloud download. ThumbnailPath,
 * IsFavorite and IsDownloaded raise PropertyChanged only on a real change, so a bound list can
 * update the thumbnail, the favourite mark or the download state in place. The remaining
 * properties are plain and do not notify.
 */
using System.ComponentModel;

namespace MelmeBex.Models.Blocks
{
    /// <summary>
    /// Represents a single family file in the Blocks library.
    /// </summary>
    public class BlocksFamilyItem : INotifyPropertyChanged
    {
        public string Name { get; set; } = "";
        public string FilePath { get; set; } = "";
        public string CategoryName { get; set; } = "";
        /// <summary>
        /// Unlike the category's thumbnail, this one is nullable and starts as null rather than
        /// empty.
        /// </summary>
        private string? _thumbnailPath;
        public string? ThumbnailPath
        {
            get => _thumbnailPath;
            set { if (_thumbnailPath == value) return; _thumbnailPath = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ThumbnailPath))); }
        }
        private bool _isFavorite;
        public bool IsFavorite
        {
            get => _isFavorite;
            set { if (_isFavorite == value) return; _isFavorite = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsFavorite))); }
        }

        // Cloud / download fields
        public bool IsCloud { get; set; } = false;
        public string DownloadUrl { get; set; } = "";
        public string ThumbUrl { get; set; } = "";
        public string CloudFamilyId { get; set; } = "";
        public string Sha256 { get; set; } = "";
        /// <summary>
        /// ClaveFavorito gives each family one key for favourites: a cloud item uses "cloud:" plus
        /// CloudFamilyId (id 42 gives "cloud:42"), and a local item uses its FilePath. The key is
        /// computed on every read and raises no notification, so changing IsCloud, CloudFamilyId or
        /// FilePath silently changes the key.
        /// </summary>
        public string ClaveFavorito => IsCloud ? "cloud:" + CloudFamilyId : FilePath;
        private bool _isDownloaded;
        public bool IsDownloaded
        {
            get => _isDownloaded;
            set { if (_isDownloaded == value) return; _isDownloaded = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDownloaded))); }
        }
        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
