/*
 * The part of a tiled GeoTIFF that DemTiles reads: the first image's size, its tile size, the
 * offset and byte count of every tile, the pixel step (ModelPixelScale) and how tiles are packed,
 * so that single tiles fetched by HTTP range can be decoded. Handles classic little- and big-endian
 * TIFF with 32-bit float samples, no compression or DEFLATE, and predictor 1, 2 or 3.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace Budgeting;

public sealed class TiffImage
{
    public int Ancho { get; private set; }
    public int Alto { get; private set; }
    public int AnchoTesela { get; private set; }
    public int AltoTesela { get; private set; }
    public int TeselasPorFila => (Ancho + AnchoTesela - 1) / AnchoTesela;
    public long[] Desplazamientos { get; private set; } = Array.Empty<long>();
    public long[] Bytes { get; private set; } = Array.Empty<long>();
    /// <summary>Degrees per pixel along X, from ModelPixelScale.</summary>
    public double PasoX { get; private set; }
    private int _compresion = 1;
    private int _predictor = 1;
    private bool _bigEndian;

    /// <summary>
    /// Header of the TIFF whose first bytes are given; null when those bytes don't hold the whole
    /// directory and its tile tables (the caller then fetches more).
    /// </summary>
    public static TiffImage? LoadTiff(byte[] raw)
    {
        try
        {
            if (raw.Length < 8) return null;
            var t = new TiffImage { _bigEndian = raw[0] == (byte)'M' };
            if (t.U16(raw, 2) != 42) return null;
            long ifd = t.U32(raw, 4);
            int n = t.U16(raw, ifd);
            for (var i = 0; i < n; i++)
            {
                long e = ifd + 2 + 12 * i;
                int tag = t.U16(raw, e), tipo = t.U16(raw, e + 2);
                long cuenta = t.U32(raw, e + 4);
                switch (tag)
                {
                    case 256: t.Ancho = (int)t.Valor(raw, e, tipo); break;
                    case 257: t.Alto = (int)t.Valor(raw, e, tipo); break;
                    case 259: t._compresion = (int)t.Valor(raw, e, tipo); break;
                    case 317: t._predictor = (int)t.Valor(raw, e, tipo); break;
                    case 322: t.AnchoTesela = (int)t.Valor(raw, e, tipo); break;
                    case 323: t.AltoTesela = (int)t.Valor(raw, e, tipo); break;
                    case 324: t.Desplazamientos = t.Lista(raw, e, tipo, cuenta); break;
                    case 325: t.Bytes = t.Lista(raw, e, tipo, cuenta); break;
                    case 33550: t.PasoX = BitConverter.Int64BitsToDouble(t.U64(raw, t.U32(raw, e + 8))); break;
                }
            }
            bool completa = t.Ancho > 0 && t.AnchoTesela > 0 && t.AltoTesela > 0 && t.PasoX > 0
                && t.Desplazamientos.Length > 0 && t.Desplazamientos.Length == t.Bytes.Length;
            return completa ? t : null;
        }
        catch (IndexOutOfRangeException)
        {
            // The directory or a table lies past the bytes read so far.
            return null;
        }
    }

    /// <summary>Samples of one tile, row by row, AnchoTesela × AltoTesela floats.</summary>
    public float[] DecodeTile(byte[] datos)
    {
        var crudo = _compresion switch
        {
            1 => datos,
            8 or 32946 => Inflar(datos),
            _ => throw new NotSupportedException("GeoTIFF: compresión " + _compresion)
        };
        int ancho = AnchoTesela, alto = AltoTesela, fila = ancho * 4;
        if (_predictor == 2)
            for (var y = 0; y < alto; y++)
                for (var x = 4; x < fila; x++) crudo[y * fila + x] += crudo[y * fila + x - 4];
        var z = new float[ancho * alto];
        var b = new byte[4];
        for (var y = 0; y < alto; y++)
        {
            if (_predictor == 3)
            {
                // Floating-point predictor: bytes are differenced across the row, then stored as
                // planes of most- to least-significant byte.
                var f = y * fila;
                for (var x = 1; x < fila; x++) crudo[f + x] += crudo[f + x - 1];
                for (var x = 0; x < ancho; x++)
                {
                    for (var k = 0; k < 4; k++) b[3 - k] = crudo[f + k * ancho + x];
                    z[y * ancho + x] = BitConverter.ToSingle(b, 0);
                }
                continue;
            }
            for (var x = 0; x < ancho; x++)
            {
                var o = y * fila + x * 4;
                for (var k = 0; k < 4; k++) b[k] = crudo[o + (_bigEndian ? 3 - k : k)];
                z[y * ancho + x] = BitConverter.ToSingle(b, 0);
            }
        }
        return z;
    }

    private static byte[] Inflar(byte[] zlib)
    {
        // zlib stream: a two-byte header before the DEFLATE data.
        using var entrada = new DeflateStream(new MemoryStream(zlib, 2, zlib.Length - 2), CompressionMode.Decompress);
        using var salida = new MemoryStream();
        entrada.CopyTo(salida);
        return salida.ToArray();
    }

    private long Valor(byte[] r, long e, int tipo) => tipo == 3 ? U16(r, e + 8) : U32(r, e + 8);

    private long[] Lista(byte[] r, long e, int tipo, long cuenta)
    {
        int ancho = tipo == 3 ? 2 : tipo == 16 ? 8 : 4;
        long desde = cuenta * ancho <= 4 ? e + 8 : U32(r, e + 8);
        var v = new long[cuenta];
        for (var i = 0; i < cuenta; i++)
            v[i] = ancho == 2 ? U16(r, desde + 2 * i) : ancho == 8 ? (long)U64(r, desde + 8 * i) : U32(r, desde + 4 * i);
        return v;
    }

    private int U16(byte[] r, long o) => _bigEndian ? r[o] << 8 | r[o + 1] : r[o] | r[o + 1] << 8;
    private long U32(byte[] r, long o) => (long)(uint)(_bigEndian ? U16(r, o) << 16 | U16(r, o + 2) : U16(r, o) | U16(r, o + 2) << 16);
    private long U64(byte[] r, long o) => _bigEndian ? U32(r, o) << 32 | U32(r, o + 4) : U32(r, o) | U32(r, o + 4) << 32;
}
