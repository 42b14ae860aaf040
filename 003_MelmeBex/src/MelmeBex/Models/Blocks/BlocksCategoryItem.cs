/*
 * View-model for one category tile, used both for local folders and for entries that exist only in
 * the cloud catalogue. Only ThumbnailPath raises PropertyChanged, and only when the value really
 * changes, so a bound view can swap in a thumbnail that arrives late. Name, FamilyCount, IsCloud
 * and the other properties do not notify, so a bound view will not see changes made to them after
 * binding.
 */
using System.ComponentModel;

namespace MelmeBex.Models.Blocks
{
    /// <summary>
    /// Represents a family category (folder) in the Blocks family library.
    /// Also used for cloud-only categories (IsCloud = true).
    /// </summary>
    public class BlocksCategoryItem : INotifyPropertyChanged
    {
        public string Name { get; set; } = "";
        public string FolderPath { get; set; } = "";
        public int FamilyCount { get; set; }
        private string _thumbnailPath = "";
        public string ThumbnailPath
        {
            get => _thumbnailPath;
            // An equal string returns early, so setting the same path again raises no event and
            // causes no redraw.
            set { if (_thumbnailPath == value) return; _thumbnailPath = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ThumbnailPath))); }
        }

        /// <summary>Material Symbols Rounded glyph.</summary>
        public string Icon { get; set; } = "\uE7C3"; // folder
        public bool IsCloud { get; set; }             // true = entry from cloud catalog
        public string CloudCategoryId { get; set; } = ""; // category id in cloud catalog

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
