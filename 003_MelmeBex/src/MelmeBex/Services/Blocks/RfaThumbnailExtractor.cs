/*
 * Takes the preview image a family file (.rfa) carries: the file holds a PNG (in its preview
 * stream), found by its signature and read up to its IEND chunk. ExtractToCache writes it once to
 * the cache's thumbnail folder under a key made of the file's path, size and date.
 */
using System;
using System.IO;

namespace MelmeBex.Services.Blocks
{
    public static class RfaThumbnailExtractor
    {
        private static readonly byte[] Firma = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
        private static readonly byte[] Fin = { 0x49, 0x45, 0x4E, 0x44 };

        public static string? ExtractToCache(string rfaPath)
        {
            if (string.IsNullOrWhiteSpace(rfaPath) || !File.Exists(rfaPath)) return null;
            var info = new FileInfo(rfaPath);
            string ruta = BlocksCacheManager.ThumbPath(
                Path.GetFileNameWithoutExtension(rfaPath) + "_" + info.Length + "_" + info.LastWriteTimeUtc.Ticks);
            if (File.Exists(ruta)) return ruta;
            var png = ExtractPng(File.ReadAllBytes(rfaPath));
            if (png == null) return null;
            BlocksCacheManager.EnsureDirs();
            File.WriteAllBytes(ruta, png);
            return ruta;
        }

        /// <summary>The first complete PNG inside the bytes, or null when there is none.</summary>
        public static byte[]? ExtractPng(byte[] datos)
        {
            int inicio = Buscar(datos, Firma, 0);
            if (inicio < 0) return null;
            int iend = Buscar(datos, Fin, inicio + Firma.Length);
            // The IEND chunk type is followed by its 4-byte CRC.
            if (iend < 0 || iend + 8 > datos.Length) return null;
            var png = new byte[iend + 8 - inicio];
            Array.Copy(datos, inicio, png, 0, png.Length);
            return png;
        }

        private static int Buscar(byte[] datos, byte[] patron, int desde)
        {
            for (int i = desde; i <= datos.Length - patron.Length; i++)
            {
                int k = 0;
                while (k < patron.Length && datos[i + k] == patron[k]) k++;
                if (k == patron.Length) return i;
            }
            return -1;
        }
    }
}
