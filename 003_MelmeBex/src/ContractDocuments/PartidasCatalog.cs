/*
 * Holds a list of standard work items in memory and keeps it in a JSON file under the user's
 * application data folder. The constructor fills the list once. An existing local file with items
 * is used as it is. Otherwise the installed file, or failing that the hard-coded list, is
 * price-adjusted and written out, so the next start reads the local file. SearchItems and
 * FindByCode read the shared list, and SaveCatalog writes its current state back over the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Newtonsoft.Json;
using App.Resources;
using ContractDocuments;

namespace ContractDocuments
{
    /// <summary>
    /// Catalogo de partidas tipo
    /// </summary>
    public class CatalogItem
    {
        /// <summary>
        /// Text fields start empty rather than null, so items built in code never hand null to the
        /// lower-casing in SearchItems.
        /// </summary>
        public string Codigo { get; set; } = string.Empty;
        public string Descripcion { get; set; } = string.Empty;
        public string Unidad { get; set; } = string.Empty;
        /// <summary>
        /// For items taken from the installed file or the built-in list, the loader passes this
        /// through PriceSource.ApplyPeruFallback once, before the first save.
        /// </summary>
        public decimal PrecioUnitario { get; set; }
        public string Categoria { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to 1.0 when neither code nor JSON sets it; the built-in list gives each item
        /// its own value, from 1.0 up to 260.0.
        /// </summary>
        public decimal Rendimiento { get; set; } = 1.0m;
    }
}

namespace Budgeting
{
    /// <summary>
    /// Each new PriceCatalog reloads from disk. Edits made through returned items reach another
    /// instance only if SaveCatalog runs before that instance reads the file.
    /// </summary>
    public class PriceCatalog
    {
        /// <summary>
        /// Folder holding Partidas.json; it is set once in the constructor and shared by the loader
        /// and SaveCatalog.
        /// </summary>
        private readonly string _dataPath;
        /// <summary>
        /// Not readonly because the loader swaps in whole new lists. SearchItems and FindByCode
        /// hand out the same CatalogItem objects held here, so changing a returned item changes the
        /// catalog.
        /// </summary>
        private List<CatalogItem> _partidasBase;

        public PriceCatalog()
        {
            // The path is the per-user roaming application data folder plus fixed subfolders.
            _dataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Evvilin", "Suite", "Data");
            // CreateDirectory does nothing when the folder exists. It must run before loading,
            // because the fallback path ends by writing Partidas.json into this folder.
            Directory.CreateDirectory(_dataPath);
            
            _partidasBase = new List<CatalogItem>();
            // Loading runs inside the constructor, so read or parse errors from the local file
            // reach whoever calls new PriceCatalog().
            CargarBaseLocal();
        }

        /// <summary>
        /// Picks one source in order: local file, installed file, built-in list. Only the last two
        /// are price-adjusted and saved. A local file with items is used untouched, so a catalog
        /// saved by an earlier run is not adjusted again.
        /// </summary>
        private void CargarBaseLocal()
        {
            var archivo = Path.Combine(_dataPath, "Partidas.json");
            
            // Prioridad 1: Cargar archivo local editable si existe
            if (File.Exists(archivo))
            {
                var json = File.ReadAllText(archivo);
                // Empty text or a JSON null yields null here, which becomes an empty list. An
                // empty list, like a missing file, drops through to the other sources instead of
                // leaving the catalog blank.
                _partidasBase = JsonConvert.DeserializeObject<List<CatalogItem>>(json) ?? new List<CatalogItem>();
                if (_partidasBase.Count > 0) return;
            }
            
            // The pattern accepts only a non-null list with at least one item, so a null or empty
            // result from the installed file falls back to CrearBaseEmbebida.
            var embeddedPartidas = TryLoadEmbeddedBase();
            _partidasBase = embeddedPartidas is { Count: > 0 } ? embeddedPartidas : CrearBaseEmbebida();

            // Prices are replaced in place on the shared items before saving, so the file on disk
            // holds the adjusted values and not the raw ones.
            foreach (var partida in _partidasBase)
            {
                partida.PrecioUnitario = PriceSource.ApplyPeruFallback(partida.PrecioUnitario);
            }

            // Writing the chosen list here turns the next start into the local-file case. If the
            // write fails, the exception leaves the constructor.
            SaveCatalog();
        }

        /// <summary>
        /// Returns null instead of throwing. Blank text, or any exception while reading or parsing,
        /// ends in null, and exceptions are logged first.
        /// </summary>
        private static List<CatalogItem>? TryLoadEmbeddedBase()
        {
            try
            {
                var json = InstallFolders.ReadInstalledFile("Partidas.json");
                if (string.IsNullOrWhiteSpace(json))
                {
                    return null;
                }

                // Unless the text is an array, tries the wrapped shape first, an object whose
                // Partidas list carries the items; Version and FechaActualizacion are read but never used.
                var root = json.TrimStart().StartsWith("[") ? null : JsonConvert.DeserializeObject<CatalogFile>(json);
                if (root?.Partidas is { Count: > 0 })
                {
                    return root.Partidas;
                }

                // Otherwise reads the same text as a bare list. This may give null or an empty
                // list, and the caller treats both as no result.
                return JsonConvert.DeserializeObject<List<CatalogItem>>(json);
            }
            catch (System.Exception ex)
            {
                // Logs under a fixed source name with a message, a looked-up prefix joined to the
                // exception text, and the exception itself.
                Diagnostics2.ErrorLogger.LogException("Evvilin.PartidasCatalog", "No se pudo leer el recurso integrado de partidas.", string.Concat(StringTable.GetStringSlot3031(), ex.Message), ex);
                return null;
            }
        }

        /// <summary>
        /// Overwrites Partidas.json with the whole current list as indented JSON. Nothing is merged
        /// with what the file held, and I/O errors are not caught here.
        /// </summary>
        public void SaveCatalog()
        {
            var archivo = Path.Combine(_dataPath, "Partidas.json");
            var json = JsonConvert.SerializeObject(_partidasBase, Formatting.Indented);
            File.WriteAllText(archivo, json);
        }
        
        public List<CatalogItem> SearchItems(string texto)
        {
            // Null, empty or whitespace-only text returns every item in a new list. Callers can
            // reorder or remove entries without touching the catalog list, though the items
            // themselves are still shared.
            if (string.IsNullOrWhiteSpace(texto))
                return _partidasBase.ToList();

            // The query and the fields are both lower-cased with the current culture, so matching
            // ignores case. For example, "MURO" becomes "muro" and matches an item whose category
            // is "Muros".
            texto = texto.ToLower();
            // An item matches if its code, description or category contains the text anywhere;
            // results keep catalog order.
            return _partidasBase.Where(p => 
                p.Codigo.ToLower().Contains(texto) ||
                p.Descripcion.ToLower().Contains(texto) ||
                p.Categoria.ToLower().Contains(texto)
            ).ToList();
        }
        
        /// <summary>
        /// The comparison is exact and case-sensitive. With duplicate codes the first in list order
        /// wins, and an unknown or null code gives null.
        /// </summary>
        public CatalogItem? FindByCode(string codigo)
        {
            return _partidasBase.FirstOrDefault(p => p.Codigo == codigo);
        }
        
        /// <summary>
        /// A hard-coded list of 46 items, used only when neither the local nor the installed file
        /// yields items. Texts come from StringTable lookups, and prices are raw until the loader
        /// applies ApplyPeruFallback. Each call builds fresh objects, so no items are shared
        /// between catalogs.
        /// </summary>
        private List<CatalogItem> CrearBaseEmbebida()
        {
            return new List<CatalogItem>
            {
                new CatalogItem { Codigo = StringTable.GetCachedString1061(), Descripcion = StringTable.GetStringSlot3032(), Unidad = StringTable.GetCachedString834(), PrecioUnitario = 85.00m, Categoria = StringTable.GetStringSlot3033(), Rendimiento = 8.0m },
                new CatalogItem { Codigo = StringTable.GetCachedString1060(), Descripcion = StringTable.GetStringSlot3034(), Unidad = StringTable.GetCachedString834(), PrecioUnitario = 95.00m, Categoria = StringTable.GetStringSlot3033(), Rendimiento = 6.0m },
                new CatalogItem { Codigo = StringTable.GetCachedString1063(), Descripcion = StringTable.GetStringSlot3035(), Unidad = StringTable.GetCachedString1102(), PrecioUnitario = 1200.00m, Categoria = StringTable.GetStringSlot3033(), Rendimiento = 1.0m },
                new CatalogItem { Codigo = StringTable.GetCachedString1065(), Descripcion = StringTable.GetStringSlot3036(), Unidad = StringTable.GetCachedString836(), PrecioUnitario = 38.00m, Categoria = StringTable.GetStringSlot3037(), Rendimiento = 3.5m },
                new CatalogItem { Codigo = StringTable.GetCachedString1168(), Descripcion = StringTable.GetStringSlot3038(), Unidad = StringTable.GetCachedString836(), PrecioUnitario = 18.00m, Categoria = StringTable.GetStringSlot3037(), Rendimiento = 120.0m },
                new CatalogItem { Codigo = StringTable.GetCachedString1170(), Descripcion = StringTable.GetString1384(), Unidad = StringTable.GetCachedString836(), PrecioUnitario = 25.00m, Categoria = StringTable.GetStringSlot3037(), Rendimiento = 15.0m },
                new CatalogItem { Codigo = StringTable.GetCachedString1173(), Descripcion = StringTable.GetStringSlot3039(), Unidad = StringTable.GetCachedString836(), PrecioUnitario = 32.00m, Categoria = StringTable.GetStringSlot3037(), Rendimiento = 80.0m },
                new CatalogItem { Codigo = StringTable.GetStringSlot3040(), Descripcion = StringTable.GetStringSlot3041(), Unidad = StringTable.GetCachedString834(), PrecioUnitario = 8.50m, Categoria = StringTable.GetStringSlot3037(), Rendimiento = 120.0m },
                new CatalogItem { Codigo = StringTable.GetCachedString1176(), Descripcion = StringTable.GetCachedString1177(), Unidad = StringTable.GetCachedString836(), PrecioUnitario = 28.00m, Categoria = StringTable.GetStringSlot3037(), Rendimiento = 12.0m },
                new CatalogItem { Codigo = StringTable.GetCachedString1178(), Descripcion = StringTable.GetCachedString1179(), Unidad = StringTable.GetCachedString836(), PrecioUnitario = 85.00m, Categoria = StringTable.GetStringSlot3037(), Rendimiento = 30.0m },
                new CatalogItem { Codigo = StringTable.GetCachedString1181(), Descripcion = StringTable.GetCachedString1182(), Unidad = StringTable.GetCachedString836(), PrecioUnitario = 55.00m, Categoria = StringTable.GetStringSlot3037(), Rendimiento = 15.0m },
                new CatalogItem { Codigo = StringTable.GetString2596(), Descripcion = StringTable.GetStringSlot3042(), Unidad = StringTable.GetCachedString834(), PrecioUnitario = 32.00m, Categoria = StringTable.GetStringSlot3043(), Rendimiento = 80.0m },
                new CatalogItem { Codigo = StringTable.GetString2634(), Descripcion = StringTable.GetStringSlot3044(), Unidad = StringTable.GetCachedString836(), PrecioUnitario = 185.00m, Categoria = StringTable.GetStringSlot3043(), Rendimiento = 25.0m },
                new CatalogItem { Codigo = StringTable.GetStringSlot3045(), Descripcion = StringTable.GetStringSlot3046(), Unidad = StringTable.GetCachedString836(), PrecioUnitario = 245.00m, Categoria = StringTable.GetStringSlot3043(), Rendimiento = 12.0m },
                new CatalogItem { Codigo = StringTable.GetStringSlot3047(), Descripcion = StringTable.GetStringSlot3048(), Unidad = StringTable.GetCachedString834(), PrecioUnitario = 35.00m, Categoria = StringTable.GetStringSlot3043(), Rendimiento = 100.0m },
                new CatalogItem { Codigo = StringTable.GetString2620(), Descripcion = StringTable.GetStringSlot3049(), Unidad = StringTable.GetCachedString836(), PrecioUnitario = 380.00m, Categoria = StringTable.GetString1407(), Rendimiento = 20.0m },
                new CatalogItem { Codigo = StringTable.GetStringSlot2776(), Descripcion = StringTable.GetStringSlot3050(), Unidad = StringTable.GetCachedString836(), PrecioUnitario = 450.00m, Categoria = StringTable.GetString1407(), Rendimiento = 12.0m },
                new CatalogItem { Codigo = StringTable.GetStringSlot2777(), Descripcion = StringTable.GetStringSlot3051(), Unidad = StringTable.GetCachedString836(), PrecioUnitario = 420.00m, Categoria = StringTable.GetString1407(), Rendimiento = 18.0m },
                new CatalogItem { Codigo = StringTable.GetStringSlot3052(), Descripcion = StringTable.GetStringSlot3053(), Unidad = StringTable.GetCachedString836(), PrecioUnitario = 380.00m, Categoria = StringTable.GetString1407(), Rendimiento = 25.0m },
                new CatalogItem { Codigo = StringTable.GetStringSlot3054(), Descripcion = StringTable.GetStringSlot3055(), Unidad = StringTable.GetCachedString836(), PrecioUnitario = 420.00m, Categoria = StringTable.GetString1407(), Rendimiento = 10.0m },
                new CatalogItem { Codigo = StringTable.GetString2622(), Descripcion = StringTable.GetStringSlot3056(), Unidad = StringTable.GetCachedString834(), PrecioUnitario = 45.00m, Categoria = StringTable.GetStringSlot3057(), Rendimiento = 14.0m },
                new CatalogItem { Codigo = StringTable.GetStringSlot3058(), Descripcion = StringTable.GetStringSlot3059(), Unidad = StringTable.GetCachedString834(), PrecioUnitario = 65.00m, Categoria = StringTable.GetStringSlot3057(), Rendimiento = 10.0m },
                new CatalogItem { Codigo = StringTable.GetStringSlot3060(), Descripcion = StringTable.GetStringSlot3061(), Unidad = StringTable.GetCachedString834(), PrecioUnitario = 55.00m, Categoria = StringTable.GetStringSlot3057(), Rendimiento = 12.0m },
                new CatalogItem { Codigo = StringTable.GetStringSlot3062(), Descripcion = StringTable.GetStringSlot3063(), Unidad = StringTable.GetCachedString834(), PrecioUnitario = 45.00m, Categoria = StringTable.GetStringSlot3057(), Rendimiento = 15.0m },
                new CatalogItem { Codigo = StringTable.GetStringSlot3064(), Descripcion = StringTable.GetStringSlot3065(), Unidad = StringTable.GetCachedString834(), PrecioUnitario = 75.00m, Categoria = StringTable.GetStringSlot3057(), Rendimiento = 8.0m },
                new CatalogItem { Codigo = StringTable.GetString2600(), Descripcion = StringTable.GetStringSlot3066(), Unidad = StringTable.GetCachedString844(), PrecioUnitario = 5.20m, Categoria = StringTable.GetStringSlot2827(), Rendimiento = 250.0m },
                new CatalogItem { Codigo = StringTable.GetStringSlot3067(), Descripcion = StringTable.GetStringSlot3068(), Unidad = StringTable.GetCachedString844(), PrecioUnitario = 5.50m, Categoria = StringTable.GetStringSlot2827(), Rendimiento = 220.0m },
                new CatalogItem { Codigo = StringTable.GetStringSlot3069(), Descripcion = StringTable.GetStringSlot3070(), Unidad = StringTable.GetCachedString844(), PrecioUnitario = 5.50m, Categoria = StringTable.GetStringSlot2827(), Rendimiento = 230.0m },
                new CatalogItem { Codigo = StringTable.GetStringSlot3071(), Descripcion = StringTable.GetStringSlot3072(), Unidad = StringTable.GetCachedString844(), PrecioUnitario = 5.30m, Categoria = StringTable.GetStringSlot2827(), Rendimiento = 260.0m },
                new CatalogItem { Codigo = StringTable.GetCachedString1066(), Descripcion = StringTable.GetStringSlot3073(), Unidad = StringTable.GetCachedString834(), PrecioUnitario = 72.00m, Categoria = StringTable.GetString1342(), Rendimiento = 9.5m },
                new CatalogItem { Codigo = StringTable.GetStringSlot3074(), Descripcion = StringTable.GetStringSlot3075(), Unidad = StringTable.GetCachedString834(), PrecioUnitario = 95.00m, Categoria = StringTable.GetString1342(), Rendimiento = 7.0m },
                new CatalogItem { Codigo = StringTable.GetString2624(), Descripcion = StringTable.GetStringSlot3076(), Unidad = StringTable.GetCachedString834(), PrecioUnitario = 28.00m, Categoria = StringTable.GetStringSlot3077(), Rendimiento = 16.0m },
                new CatalogItem { Codigo = StringTable.GetStringSlot3078(), Descripcion = StringTable.GetStringSlot3079(), Unidad = StringTable.GetCachedString834(), PrecioUnitario = 32.00m, Categoria = StringTable.GetStringSlot3077(), Rendimiento = 12.0m },
                new CatalogItem { Codigo = StringTable.GetStringSlot3080(), Descripcion = StringTable.GetStringSlot3081(), Unidad = StringTable.GetCachedString834(), PrecioUnitario = 35.00m, Categoria = StringTable.GetStringSlot3077(), Rendimiento = 10.0m },
                new CatalogItem { Codigo = StringTable.GetStringSlot3082(), Descripcion = StringTable.GetStringSlot3083(), Unidad = StringTable.GetCachedString834(), PrecioUnitario = 38.00m, Categoria = StringTable.GetStringSlot3077(), Rendimiento = 8.0m },
                new CatalogItem { Codigo = StringTable.GetStringSlot3084(), Descripcion = StringTable.GetStringSlot3085(), Unidad = StringTable.GetCachedString868(), PrecioUnitario = 18.00m, Categoria = StringTable.GetStringSlot3077(), Rendimiento = 18.0m },
                new CatalogItem { Codigo = StringTable.GetStringSlot3086(), Descripcion = StringTable.GetStringSlot3087(), Unidad = StringTable.GetCachedString834(), PrecioUnitario = 32.00m, Categoria = StringTable.GetStringSlot3088(), Rendimiento = 60.0m },
                new CatalogItem { Codigo = StringTable.GetStringSlot3089(), Descripcion = StringTable.GetStringSlot3090(), Unidad = StringTable.GetCachedString834(), PrecioUnitario = 42.00m, Categoria = StringTable.GetStringSlot3088(), Rendimiento = 35.0m },
                new CatalogItem { Codigo = StringTable.GetStringSlot3091(), Descripcion = StringTable.GetStringSlot3092(), Unidad = StringTable.GetCachedString834(), PrecioUnitario = 75.00m, Categoria = StringTable.GetStringSlot3088(), Rendimiento = 12.0m },
                new CatalogItem { Codigo = StringTable.GetStringSlot3093(), Descripcion = StringTable.GetStringSlot3094(), Unidad = StringTable.GetCachedString834(), PrecioUnitario = 95.00m, Categoria = StringTable.GetStringSlot3088(), Rendimiento = 10.0m },
                new CatalogItem { Codigo = StringTable.GetString2626(), Descripcion = StringTable.GetStringSlot3095(), Unidad = StringTable.GetCachedString1102(), PrecioUnitario = 650.00m, Categoria = StringTable.GetString1349(), Rendimiento = 2.0m },
                new CatalogItem { Codigo = StringTable.GetString2628(), Descripcion = StringTable.GetStringSlot3096(), Unidad = StringTable.GetCachedString1102(), PrecioUnitario = 380.00m, Categoria = StringTable.GetString1349(), Rendimiento = 3.0m },
                new CatalogItem { Codigo = StringTable.GetStringSlot3097(), Descripcion = StringTable.GetStringSlot3098(), Unidad = StringTable.GetCachedString834(), PrecioUnitario = 180.00m, Categoria = StringTable.GetString1349(), Rendimiento = 4.0m },
                new CatalogItem { Codigo = StringTable.GetString2605(), Descripcion = StringTable.GetStringSlot3099(), Unidad = StringTable.GetCachedString834(), PrecioUnitario = 12.00m, Categoria = StringTable.GetString1419(), Rendimiento = 40.0m },
                new CatalogItem { Codigo = StringTable.GetStringSlot3100(), Descripcion = StringTable.GetStringSlot3101(), Unidad = StringTable.GetCachedString834(), PrecioUnitario = 14.00m, Categoria = StringTable.GetString1419(), Rendimiento = 35.0m },
                new CatalogItem { Codigo = StringTable.GetStringSlot3102(), Descripcion = StringTable.GetStringSlot3103(), Unidad = StringTable.GetCachedString834(), PrecioUnitario = 15.00m, Categoria = StringTable.GetString1419(), Rendimiento = 30.0m },
            };
        }
        
        /// <summary>
        /// Wrapped file shape, read only for the installed catalog. The local file is always read
        /// as a bare list, and SaveCatalog always writes a bare list.
        /// </summary>
        private sealed class CatalogFile
        {
            public string Version { get; set; } = string.Empty;
            public string FechaActualizacion { get; set; } = string.Empty;
            /// <summary>
            /// Starts as an empty list, so JSON without Partidas gives a count of 0 and fails the
            /// check in TryLoadEmbeddedBase instead of giving null.
            /// </summary>
            public List<CatalogItem> Partidas { get; set; } = new();
        }
    }
}
