/*
 * Where the 3D viewer's web page lives. The page bundle is looked for under the per-user write root
 * (webview-host/<profile>/ui/index.html); when it is not there yet it is copied from a webview-host
 * folder shipped beside the add-in. No part of the add-in ships that bundle, so without it the
 * viewer reports why and shows its fallback panel.
 */
using System;
using System.IO;

namespace RalnoVan.Helpers
{
    public static class RuntimePaths
    {
        /// <summary>Perfil del runtime: nombra la carpeta de recursos y el host virtual de la página.</summary>
        public static string GetPreferredProfile() => "render3d.evvilin";

        /// <summary>Carpeta escribible por usuario: AppData\Roaming\Evvilin\RC_Beam_LRFD.</summary>
        public static string GetWriteRoot() => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Evvilin", "RC_Beam_LRFD");

        /// <summary>Deja la página en la carpeta del perfil; false con el motivo si no hay paquete.</summary>
        public static (bool Ok, string? Motivo) EnsureBundleExtracted()
        {
            string destino = Path.Combine(GetWriteRoot(), "webview-host", GetPreferredProfile());
            if (File.Exists(Path.Combine(destino, "ui", "index.html"))) return (true, null);
            try
            {
                string origen = Path.Combine(Path.GetDirectoryName(typeof(RuntimePaths).Assembly.Location) ?? "",
                    "webview-host", GetPreferredProfile());
                if (!File.Exists(Path.Combine(origen, "ui", "index.html")))
                    return (false, "webview-host/" + GetPreferredProfile() + "/ui/index.html");
                foreach (string f in Directory.GetFiles(origen, "*", SearchOption.AllDirectories))
                {
                    string d = Path.Combine(destino, f.Substring(origen.Length).TrimStart(Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(d)!);
                    File.Copy(f, d, true);
                }
                return (true, null);
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }
    }
}
