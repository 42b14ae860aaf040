/*
 * Finds a resource folder two levels below the assembly's own directory, and reads or copies files
 * from it without letting failures stop the add-in. ReadInstalledFile and CopyPackToRegistry both
 * start from CarpetaInstalacion and return early when it is empty. Read and copy exceptions are
 * logged and swallowed, so callers only ever see null or nothing happening.
 */
using System;
using System.IO;
using App.Resources;

namespace ContractDocuments
{
    /// <summary>
    /// Accede a los recursos instalados junto al ensamblado (packs de costos y demás archivos).
    /// Todo acceso falla suave (null/vacío): la añadidura opera aun sin ellos.
    /// </summary>
    public static class InstallFolders
    {
        /// <summary>Carpeta de recursos que cuelga de la carpeta del ensamblado; vacía si no se puede determinar.</summary>
        public static string CarpetaInstalacion
        {
            get
            {
                // An empty or unusable assembly location ends in an empty string rather than an
                // exception, and callers read that as "no folder".
                try
                {
                    string dll = typeof(InstallFolders).Assembly.Location;
                    string dir = Path.GetDirectoryName(dll);
                    // The result is the assembly directory plus two fixed subfolders; this step
                    // never checks that the folder exists.
                    return string.IsNullOrEmpty(dir) ? string.Empty : Path.Combine(dir, "Evvilin", "Packs");
                }
                catch { return string.Empty; }
            }
        }

        /// <summary>Lee un recurso instalado; null si no existe o no se puede leer.</summary>
        public static string ReadInstalledFile(string relativo)
        {
            try
            {
                string dir = CarpetaInstalacion;
                // An empty folder means resources are unavailable, so null is returned without
                // logging, unlike the read failures below.
                if (string.IsNullOrEmpty(dir)) return null;
                string ruta = Path.Combine(dir, relativo);
                // A missing file gives null silently; only exceptions raised while reading reach
                // the logger.
                return File.Exists(ruta) ? File.ReadAllText(ruta) : null;
            }
            catch (Exception ex)
            {
                // The log entry carries the relative path and the exception message, while the
                // caller still receives only null.
                Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.CachedText3361(),
                    StringTable.CachedText3362() + relativo + StringTable.DecodedString180() + ex.Message, ex);
                return null;
            }
        }

        /// <summary>
        /// Copia el pack de costos estadístico a la carpeta donde el registro de packs lo busca,
        /// sólo si allí no existe todavía. No-op si no hay carpeta o archivo; toda excepción atrapada.
        /// </summary>
        public static void CopyPackToRegistry()
        {
            try
            {
                string carpetaInst = CarpetaInstalacion;
                if (string.IsNullOrEmpty(carpetaInst)) return;
                // The source pack is looked for under a costos subfolder of the install folder.
                string fuente = Path.Combine(carpetaInst, "costos", "estadistico.graph.json");
                if (!File.Exists(fuente)) return;

                // The destination is the folder the pack registry reports; CreateDirectory does
                // nothing if that folder already exists.
                string dest = MelmeBex.Models.Costos.Regional.CostPackRegistry.PacksFolder;
                Directory.CreateDirectory(dest);
                string destino = Path.Combine(dest, "estadistico.graph.json");
                // An existing destination file is never overwritten, so a pack already in place,
                // edited or not, is kept.
                if (!File.Exists(destino))
                    File.Copy(fuente, destino);
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.CachedText3365(),
                    StringTable.CachedText3366() + ex.Message, ex);
            }
        }
    }
}
