/*
 * Defines the JSON shape of a location's local index: the root folder, a stamp of that folder
 * taken at scan time, a build value, and one entry per category folder with its name, path, family
 * count and stamp. Newtonsoft.Json serialises it with short lower-case property names.
 * BlocksLocalIndex keeps one index per location in the blocks cache (and in memory): Leer gives its
 * categories while the root folder's stamp still matches, Construir scans the category folders and
 * saves a new one, Invalidar forgets the ones in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using MelmeBex.Models.Blocks;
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

    public static class BlocksLocalIndex
    {
        private static readonly Dictionary<string, LocalIndex> EnMemoria =
            new Dictionary<string, LocalIndex>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Categories of the saved index of root, or null when it has none or the folder changed since.</summary>
        public static List<BlocksCategoryItem>? Leer(string root)
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return null;
            LocalIndex? indice;
            lock (EnMemoria)
            {
                if (!EnMemoria.TryGetValue(root, out indice))
                {
                    string ruta = RutaIndice(root);
                    try
                    {
                        indice = File.Exists(ruta) ? JsonConvert.DeserializeObject<LocalIndex>(File.ReadAllText(ruta)) : null;
                    }
                    catch (Exception ex)
                    {
                        BlocksLog.Warn($"Índice local ilegible {ruta}: {ex.Message}");
                        indice = null;
                    }
                    if (indice != null) EnMemoria[root] = indice;
                }
            }
            if (indice == null || indice.RootStamp != Stamp(root)) return null;
            return indice.Entries.Select(Categoria).ToList();
        }

        /// <summary>Scans the category folders of root (families counted in all subfolders) and saves the index.</summary>
        public static List<BlocksCategoryItem> Construir(string root)
        {
            var indice = new LocalIndex { Root = root, RootStamp = Stamp(root), Built = DateTime.UtcNow.ToString("o") };
            foreach (var carpeta in Directory.EnumerateDirectories(root))
            {
                int n;
                try { n = Directory.EnumerateFiles(carpeta, "*.rfa", SearchOption.AllDirectories).Count(); }
                catch (Exception ex) { BlocksLog.Warn($"No se pudo leer la carpeta {carpeta}: {ex.Message}"); continue; }
                if (n == 0) continue;
                indice.Entries.Add(new LocalIndexEntry { Name = Path.GetFileName(carpeta), Path = carpeta, Count = n, Stamp = Stamp(carpeta) });
            }
            lock (EnMemoria) EnMemoria[root] = indice;
            try
            {
                BlocksCacheManager.EnsureDirs();
                File.WriteAllText(RutaIndice(root), JsonConvert.SerializeObject(indice, Formatting.Indented));
            }
            catch (Exception ex)
            {
                BlocksLog.Warn($"Índice local no guardado {root}: {ex.Message}");
            }
            return indice.Entries.Select(Categoria).ToList();
        }

        public static void Invalidar()
        {
            lock (EnMemoria) EnMemoria.Clear();
        }

        private static BlocksCategoryItem Categoria(LocalIndexEntry e) => new BlocksCategoryItem
        {
            Name = e.Name,
            FolderPath = e.Path,
            FamilyCount = e.Count,
            Icon = BlocksLibraryService.PickIcon(e.Name)
        };

        private static long Stamp(string carpeta) => Directory.GetLastWriteTimeUtc(carpeta).Ticks;

        private static string RutaIndice(string root)
        {
            using (var sha = SHA1.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(root).TrimEnd('\\', '/').ToLowerInvariant()));
                return System.IO.Path.Combine(BlocksCacheManager.Root, "index_" + BitConverter.ToString(hash, 0, 8).Replace("-", "") + ".json");
            }
        }
    }
}
