/*
 * The family template the add-in builds its own families from (openings, bricks): the metric
 * generic-model template under the host's family template folder.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;

namespace Addin.BrickPlacement
{
    public static partial class VoidFamilyFactory
    {
        private static readonly string[] NombresPlantilla = { "generic model", "modelo genérico", "modelo generico" };

        /// <summary>
        /// Ruta de la plantilla de modelo genérico (la métrica primero); null con el motivo en
        /// error si la carpeta de plantillas no la tiene.
        /// </summary>
        public static string FindTemplatePath(Application app, out string error)
        {
            error = null;
            string carpeta = app?.FamilyTemplatePath;
            try
            {
                if (!string.IsNullOrEmpty(carpeta) && Directory.Exists(carpeta))
                {
                    var candidatas = Directory.EnumerateFiles(carpeta, "*.rft", SearchOption.AllDirectories)
                        .Where(f => NombresPlantilla.Any(n => Path.GetFileNameWithoutExtension(f).IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0)
                                    && Path.GetFileNameWithoutExtension(f).IndexOf("based", StringComparison.OrdinalIgnoreCase) < 0
                                    && Path.GetFileNameWithoutExtension(f).IndexOf("basad", StringComparison.OrdinalIgnoreCase) < 0)
                        .OrderBy(f => Path.GetFileName(f).IndexOf("metric", StringComparison.OrdinalIgnoreCase) >= 0
                                      || Path.GetFileName(f).IndexOf("métric", StringComparison.OrdinalIgnoreCase) >= 0 ? 0 : 1)
                        .ThenBy(f => f.Length)
                        .ToList();
                    if (candidatas.Count > 0) return candidatas[0];
                }
            }
            catch (Exception ex) { error = ex.Message; return null; }
            error = "No se encontró la plantilla de modelo genérico en " + (string.IsNullOrEmpty(carpeta) ? "la carpeta de plantillas" : carpeta) + ".";
            return null;
        }
    }
}
