/*
 * Reads SRTM .hgt heightmaps for DemTiles: a square of big-endian 16-bit heights in metres, rows
 * from north to south; -32768 marks a void and becomes NaN. GzipDecompress unpacks the .hgt.gz
 * the tile server sends.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace Budgeting;

public static class HeightmapCodec
{
    public static byte[] GzipDecompress(byte[] gz)
    {
        using var entrada = new GZipStream(new MemoryStream(gz), CompressionMode.Decompress);
        using var salida = new MemoryStream();
        entrada.CopyTo(salida);
        return salida.ToArray();
    }

    /// <summary>Heights of the square, row by row; lado is the side in samples (3601 for 1″).</summary>
    public static float[] DecodeHeightmap(byte[] hgt, out int lado)
    {
        var n = hgt.Length / 2;
        lado = (int)Math.Round(Math.Sqrt(n));
        if (lado * lado != n) throw new InvalidDataException("HGT: " + n + " muestras no forman un cuadrado.");
        var z = new float[n];
        for (var i = 0; i < n; i++)
        {
            var v = (short)((hgt[2 * i] << 8) | hgt[2 * i + 1]);
            z[i] = v == short.MinValue ? float.NaN : v;
        }
        return z;
    }
}
