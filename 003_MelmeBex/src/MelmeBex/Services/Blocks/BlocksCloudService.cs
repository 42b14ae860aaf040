/*
 * Reads the online block catalog and fills the local cache from it. LoadCatalog downloads the
 * catalog JSON (or reuses the copy in BlocksCacheManager.CatalogFile unless forceRefresh), keeping
 * the last good copy when the download fails. Family files and thumbnails are fetched from their
 * URL, resolved against the catalog's base URL when relative, into BlocksCacheManager's folders.
 * An encrypted family (Enc) needs a key the add-in does not hold, so it is refused; a family whose
 * file does not match its published SHA-256 is discarded. IsCatalogReachableAsync tells whether the
 * catalog downloads now.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using MelmeBex.Models.Blocks;
using Newtonsoft.Json;

namespace MelmeBex.Services.Blocks
{
    public static class BlocksCloudService
    {
        /// <summary>
        /// Gives the cached catalog first unless forceRefresh, then tries the network; it returns
        /// null only when neither source yields a readable catalog.
        /// </summary>
        public static BlocksCatalog? LoadCatalog(string catalogUrl, bool forceRefresh)
        {
            BlocksCacheManager.EnsureDirs();
            if (!forceRefresh && File.Exists(BlocksCacheManager.CatalogFile))
            {
                // A cache file that fails to parse falls through to the download instead of being
                // returned.
                var enCache = Leer(File.ReadAllText(BlocksCacheManager.CatalogFile));
                if (enCache != null) return enCache;
            }
            // An empty URL with no usable cache means there is no catalog to return.
            if (string.IsNullOrWhiteSpace(catalogUrl)) return null;
            try
            {
                string json;
                using (var wc = new WebClient()) json = wc.DownloadString(catalogUrl);
                var catalogo = Leer(json);
                // The cache is overwritten only when the new JSON parsed, so a bad download never
                // replaces a good copy.
                if (catalogo != null) File.WriteAllText(BlocksCacheManager.CatalogFile, json);
                return catalogo;
            }
            catch (Exception ex)
            {
                BlocksLog.Warn($"Catálogo no descargado {catalogUrl}: {ex.Message}");
                // On any network or IO failure, the last saved copy is re-read, even when
                // forceRefresh asked to skip it.
                return File.Exists(BlocksCacheManager.CatalogFile) ? Leer(File.ReadAllText(BlocksCacheManager.CatalogFile)) : null;
            }
        }

        public static async Task<bool> IsCatalogReachableAsync(string catalogUrl)
        {
            if (string.IsNullOrWhiteSpace(catalogUrl)) return false;
            try
            {
                // Reachability is tested by downloading the whole catalog and discarding it; any
                // exception counts as unreachable.
                using (var wc = new WebClient()) await wc.DownloadStringTaskAsync(catalogUrl);
                return true;
            }
            catch (Exception ex)
            {
                BlocksLog.Warn($"Catálogo no alcanzable {catalogUrl}: {ex.Message}");
                return false;
            }
        }

        public static string DownloadFamily(BlocksCatalogFamily fam, string? baseUrl, IProgress<double>? progress, CancellationToken ct)
        {
            // Encrypted families are refused before any bytes are fetched.
            if (fam.Enc)
                throw new InvalidOperationException($"{fam.Name}: familia cifrada ({fam.Kid}) sin clave disponible");
            ct.ThrowIfCancellationRequested();
            byte[] datos = Descargar(Resolver(fam.Url, baseUrl), progress, ct);
            // Verification runs only when the catalog publishes a hash; the published value is
            // trimmed and compared with our lowercase hex regardless of case.
            if (!string.IsNullOrWhiteSpace(fam.Sha256) && !string.Equals(Sha256(datos), fam.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"{fam.Name}: SHA-256 no coincide");
            BlocksCacheManager.EnsureDirs();
            string ruta = BlocksCacheManager.FamilyPath(fam.Id, fam.FileName);
            File.WriteAllBytes(ruta, datos);
            // A final 1.0 is reported after the write so the caller sees completion even if the
            // progress events stopped short.
            progress?.Report(1.0);
            return ruta;
        }

        public static string? DownloadThumb(BlocksCatalogFamily fam, string? baseUrl)
        {
            // A cached thumbnail wins and is never re-downloaded, so a changed remote image is not
            // picked up while the old file exists.
            string ruta = BlocksCacheManager.ThumbPath(fam.Id);
            if (File.Exists(ruta)) return ruta;
            if (string.IsNullOrWhiteSpace(fam.ThumbUrl)) return null;
            BlocksCacheManager.EnsureDirs();
            File.WriteAllBytes(ruta, Descargar(Resolver(fam.ThumbUrl, baseUrl), null, CancellationToken.None));
            return ruta;
        }

        /// <summary>Downloads the remote .rfa to a temporary file and takes its preview image.</summary>
        public static string? ExtractRemoteRfaThumb(string url, string familyId)
        {
            string cache = BlocksCacheManager.ThumbPath(familyId);
            if (File.Exists(cache)) return cache;
            if (string.IsNullOrWhiteSpace(url)) return null;
            // A GUID name keeps concurrent calls from sharing a temp file.
            string tmp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".rfa");
            try
            {
                // This URL is used as given and is not resolved against a base URL.
                File.WriteAllBytes(tmp, Descargar(url, null, CancellationToken.None));
                var png = RfaThumbnailExtractor.ExtractPng(File.ReadAllBytes(tmp));
                if (png == null) return null;
                BlocksCacheManager.EnsureDirs();
                File.WriteAllBytes(cache, png);
                return cache;
            }
            finally
            {
                // Deletion errors are swallowed so cleanup cannot hide the result or an earlier
                // exception.
                try { File.Delete(tmp); } catch { }
            }
        }

        internal static BlocksCatalog? Leer(string json)
        {
            // Only JsonException is caught; the JSON text "null" deserialises to null without a
            // warning.
            try { return JsonConvert.DeserializeObject<BlocksCatalog>(json); }
            catch (JsonException ex) { BlocksLog.Warn($"Catálogo ilegible: {ex.Message}"); return null; }
        }

        internal static string Resolver(string url, string? baseUrl)
        {
            // Absolute URLs and a missing base are returned unchanged; otherwise exactly one slash
            // joins them, for example base "cdn/lib/" with "/fam/a.rfa" gives "cdn/lib/fam/a.rfa".
            if (string.IsNullOrWhiteSpace(baseUrl) || Uri.IsWellFormedUriString(url, UriKind.Absolute)) return url;
            return baseUrl!.TrimEnd('/') + "/" + url.TrimStart('/');
        }

        private static byte[] Descargar(string url, IProgress<double>? progress, CancellationToken ct)
        {
            // The token registration is disposed with the using block, so cancelling after the
            // download has finished does nothing.
            using (var wc = new WebClient())
            using (ct.Register(wc.CancelAsync))
            {
                if (progress != null)
                    wc.DownloadProgressChanged += (s, e) => progress.Report(e.ProgressPercentage / 100.0);
                return wc.DownloadData(url);
            }
        }

        private static string Sha256(byte[] datos)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(datos)).Replace("-", "").ToLowerInvariant();
        }
    }
}
