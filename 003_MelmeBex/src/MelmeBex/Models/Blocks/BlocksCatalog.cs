/*
 * Plain data classes that Newtonsoft.Json fills from the catalogue JSON, nested as catalogue, then
 * categories, then families. Each property is bound to its JSON key by its JsonProperty attribute,
 * so a C# name may differ from the key. Every string starts empty and every list starts as a new
 * empty list, so a catalogue that leaves a key out still gives non-null members.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelmeBex.Models.Blocks
{
    /// <summary>
    /// Catálogo remoto de familias: la web lo publica y la app lo consume.
    /// Cada familia apunta a un binario cifrado (.lzk.enc) y a su miniatura.
    /// </summary>
    public class BlocksCatalog
    {
        /// <summary>
        /// When the JSON has no schemaVersion, SchemaVersion stays 1, and a missing name keeps the
        /// built-in default text.
        /// </summary>
        [JsonProperty("schemaVersion")] public int SchemaVersion { get; set; } = 1;
        [JsonProperty("name")] public string Name { get; set; } = "MelmeBex Blocks Catalog";
        [JsonProperty("updated")] public string Updated { get; set; } = "";
        [JsonProperty("baseUrl")] public string BaseUrl { get; set; } = "";
        [JsonProperty("categories")] public List<BlocksCatalogCategory> Categories { get; set; } = new();
    }

    public class BlocksCatalogCategory
    {
        [JsonProperty("id")] public string Id { get; set; } = "";
        [JsonProperty("name")] public string Name { get; set; } = "";
        [JsonProperty("icon")] public string Icon { get; set; } = "";
        /// <summary>
        /// FolderPrefix and Icon are plain strings copied from the JSON; an absent key leaves them
        /// empty.
        /// </summary>
        [JsonProperty("folderPrefix")] public string FolderPrefix { get; set; } = "";
        [JsonProperty("families")] public List<BlocksCatalogFamily> Families { get; set; } = new();
    }

    public class BlocksCatalogFamily
    {
        [JsonProperty("id")] public string Id { get; set; } = "";
        [JsonProperty("name")] public string Name { get; set; } = "";
        [JsonProperty("fileName")] public string FileName { get; set; } = "";       // .lzk
        [JsonProperty("url")] public string Url { get; set; } = "";                  // .lzk.enc
        /// <summary>
        /// The JSON key is thumbnailUrl while the property is ThumbUrl. Renaming the property does
        /// no harm, but changing the attribute string stops published catalogues from filling it.
        /// </summary>
        [JsonProperty("thumbnailUrl")] public string ThumbUrl { get; set; } = "";    // .png
        [JsonProperty("sha256")] public string Sha256 { get; set; } = "";            // del .lzk descifrado
        /// <summary>
        /// SizeKB is a long and stays 0 when the key is absent, so zero can mean "not given" as
        /// well as an empty file.
        /// </summary>
        [JsonProperty("sizeKB")] public long SizeKB { get; set; }
        [JsonProperty("enc")] public bool Enc { get; set; }
        [JsonProperty("kid")] public string Kid { get; set; } = "";
        /// <summary>
        /// RevitMin and RevitMax fall back to 2021 and 2027 when a family leaves them out.
        /// </summary>
        [JsonProperty("revitMin")] public int RevitMin { get; set; } = 2021;
        [JsonProperty("revitMax")] public int RevitMax { get; set; } = 2027;
        [JsonProperty("tags")] public List<string> Tags { get; set; } = new();
    }
}
