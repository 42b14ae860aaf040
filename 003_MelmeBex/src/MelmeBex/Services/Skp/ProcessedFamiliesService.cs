/*
 * Where the families made from SketchUp files keep what must outlive the temporary .skp reads:
 * a folder under the user's local application data (textures go in its "textures" folder), and
 * the catalogue of families made so far (catalogo.json in that folder), newest first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace MelmeBex.Services.Skp
{
    public static class ProcessedFamiliesService
    {
        public static string Root =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelmeBex", "SkpFamilies");

        private static string CatalogPath => Path.Combine(Root, "catalogo.json");

        public static List<ProcessedFamilyItem> Load()
        {
            if (!File.Exists(CatalogPath)) return new List<ProcessedFamilyItem>();
            return JsonConvert.DeserializeObject<List<ProcessedFamilyItem>>(File.ReadAllText(CatalogPath))
                   ?? new List<ProcessedFamilyItem>();
        }

        /// <summary>Adds the saved family to the catalogue (replacing an entry of the same .rfa) and returns it.</summary>
        public static ProcessedFamilyItem Register(string rfaPath, string category, string skpPath)
        {
            if (string.IsNullOrWhiteSpace(rfaPath) || !File.Exists(rfaPath))
                throw new FileNotFoundException(rfaPath);
            var thumb = Path.ChangeExtension(rfaPath, ".png");
            var item = new ProcessedFamilyItem
            {
                FamilyName = Path.GetFileNameWithoutExtension(rfaPath),
                RfaPath = rfaPath,
                Category = category ?? "",
                ThumbPath = File.Exists(thumb) ? thumb : "",
                SkpPath = skpPath ?? "",
            };
            var items = Load().Where(i => !string.Equals(i.RfaPath, rfaPath, StringComparison.OrdinalIgnoreCase)).ToList();
            items.Insert(0, item);
            Directory.CreateDirectory(Root);
            File.WriteAllText(CatalogPath, JsonConvert.SerializeObject(items, Formatting.Indented));
            return item;
        }
    }
}
