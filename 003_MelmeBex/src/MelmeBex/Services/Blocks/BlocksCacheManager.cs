/*
 * Lays out the local block cache under the user's LocalApplicationData folder, with separate
 * places for family files, thumbnails and the catalog. The paths are computed once, when the type
 * is first used. FamilyPath and ThumbPath turn arbitrary keys into safe file names inside those
 * folders. Clear invalidates the local index, deletes everything and recreates the empty folders
 * through EnsureDirs. Failures are logged and not thrown.
 */
namespace MelmeBex.Services.Blocks
{
    /// <summary>
    /// Caché de bloques: miniaturas, catálogo y blobs RFA bajo
    /// %LocalAppData%\MelmeBex\BlocksCache.
    /// </summary>
    public static class BlocksCacheManager
    {
        /// <summary>Raíz del caché; solo datos descargados.</summary>
        public static string Root { get; } = System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "MelmeBex",
            "BlocksCache");

        /// <summary>Donde se guardan los blobs RFA localmente.</summary>
        public static string FamiliesDir { get; } = System.IO.Path.Combine(Root, "families");

        /// <summary>Miniaturas locales.</summary>
        public static string ThumbsDir { get; } = System.IO.Path.Combine(Root, "thumbs");

        /// <summary>Copia del catálogo en disco.</summary>
        public static string CatalogFile { get; } = System.IO.Path.Combine(Root, "catalog.json");

        /// <summary>Crea raíz, families y thumbs si no existen.</summary>
        public static void EnsureDirs()
        {
            try
            {
                System.IO.Directory.CreateDirectory(Root);
                System.IO.Directory.CreateDirectory(FamiliesDir);
                System.IO.Directory.CreateDirectory(ThumbsDir);
            }
            catch (System.Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Blocks", "BlocksCacheManager.EnsureDirs", ex);
            }
        }

        /// <summary>Ruta local usual de un blob por id de familia y extensión original del archivo.</summary>
        public static string FamilyPath(string familyId, string fileName)
        {
            string key = SanitizeKey(familyId);
            // An empty file name, or one with no extension, falls back to ".rfa". For example,
            // "door.RFA" keeps ".RFA", while "door" becomes key + ".rfa". The key "A/B" gives
            // "A_B.rfa".
            string ext = string.IsNullOrEmpty(fileName) ? ".rfa" : System.IO.Path.GetExtension(fileName);
            if (string.IsNullOrEmpty(ext)) ext = ".rfa";
            return System.IO.Path.Combine(FamiliesDir, key + ext);
        }

        /// <summary>Ruta PNG local por clave estable (id o nombre limpio).</summary>
        public static string ThumbPath(string key)
        {
            // The extension is always ".png", whatever format the key suggests.
            return System.IO.Path.Combine(ThumbsDir, SanitizeKey(key) + ".png");
        }

        /// <summary>
        /// Tamaño en bytes de todos los archivos bajo la raíz. Si no existe la carpeta, 0.
        /// No revienta por archivos sueltos inaccesibles: los salta.
        /// </summary>
        public static long GetCacheSizeBytes()
        {
            long total = 0;
            try
            {
                if (!System.IO.Directory.Exists(Root))
                    return 0;

                // The search is recursive, so it counts families, thumbs and the catalog file
                // together.
                foreach (string path in System.IO.Directory.EnumerateFiles(Root, "*", System.IO.SearchOption.AllDirectories))
                {
                    try
                    {
                        // A file that cannot be read is logged and skipped. An enumeration failure
                        // ends the sum early, and the partial total is returned.
                        total += new System.IO.FileInfo(path).Length;
                    }
                    catch (System.Exception ex)
                    {
                        Diagnostics2.ErrorLogger.LogException("Blocks", "BlocksCacheManager.GetCacheSizeBytes", ex);
                    }
                }
            }
            catch (System.Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Blocks", "BlocksCacheManager.GetCacheSizeBytes", ex);
            }

            return total;
        }

        /// <summary>Borra la raíz y la recrea vacía (subcarpetas incluidas).</summary>
        public static void Clear()
        {
            // The index is invalidated before the delete, even if the delete then fails.
            BlocksLocalIndex.Invalidar();
            try
            {
                if (System.IO.Directory.Exists(Root))
                    System.IO.Directory.Delete(Root, recursive: true);
            }
            catch (System.Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Blocks", "BlocksCacheManager.Clear", ex);
            }

            // This runs even after a failed delete, so the folders exist when Clear returns.
            EnsureDirs();
        }

        /// <summary>Quita caracteres inválidos para nombres de archivo Windows.</summary>
        private static string SanitizeKey(string s)
        {
            // Every null or empty key maps to the same name "_". Because each invalid character
            // becomes "_", "a:b" and "a?b" both become "a_b".
            if (string.IsNullOrEmpty(s))
                return "_";
            foreach (char c in System.IO.Path.GetInvalidFileNameChars())
                s = s.Replace(c, '_');
            return s;
        }
    }
}
