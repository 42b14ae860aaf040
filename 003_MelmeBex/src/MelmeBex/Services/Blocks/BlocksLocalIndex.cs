/*
 * Defines the JSON shape of a location's local index: the root folder, a stamp of that folder
 * taken at scan time, a build value, and one entry per category folder with its name, path, family
 * count and stamp. Newtonsoft.Json serialises it with short lower-case property names.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace MelmeBex.Services.Blocks
{
    /// <summary>
    /// Entrada del índice local de bloques: una carpeta con su número de familias.
    /// </summary>
    public sealed class LocalIndexEntry
    {
        [JsonProperty("name")] public string Name { get; set; } = "";
        [JsonProperty("path")] public string Path { get; set; } = "";
        [JsonProperty("count")] public int Count { get; set; }
        [JsonProperty("stamp")] public long Stamp { get; set; }
    }

    public sealed class LocalIndex
    {
        [JsonProperty("root")] public string Root { get; set; } = "";
        /// <summary>Marca de tiempo del directorio raíz al escanear.</summary>
        [JsonProperty("rootStamp")] public long RootStamp { get; set; }
        [JsonProperty("built")] public string Built { get; set; } = "";
        [JsonProperty("entries")] public List<LocalIndexEntry> Entries { get; set; } = new List<LocalIndexEntry>();
    }
}
