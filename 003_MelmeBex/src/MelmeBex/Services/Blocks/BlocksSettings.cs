/*
 * The block library's saved settings; History holds the paths of the families placed, newest first,
 * Favorites the keys of the families marked as favourite. LibraryRoot is the local or network folder
 * of families; the cloud catalog is read from CatalogUrl only while EnableCloudCatalog is on, and
 * thumbnails are taken from the .rfa files themselves only while EnableRealThumbnails is on.
 * UserName greets the user; LastCatalogSync is when the catalog was last synchronised (UTC, ISO 8601).
 */
using System.Collections.Generic;

namespace MelmeBex.Services.Blocks
{
    public class BlocksSettings
    {
        public List<string> History { get; set; } = new List<string>();
        public List<string> Favorites { get; set; } = new List<string>();
        public string LibraryRoot { get; set; } = "";
        public bool EnableCloudCatalog { get; set; }
        public string CatalogUrl { get; set; } = "";
        public bool EnableRealThumbnails { get; set; } = true;
        public string UserName { get; set; } = "";
        public string LastCatalogSync { get; set; } = "";
    }
}
