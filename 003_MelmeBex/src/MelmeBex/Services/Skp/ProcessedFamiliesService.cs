/*
 * Where the families made from SketchUp files keep what must outlive the temporary .skp reads:
 * a folder under the user's local application data (textures go in its "textures" folder).
 */
using System;
using System.IO;

namespace MelmeBex.Services.Skp
{
    public static class ProcessedFamiliesService
    {
        public static string Root =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelmeBex", "SkpFamilies");
    }
}
