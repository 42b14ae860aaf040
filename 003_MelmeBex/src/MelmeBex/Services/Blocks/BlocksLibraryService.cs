/*
 * Builds the catalog the add-in shows by merging families from a local or network folder with
 * those of an online catalog, and marks each item with its origin. Local categories come from a
 * folder index or a fresh scan, and cloud categories come from the cached catalog. GetFamilies
 * dispatches on a source string: virtual prefixes select all families, favourites, history or one
 * cloud category, and any other string is read as a folder path. Stored favourite and history keys
 * are resolved back into current items. Cloud items point at their cache path, and
 * DescargarFamilia and EnsureThumbnail fill that cache on demand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelmeBex.Models.Blocks;

namespace MelmeBex.Services.Blocks
{
    /// <summary>
    /// Fuente de datos del catálogo: híbrida. Combina las ubicaciones de
    /// SERVIDOR/compartida (disco local o red) con las familias de la NUBE,
    /// con marca de origen en cada elemento.
    /// </summary>
    public static class BlocksLibraryService
    {
        /// <summary>Prefijo de ruta virtual para categorías de la nube.</summary>
        public const string CloudFolderPrefix = "cloud://";

        /// <summary>Fuente virtual: todas las familias (locales + nube).</summary>
        public const string AllSource = "all://";

        /// <summary>Fuente virtual: favoritos.</summary>
        public const string FavoritesSource = "fav://";

        /// <summary>Fuente virtual: historial de uso.</summary>
        public const string HistorySource = "hist://";

        /// <summary>
        /// Prefix of stored favourite and history keys for cloud families. PorClaves strips it and
        /// looks up the rest as a catalog family id.
        /// </summary>
        private const string CloudKeyPrefix = "cloud:";

        /// <summary>Categorías de la nube (si el catálogo está activo).</summary>
        public static List<BlocksCategoryItem> GetCategoriesNube()
        {
            var categorias = new List<BlocksCategoryItem>();
            var settings = BlocksSettingsStore.Load();

            // If the cloud catalog is off or has no URL, the result is an empty list rather than
            // an error. Errors while reading the catalog are caught inside AnadirNube.
            if (settings.EnableCloudCatalog && !string.IsNullOrWhiteSpace(settings.CatalogUrl))
            {
                AnadirNube(categorias, settings);
            }

            // Sorted by name with the default string comparison, so cloud categories appear
            // alphabetically whatever their order in the catalog.
            return categorias.OrderBy(c => c.Name).ToList();
        }

        /// <summary>Categorías de una ubicación local o de red.</summary>
        public static List<BlocksCategoryItem> GetCategoriesLocales(string root)
        {
            var categorias = new List<BlocksCategoryItem>();

            // A blank or missing root yields an empty list, so an unconfigured library shows no
            // local categories instead of throwing.
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
                return categorias;

            // Si la ubicación tiene índice, no se recorre el sistema de archivos.
            var indexadas = BlocksLocalIndex.Leer(root);
            // Leer returns null when the location has no index, and only then is Construir asked
            // to build categories from the folder.
            if (indexadas is not null)
            {
                categorias.AddRange(indexadas);
            }
            else
            {
                categorias.AddRange(BlocksLocalIndex.Construir(root));
            }
            return categorias.OrderBy(c => c.Name).ToList();
        }

        /// <summary>Indica si la ubicación ya dispone de índice local.</summary>
        public static bool HayIndiceLocal(string root) => BlocksLocalIndex.Leer(root) is not null;

        /// <summary>
        /// Compatibilidad: todas las categorías (locales + nube).
        /// </summary>
        public static List<BlocksCategoryItem> GetCategories(string root)
        {
            // Each group is already sorted by name, but the combined list is not re-sorted, so all
            // cloud categories follow the local ones.
            var todas = new List<BlocksCategoryItem>();
            todas.AddRange(GetCategoriesLocales(root));
            todas.AddRange(GetCategoriesNube());
            return todas.ToList();
        }

        private static void AnadirNube(List<BlocksCategoryItem> list, BlocksSettings settings)
        {
            try
            {
                var catalog = BlocksCloudService.LoadCatalog(settings.CatalogUrl, forceRefresh: false);
                if (catalog?.Categories == null) return;

                foreach (var cat in catalog.Categories)
                {
                    if (cat == null || cat.Families == null || cat.Families.Count == 0)
                        continue;

                    // A category with no icon in the catalog gets one from PickIcon, based on its
                    // name. A category whose families are all incompatible with the running Revit
                    // version is added here with a count of 0 and removed just below.
                    list.Add(new BlocksCategoryItem
                    {
                        Name = cat.Name,
                        FolderPath = CloudFolderPrefix + cat.Id,
                        // Solo cuenta lo compatible con la sesión → consistente
                        // con lo que muestran los chips y evita "0 familias".
                        FamilyCount = cat.Families.Count(EsCompatible),
                        Icon = string.IsNullOrWhiteSpace(cat.Icon)
                            ? PickIcon(cat.Name)
                            : cat.Icon,
                        IsCloud = true,
                        CloudCategoryId = cat.Id
                    });
                }

                // No mostrar categorías de la nube sin ninguna familia compatible.
                list.RemoveAll(c => c.IsCloud && c.FamilyCount == 0);
            }
            catch (Exception ex)
            {
                // A failure only costs the cloud categories: the list keeps whatever was added
                // before the error, and the local categories in GetCategories are untouched.
                BlocksLog.Warn($"Categorías de la nube no disponibles: {ex.Message}");
            }
        }

        /// <summary>
        /// Obtiene todas las familias visibles según la fuente: ruta local, categoría de la nube, todas, historial o favoritos.
        /// </summary>
        public static List<BlocksFamilyItem> GetFamilies(string source, string? searchTerm = null, bool recursive = true)
        {
            // The term is trimmed and lower-cased once here, and every matcher lower-cases the
            // text it compares, so search ignores case. A blank term becomes null, meaning no
            // filter. Example: "  Silla " becomes "silla" and matches a file named
            // Silla_Oficina.rfa.
            var term = string.IsNullOrWhiteSpace(searchTerm) ? null : searchTerm!.Trim().ToLowerInvariant();
            var settings = BlocksSettingsStore.Load();

            List<BlocksFamilyItem> resultado;
            if (source == FavoritesSource)
            {
                resultado = PorClaves(settings.Favorites, term);
            }
            else if (source == HistorySource)
            {
                resultado = PorClaves(settings.History, term);
            }
            else if (source == AllSource)
            {
                // The all view always scans the configured library root recursively, ignoring the
                // recursive argument. It then merges in every compatible cloud family and sorts
                // the combined list by name again.
                resultado = Locales(settings.LibraryRoot, term, recursive: true)
                    .Concat(DeLaNube(null, term))
                    .OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
            }
            else if (!string.IsNullOrWhiteSpace(source) && source.StartsWith(CloudFolderPrefix))
            {
                var catId = source.Substring(CloudFolderPrefix.Length);
                resultado = DeLaNube(catId, term);
            }
            else
            {
                // Any other string, including a folder that does not exist, goes to Locales, which
                // returns an empty list for a missing directory.
                resultado = Locales(source, term, recursive);
            }

            // Marcar estado de favorito por la clave estable (sirve igual en
            // local, nube y vistas virtuales).
            var favs = new HashSet<string>(settings.Favorites, StringComparer.OrdinalIgnoreCase);
            // The set ignores case, so a stored key that differs from ClaveFavorito only in letter
            // case still marks the item.
            foreach (var f in resultado) f.IsFavorite = favs.Contains(f.ClaveFavorito);

            return resultado;
        }

        /// <summary>Familias desde una carpeta local o de red (SERVIDOR).</summary>
        private static List<BlocksFamilyItem> Locales(string folder, string? term, bool recursive)
        {
            var list = new List<BlocksFamilyItem>();

            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                return list;

            try
            {
                var option = recursive
                    ? SearchOption.AllDirectories
                    : SearchOption.TopDirectoryOnly;

                // Files are streamed, so an access error part way through stops the scan. The
                // catch then keeps the items already found and logs the folder.
                foreach (var file in Directory.EnumerateFiles(folder, "*.rfa", option))
                {
                    // Only the file name without its extension is searched, never the folder path.
                    if (term is not null &&
                        !Path.GetFileNameWithoutExtension(file).ToLowerInvariant().Contains(term))
                        continue;

                    // CategoryName is the file's immediate folder, e.g. Lib\Sillas\Silla.rfa gives
                    // Sillas. Local files are on disk, so they always count as downloaded.
                    list.Add(new BlocksFamilyItem
                    {
                        Name = Path.GetFileNameWithoutExtension(file),
                        FilePath = file,
                        CategoryName = Path.GetFileName(Path.GetDirectoryName(file)) ?? "",
                        IsCloud = false,
                        IsDownloaded = true
                    });
                }
            }
            catch (Exception ex)
            {
                BlocksLog.Warn($"No se pudo leer la carpeta {folder}: {ex.Message}");
            }

            return list.OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Builds an item of the same shape as those in Locales. PorClaves uses it for stored keys
        /// that are plain file paths.
        /// </summary>
        private static BlocksFamilyItem ItemLocal(string path) => new BlocksFamilyItem
        {
            Name = Path.GetFileNameWithoutExtension(path),
            FilePath = path,
            CategoryName = Path.GetFileName(Path.GetDirectoryName(path)) ?? "",
            IsCloud = false,
            IsDownloaded = true
        };

        /// <summary>Familias de la nube, opcionalmente de una categoría concreta.</summary>
        private static List<BlocksFamilyItem> DeLaNube(string? categoryId, string? term)
        {
            var list = new List<BlocksFamilyItem>();
            var settings = BlocksSettingsStore.Load();
            // With the cloud catalog disabled the result is empty, so the all view shows local
            // families only.
            if (!settings.EnableCloudCatalog)
                return list;

            var catalog = BlocksCloudService.LoadCatalog(settings.CatalogUrl, forceRefresh: false);
            if (catalog?.Categories == null)
                return list;

            foreach (var cat in catalog.Categories)
            {
                if (cat?.Families == null) continue;
                // A null category id means every category; otherwise only the category whose id
                // matches, ignoring case, is read.
                if (categoryId != null &&
                    !string.Equals(cat.Id, categoryId, StringComparison.OrdinalIgnoreCase))
                    continue;

                foreach (var fam in cat.Families)
                {
                    if (fam == null) continue;
                    // Compatibility is checked before the search term, so an incompatible family
                    // never appears even when it matches the search.
                    if (!EsCompatible(fam)) continue;
                    if (term != null && !MatchesTerm(fam, term)) continue;

                    // Each item carries its category's display name, not the category id.
                    list.Add(ItemNube(fam, cat.Name));
                }
            }

            return list
                .OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// La familia debe servir para la versión de Revit ACTIVA (min/max).
        /// RevitVersion 0 = desconocida → no filtra.
        /// </summary>
        private static bool EsCompatible(BlocksCatalogFamily fam)
        {
            // Both bounds are inclusive. Example: with rv 5, a family with min 3 and max 5 passes,
            // and one with max 4 fails. A null family is never compatible.
            int rv = BlocksContext.RevitVersion;
            return fam is not null
                   && (rv <= 0 || (rv >= fam.RevitMin && rv <= fam.RevitMax));
        }

        private static BlocksFamilyItem ItemNube(BlocksCatalogFamily fam, string categoria)
        {
            // FilePath is the cache location from FamilyPath, where a download will land.
            // IsDownloaded reflects whether that file exists at the moment the item is built, so a
            // later download is seen only on a fresh item or through DescargarFamilia.
            var path = BlocksCacheManager.FamilyPath(fam.Id, fam.FileName);
            return new BlocksFamilyItem
            {
                Name = fam.Name,
                FilePath = path,                        // destino de descarga
                CategoryName = categoria,
                IsCloud = true,
                // Solo si el archivo está realmente en caché.
                IsDownloaded = File.Exists(path),
                CloudFamilyId = fam.Id,
                DownloadUrl = fam.Url,
                ThumbUrl = fam.ThumbUrl,
                Sha256 = fam.Sha256
            };
        }

        /// <summary>
        /// Resuelve claves de favoritos/uso a familias vigentes. Las entradas
        /// huérfanas (ruta movida o familia desaparecida del catálogo) se omiten.
        /// </summary>
        private static List<BlocksFamilyItem> PorClaves(IEnumerable<string> claves, string? term)
        {
            // Keys are resolved in their stored order, so history keeps its ordering. The catalog
            // is loaded and indexed at most once per call, and only when a cloud key or a cache
            // path is met.
            var lista = new List<BlocksFamilyItem>();
            Dictionary<string, (BlocksCatalogFamily fam, string categoria)>? porId = null;
            Dictionary<string, (BlocksCatalogFamily fam, string categoria)>? porRuta = null;

            // Holds the ClaveFavorito of items already added, so two stored keys that resolve to
            // the same key yield one entry; the first one keeps its position.
            var vistas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var clave in claves ?? Enumerable.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(clave)) continue;

                BlocksFamilyItem? item = null;
                // Keys are tried in order: the cloud prefix, then a path inside the families
                // cache, then any file that exists. Anything else, such as a moved file, resolves
                // to nothing and is dropped.
                if (clave.StartsWith(CloudKeyPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    IndexarCatalogo();
                    // The null-forgiving operator relies on IndexarCatalogo creating both
                    // dictionaries even when the cloud catalog is disabled. In that case the
                    // lookups simply miss.
                    if (porId!.TryGetValue(clave.Substring(CloudKeyPrefix.Length),
                            out var par))
                        item = ItemNube(par.fam, par.categoria);
                }
                else if (EnCache(clave))
                {
                    // Una ruta dentro del caché de familias se reconoce como
                    // nube, no como copia local, y se resuelve con el catálogo.
                    IndexarCatalogo();
                    if (porRuta!.TryGetValue(clave, out var par))
                        item = ItemNube(par.fam, par.categoria);
                }
                else if (File.Exists(clave))
                {
                    item = ItemLocal(clave);
                }

                // A key that resolves to nothing, or to an item already seen, is skipped before
                // the search term is applied.
                if (item is null || !vistas.Add(item.ClaveFavorito)) continue;
                if (term != null && !item.Name.ToLowerInvariant().Contains(term)) continue;
                lista.Add(item);
            }
            return lista;

            // Builds both lookups lazily; the early return on porId keeps it to one catalog load
            // per call. A later family with a repeated id overwrites an earlier one. Each family
            // is also keyed by its cache path, so path-style keys can be matched back to the
            // catalog.
            void IndexarCatalogo()
            {
                if (porId is not null) return;
                porId = new Dictionary<string, (BlocksCatalogFamily, string)>(StringComparer.OrdinalIgnoreCase);
                porRuta = new Dictionary<string, (BlocksCatalogFamily, string)>(StringComparer.OrdinalIgnoreCase);
                var settings = BlocksSettingsStore.Load();
                if (!settings.EnableCloudCatalog) return;
                var catalogo = BlocksCloudService.LoadCatalog(settings.CatalogUrl, forceRefresh: false);
                foreach (var cat in catalogo?.Categories ?? new List<BlocksCatalogCategory>())
                    foreach (var fam in cat?.Families ?? new List<BlocksCatalogFamily>())
                    {
                        // Families without an id are skipped because both dictionary keys are
                        // derived from it.
                        if (fam is null || string.IsNullOrWhiteSpace(fam.Id)) continue;
                        porId[fam.Id] = (fam, cat!.Name);
                        porRuta[BlocksCacheManager.FamilyPath(fam.Id, fam.FileName)] = (fam, cat!.Name);
                    }
            }
        }

        /// <summary>¿La ruta está dentro del caché interno de familias?</summary>
        private static bool EnCache(string ruta)
        {
            // Compares only the file's immediate folder with the cache folder, after making the
            // path absolute and trimming a trailing backslash, so a file in a subfolder of the
            // cache does not count. A path that GetFullPath rejects gives false.
            try
            {
                var dir = Path.GetDirectoryName(Path.GetFullPath(ruta))?.TrimEnd('\\');
                return string.Equals(dir,
                    BlocksCacheManager.FamiliesDir.TrimEnd('\\'),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Tests the term against the name, the file name and each tag, treating null values as
        /// empty. The term is expected to be lower-cased already, as GetFamilies does.
        /// </summary>
        private static bool MatchesTerm(BlocksCatalogFamily fam, string term)
        {
            if ((fam.Name ?? "").ToLowerInvariant().Contains(term)) return true;
            if ((fam.FileName ?? "").ToLowerInvariant().Contains(term)) return true;
            if (fam.Tags != null)
                foreach (var t in fam.Tags)
                    if ((t ?? "").ToLowerInvariant().Contains(term)) return true;
            return false;
        }

        /// <summary>
        /// Garantiza el archivo local de una familia de la nube mediante su
        /// descarga. Devuelve la ruta local lista para cargar.
        /// </summary>
        public static string DescargarFamilia(
            BlocksFamilyItem fam,
            IProgress<double>? progress = null,
            System.Threading.CancellationToken ct = default)
        {
            if (fam is null) throw new ArgumentNullException(nameof(fam));
            // Local items return their existing path, with no catalog load and no download.
            if (!fam.IsCloud) return fam.FilePath;

            // Buscar la familia en el catálogo; si no está, reconstruirla desde el item.
            var catalog = BlocksCloudService.LoadCatalog(
                BlocksSettingsStore.Load().CatalogUrl, forceRefresh: false);
            // The id is compared ignoring case. When the entry is rebuilt from the item, the file
            // name comes from FilePath, or from Name plus .rfa when FilePath is blank.
            var catFam = catalog?.Categories?
                .SelectMany(c => c?.Families ?? new List<BlocksCatalogFamily>())
                .FirstOrDefault(f => f != null &&
                    string.Equals(f.Id, fam.CloudFamilyId, StringComparison.OrdinalIgnoreCase))
                ?? new BlocksCatalogFamily
                {
                    Id = fam.CloudFamilyId,
                    Name = fam.Name,
                    FileName = Path.GetFileName(string.IsNullOrWhiteSpace(fam.FilePath)
                        ? fam.Name + ".rfa" : fam.FilePath),
                    Url = fam.DownloadUrl,
                    Sha256 = fam.Sha256
                };

            // Progress and cancellation are passed straight through to the download.
            var ruta = BlocksCloudService.DownloadFamily(
                catFam, catalog?.BaseUrl, progress, ct);

            // An empty result or a missing file becomes an exception carrying the family name, so
            // callers never receive a path that is not on disk.
            if (string.IsNullOrWhiteSpace(ruta) || !File.Exists(ruta))
                throw new InvalidOperationException(fam.Name);

            // The item is updated in place, so the same object shown in the list reports itself as
            // downloaded from then on.
            fam.FilePath = ruta;
            fam.IsDownloaded = true;
            return ruta;
        }

        /// <summary>
        /// Miniatura de la familia (ruta local cacheada) o null si no está
        /// disponible. Locales: se extrae del rfa. Nube: del rfa ya descargado,
        /// luego la miniatura publicada en el catálogo y por último la
        /// extracción desde el rfa remoto.
        /// </summary>
        public static string? EnsureThumbnail(BlocksFamilyItem fam)
        {
            if (fam is null) return null;
            try
            {
                var settings = BlocksSettingsStore.Load();

                // Familias locales: extraer del rfa si la opción está activa.
                if (!fam.IsCloud)
                {
                    // For local families no catalog lookup is made; with real thumbnails turned
                    // off they get no image.
                    return settings.EnableRealThumbnails
                        ? RfaThumbnailExtractor.ExtractToCache(fam.FilePath)
                        : null;
                }

                // Nube: 1) si el rfa ya está descargado, extraer desde él.
                if (fam.IsDownloaded && File.Exists(fam.FilePath) && settings.EnableRealThumbnails)
                {
                    // If extraction gives a blank result, the method falls through to the
                    // published thumbnail.
                    var quick = RfaThumbnailExtractor.ExtractToCache(fam.FilePath);
                    if (!string.IsNullOrWhiteSpace(quick)) return quick;
                }

                // 2) Miniatura publicada en el catálogo (archivo aparte, no dentro del rfa).
                if (!string.IsNullOrWhiteSpace(fam.ThumbUrl))
                {
                    var catalog = BlocksCloudService.LoadCatalog(settings.CatalogUrl, forceRefresh: false);
                    // The catalog entry and its base URL are what DownloadThumb takes, so the
                    // item's own ThumbUrl is only used as a check that a thumbnail exists.
                    var catFam = catalog?.Categories?
                        .Where(c => c?.Families != null)
                        .SelectMany(c => c.Families)
                        .FirstOrDefault(f => f?.Id == fam.CloudFamilyId);
                    if (catalog != null && catFam != null)
                    {
                        var thumb = BlocksCloudService.DownloadThumb(catFam, catalog.BaseUrl);
                        if (!string.IsNullOrWhiteSpace(thumb)) return thumb;
                    }
                }

                // 3) Último recurso: extraer desde el rfa remoto.
                //    Solo si la opción está activa.
                if (settings.EnableRealThumbnails)
                    return BlocksCloudService.ExtractRemoteRfaThumb(
                        fam.DownloadUrl, fam.CloudFamilyId);
            }
            catch (Exception ex)
            {
                // Any failure in the three steps is logged and reported as null, so a missing
                // thumbnail leaves the family listed without an image.
                BlocksLog.Warn($"Miniatura no disponible {fam.Name}: {ex.Message}");
            }

            return null;
        }


        /// <summary>Icono (Segoe MDL2) sugerido en función del nombre de la carpeta.</summary>
        internal static string PickIcon(string folderName)
        {
            // Rules are tested in order and the first match wins, so a name with both a furniture
            // and a kitchen word gets the furniture icon. Substrings cover Spanish and English
            // roots, so both muebles and Furniture match.
            var n = (folderName ?? "").ToLowerInvariant();

            if (n.Contains("mobilia") || n.Contains("muebl") || n.Contains("furnit")) return "\uE7C3"; // Gift
            if (n.Contains("decora")) return "\uE790";                      // Picture
            if (n.Contains("electro") || n.Contains("appli")) return "\uE7F1"; // PowerButton
            if (n.Contains("ilumi") || n.Contains("luz") || n.Contains("light") || n.Contains("lamp")) return "\uE793"; // Lightbulb
            if (n.Contains("baño") || n.Contains("bath") || n.Contains("sanit") || n.Contains("lavabo")) return "\uE701"; // Toilet
            if (n.Contains("cocina") || n.Contains("kitchen")) return "\uE7E8";  // Food
            if (n.Contains("puerta") || n.Contains("door")) return "\uE779";     // Door
            if (n.Contains("ventana") || n.Contains("window")) return "\uE737";  // Window
            if (n.Contains("plant") || n.Contains("veget")) return "\uE7E9";     // Plant

            if (n.Contains("estruct") || n.Contains("struct")) return "\uE839"; // Construction

            return "\uE8B7"; // Folder genérico
        }
    }
}
