/*
 * Unpacks the viewer files embedded in the assembly under a fixed resource prefix into a per-user
 * local folder, and names a sibling folder for the WebView2 profile. EnsureExtracted compares a
 * stamp file against the assembly's last-write time and returns early when they match and the
 * viewer page exists. Otherwise it rewrites every prefixed resource and only then writes the
 * stamp. Both methods create their folders, so callers always get a path that exists.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using RalnoVan.Helpers;

namespace RalnoVan.Services.IngEstruc
{
    /// <summary>
    /// La presentación 3D es un WebView2 sobre un recorrido web. No lleva servidor: el paquete viaja
    /// incrustado en el assembly como recursos bajo el prefijo `IngEstruc3D/`, y aquí se exporta a
    /// disco —porque el motor los lee por ruta— solo cuando el assembly en curso no es el ya extraído.
    /// Así el arranque es inmediato.
    /// </summary>
    public static class Render3DAssets
    {
        private const string ResourcePrefix = "IngEstruc3D/";

        /// <summary>
        /// Vuelca los recursos a `%LOCALAPPDATA%\Evvilin\IngEstruc3D\viewer` si el assembly
        /// cambió (o aún no se ha extraído). Devuelve la carpeta donde queda el HTML del visor.
        /// </summary>
        public static string EnsureExtracted()
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            string raiz = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Evvilin", "IngEstruc3D");
            string destino = Path.Combine(raiz, "viewer");
            Directory.CreateDirectory(destino);

            string marca = Path.Combine(destino, ".version");
            // The stamp is the assembly file's UTC last-write time in ticks, so replacing or
            // rebuilding the DLL forces a fresh extraction.
            string versionAsm = File.GetLastWriteTimeUtc(asm.Location).Ticks.ToString();
            if (File.Exists(marca) && File.Exists(Path.Combine(destino, "viewer.html")))
            {
                try
                {
                    if (File.ReadAllText(marca) == versionAsm) return destino;
                }
                catch (Exception ex)
                {
                    // A read failure is only logged, and control falls through to a full
                    // extraction.
                    Log.Debug($"Render3DAssets.EnsureExtracted: {ex.GetType().Name}: {ex.Message}");
                }
            }

            // Extraer solo los recursos del visor.
            var nombres = asm.GetManifestResourceNames()
                .Where(n => n.StartsWith(ResourcePrefix, StringComparison.Ordinal));
            foreach (string recurso in nombres)
            {
                // For example, resource "IngEstruc3D/js/app.js" gives rel "js/app.js" and is
                // written to viewer\js\app.js.
                string rel = recurso.Substring(ResourcePrefix.Length).Replace('\\', '/');
                string dest = Path.Combine(destino, rel.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                using (Stream flujo = asm.GetManifestResourceStream(recurso))
                {
                    if (flujo == null) continue;
                    // File.Create overwrites existing files, while files that are no longer among
                    // the resources stay on disk.
                    using (FileStream salida = File.Create(dest))
                    {
                        flujo.CopyTo(salida);
                    }
                }
            }
            // The stamp is written last, so an extraction that is cut short leaves an old or
            // missing stamp and is retried on the next call.
            File.WriteAllText(marca, versionAsm);
            return destino;
        }

        /// <summary>Carpeta de perfil (datos de usuario del WebView2) del visor 3D.</summary>
        public static string UserDataFolder()
        {
            string perfil = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Evvilin", "IngEstruc3D", "wv2data");
            Directory.CreateDirectory(perfil);
            return perfil;
        }
    }
}
