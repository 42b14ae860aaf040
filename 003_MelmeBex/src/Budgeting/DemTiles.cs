/*
 * Builds one elevation grid for a latitude/longitude rectangle by splitting it into one-degree
 * squares and sampling each square from its own source. LoadGridAsync works out the grid bounds
 * and, for each square, the smallest and largest row and column offsets it needs. LoadTileAsync
 * then loads each square from Copernicus, reading the GeoTIFF header first and then only the
 * needed internal blocks by HTTP byte range, or from SRTM, and falls back to a tile that is zero
 * everywhere. Downloads and known misses (".nodata" markers) are cached on disk per source, so
 * later calls read local files. ElevationTile hides each source's resolution behind SampleScaled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Addin.BrickPlacement;
using App.Resources;
using Finishes;

namespace Budgeting;

/// <summary>
/// Orografía real: grilla de elevaciones a partir de Copernicus GLO-30 o SRTM 1″. Cada archivo
/// se baja una sola vez y queda en caché local. De Copernicus se baja primero la cabecera del
/// GeoTIFF de la cuadrícula de 1° y después, con rangos HTTP, solo las teselitas que cubren el
/// rectángulo pedido.
/// </summary>
public static partial class DemTiles
{
    public const string NombreCopernicus = "Copernicus GLO-30";
    public const string NombreSrtm = "SRTM 1″";

    /// <summary>
    /// Fuente usada cuando ninguna de las dos tiene la cuadrangulita: todo queda en cota 0.
    /// </summary>
    private const string NombreMar = "mar (cota 0)";
    /// <summary>
    /// Copernicus fills both {0} slots with the same file name; SRTM takes the name prefix as {0}
    /// and the full name as {1}.
    /// </summary>
    private const string UrlCopernicus = "https://copernicus-dem-30m.s3.amazonaws.com/{0}/{0}.tif";
    private const string UrlSrtm = "https://s3.amazonaws.com/elevation-tiles-prod/skadi/{0}/{1}.hgt.gz";

    /// <summary>Margen en muestras alrededor del rectángulo pedido.</summary>
    private const int Margen = 3;

    /// <summary>Máximo de celdas de la grilla resultante.</summary>
    private const long MaxCeldas = 12_000_000;

    private static readonly HttpClient Http = new()
    {
        // HttpClient.Timeout es toda la operación.
        Timeout = TimeSpan.FromMinutes(3)
    };

    /// <summary>
    /// Adds a fixed User-Agent to every request sent through the shared Http client.
    /// </summary>
    static DemTiles()
    {
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("MelmeBex-5D/1.0 (terreno real para proyectos; contacto: soporte@empresa.example)");
    }

    /// <summary>
    /// CreateDirectory does nothing if the folder already exists, so every call can safely ensure
    /// the folder before returning its path.
    /// </summary>
    private static string DirectorioCache(string sub)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            StringTable.DecodedString210(), StringTable.GetString2396(), StringTable.GetString2397(), sub);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Grilla de elevaciones que cubre el rectángulo pedido. Si ninguna fuente tiene una
    /// cuadrangulita, esa parte queda en cota 0.
    /// </summary>
    public static async Task<ViewportSheet> LoadGridAsync(PointSourceMode fuente, double latS, double latN, double lngO, double lngE,
        IProgress<ProgressReport>? progreso, CancellationToken ct)
    {
        // The midpoint latitude picks one longitude density for the whole grid in Copernicus mode;
        // SRTM mode always uses 3600.
        var lat = (latS + latN) / 2;
        var lng = (lngO + lngE) / 2;
        var porGradoLng = fuente == PointSourceMode.Copernicus ? SamplesPerDegreeForLatitude(lat) : 3600;

        // Grid indices count arc-seconds of latitude and porGradoLng steps per degree of
        // longitude, widened outward by Margen. For example, latN=10.0001 gives
        // ceil(36000.36)+3=36004 and latS=9.9999 gives floor(35999.64)-3=35996, so alto=9.
        var gridN = (long)Math.Ceiling(latN * 3600) + Margen;
        var gridS = (long)Math.Floor(latS * 3600) - Margen;
        var gridO = (long)Math.Floor(lngO * porGradoLng) - Margen;
        var gridE = (long)Math.Ceiling(lngE * porGradoLng) + Margen;
        var alto = (int)(gridN - gridS + 1);
        var ancho = (int)(gridE - gridO + 1);
        // The product is taken in long so the 12M-cell cap is checked before the array is
        // allocated.
        if ((long)alto * ancho > MaxCeldas) throw new InvalidOperationException("Terreno demasiado grande para una grilla (acercá el zoom).");

        // Celdas necesarias por cuadrangulita de 1° (las que tocan el rectángulo).
        var celdas = new Dictionary<(int Lat, int Lon), (int FilaMin, int FilaMax, int ColMin, int ColMax)>();
        // latBase is the square's north edge (a ceiling division), and enBase counts rows down
        // from it. For la=35999, latBase=10 and enBase=1; for la=36000, latBase=10 and enBase=0,
        // so a point on a degree line belongs to the square below it.
        for (var la = gridS; la <= gridN; la++)
        {
            var latBase = (int)-FloorDiv(-la, 3600);
            var enBase = (int)(latBase * 3600L - la);
            for (var lo = gridO; lo <= gridE; lo++)
            {
                // Longitude uses floor division, so lo=-1 with 3600 per degree gives lonBase=-1
                // and off=3599.
                var lonBase = (int)FloorDiv(lo, porGradoLng);
                var off = (int)(lo - (long)lonBase * porGradoLng);
                var clave = (latBase, lonBase);
                if (celdas.TryGetValue(clave, out var c))
                    celdas[clave] = (Math.Min(c.FilaMin, enBase), Math.Max(c.FilaMax, enBase), Math.Min(c.ColMin, off), Math.Max(c.ColMax, off));
                else
                    celdas[clave] = (enBase, enBase, off, off);
                // When this square ends before gridE, every remaining column up to hasta lies in
                // it. ColMax is set to the square's last column and lo jumps there, so the loop's
                // lo++ lands on the next square's first column.
                var hasta = (lonBase + 1L) * porGradoLng - 1;
                if (hasta < gridE && hasta > lo)
                {
                    // el resto de la fila cae en la misma cuadrangulita: saltar a su último punto
                    var por2 = porGradoLng - 1;
                    var c2 = celdas[clave];
                    celdas[clave] = (c2.FilaMin, c2.FilaMax, c2.ColMin, Math.Max(c2.ColMax, por2));
                    lo = hasta;
                }
            }
        }

        // Bajar/abrir cada cuadrangulita.
        var cuadros = new Dictionary<(int Lat, int Lon), ElevationTile>();
        // Collects the name of every source that actually supplied a square, including the sea
        // fallback.
        var fuentesUsadas = new HashSet<string>();
        var i = 0;
        // Squares are loaded one after another; i only feeds the progress counter.
        foreach (var par in celdas)
        {
            ct.ThrowIfCancellationRequested();
            i++;
            var clave = par.Key;
            // Keys store the north edge, but tile names use the south-west corner, hence Lat - 1.
            var nombre = TileName(clave.Lat - 1, clave.Lon);
            var cuadro = await LoadTileAsync(fuente, clave.Lat, clave.Lon, par.Value, porGradoLng, nombre, i, celdas.Count, progreso, ct).ConfigureAwait(false);
            cuadros[clave] = cuadro;
            fuentesUsadas.Add(cuadro.Fuente);
        }

        // Rebanar combinando las cuadrangulitas.
        var muestras = new float[alto * ancho];
        // Rows run from north to south starting at gridN. They use the same mapping as the
        // planning loop, so every lookup finds a square already in cuadros.
        for (var gr = 0; gr < alto; gr++)
        {
            var laGrid = gridN - gr;
            var laBase = (int)-FloorDiv(-laGrid, 3600L);
            var enLat = (int)(laBase * 3600L - laGrid);
            for (var gc = 0; gc < ancho; gc++)
            {
                var loGrid = gridO + gc;
                var loBase = (int)FloorDiv(loGrid, porGradoLng);
                var enLon = (int)(loGrid - (long)loBase * porGradoLng);
                muestras[gr * ancho + gc] = cuadros[(laBase, loBase)].SampleScaled(enLat, enLon, porGradoLng);
            }
        }

        // The origin is the north-west corner, with steps of one arc-second in latitude and
        // 1/porGradoLng in longitude. Samples the tiles could not supply arrive here as NaN.
        var grid = new RasterGrid(gridN / 3600.0, gridO / (double)porGradoLng, 1.0 / 3600, 1.0 / porGradoLng, alto, ancho, muestras);
        var decimacion = grid.FillMissingValues();
        return new ViewportSheet(grid, fuentesUsadas.ToList(), decimacion);
    }

    /// <summary>Muestras por grado de longitud según cuánto se angostan los grados en esa latitud.</summary>
    public static int SamplesPerDegreeForLatitude(double lat)
    {
        // For example, lat=55 returns 2400, so longitude is sampled every 1.5″.
        var absLat = Math.Abs(lat);
        if (absLat < 50) return 3600;        // 1″ — hasta los 50°
        if (absLat < 60) return 2400;        // 1,5″ — hasta los 60°
        if (absLat < 70) return 1800;        // 2″
        if (absLat < 80) return 1200;        // 3″
        if (absLat < 85) return 720;         // 5″
        return 360;                          // 10″
    }

    /// <summary>
    /// Cuadrangulita de la fuente pedida; si Copernicus no la tiene se prueba SRTM y, si
    /// tampoco, queda el mar en cota 0.
    /// </summary>
    private static async Task<ElevationTile> LoadTileAsync(PointSourceMode fuente, int top, int oeste, (int FilaMin, int FilaMax, int ColMin, int ColMax) rango, int porGradoLng, string nombre,
        int n, int total, IProgress<ProgressReport>? progreso, CancellationToken ct)
    {
        // Only Copernicus mode tries Copernicus; any other mode goes straight to SRTM.
        if (fuente == PointSourceMode.Copernicus)
        {
            // Columns are passed in arc-seconds (3600 per degree); LoadCopernicusAsync maps them to the file's own pixels.
            var cuadro = await LoadCopernicusAsync(top, oeste, (rango.FilaMin, rango.FilaMax, (int)((long)rango.ColMin * 3600 / porGradoLng),
                (int)(((long)rango.ColMax * 3600 + porGradoLng - 1) / porGradoLng)), nombre, n, total, progreso, ct).ConfigureAwait(false);
            if (cuadro != null) return cuadro;
        }

        // The sea tile returns 0 for every position, so its declared densities never change the
        // result.
        return await LoadSrtmAsync(top, oeste, nombre, n, total, progreso, ct).ConfigureAwait(false) ?? new ElevationTile(NombreMar, static (_, _) => 0f, 3600, 3600);
    }

    private static async Task<ElevationTile?> LoadCopernicusAsync(int top, int oeste, (int FilaMin, int FilaMax, int ColMin, int ColMax) rango, string nombre,
        int n, int total, IProgress<ProgressReport>? progreso, CancellationToken ct)
    {
        // top is the north edge, so top - 1 gives the south edge used in the file name.
        var latTexto = (top - 1 < 0 ? StringTable.GetString2399() : StringTable.GetCachedString1124())
            + Math.Abs(top - 1).ToString(StringTable.GetString2400(), CultureInfo.InvariantCulture);
        var lonTexto = (oeste < 0 ? StringTable.GetString2402() : StringTable.GetString2401())
            + Math.Abs(oeste).ToString(StringTable.GetString2403(), CultureInfo.InvariantCulture);
        var archivo = StringTable.GetString9104() + latTexto + StringTable.GetString9105() + lonTexto + StringTable.GetString9106();
        var url = string.Format(CultureInfo.InvariantCulture, UrlCopernicus, archivo);

        var carpeta = DirectorioCache("copernicus");
        // A marker file records a square the source lacks, so it is never requested again while
        // the marker exists.
        var destinoMarca = Path.Combine(carpeta, archivo + ".nodata");
        if (File.Exists(destinoMarca)) return null; // ya se supo que Copernicus no la tiene

        ReportProgress(progreso, $"Bajando {NombreCopernicus} de {nombre} ({n} de {total})…", n - 1, total);
        var destinoTif = Path.Combine(carpeta, archivo + ".tif");
        var raw = File.Exists(destinoTif) ? File.ReadAllBytes(destinoTif) : null;
        // A cached header that no longer parses leaves cabecera null, which forces a new download.
        var cabecera = raw == null ? null : TiffImage.LoadTiff(raw);
        if (cabecera == null)
        {
            // de la más corta a la más larga — la primera que dé una cabecera válida gana
            foreach (var lado in new[] { 65_536, 1_048_576 })
            {
                // The header is read from offset 0, first 64 KiB and then 1 MiB. A null response
                // at either size is taken as a missing square and recorded with a marker; only the
                // header bytes are cached as the .tif.
                raw = await DownloadAsync(url, 0, lado - 1, ct).ConfigureAwait(false);
                if (raw == null)
                {
                    File.WriteAllText(destinoMarca, "");
                    return null;
                }
                cabecera = TiffImage.LoadTiff(raw);
                if (cabecera != null) break;
            }
            if (cabecera == null) throw new InvalidDataException(
                "No se identificó la cabecera del GeoTIFF " + archivo + StringTable.GetCachedString1038());
            WriteAtomic(destinoTif, raw!);
        }

        // Teselitas que cubren el rectángulo
        var bloques = new Dictionary<int, float[]>();
        // Converts the arc-second column range into the file's pixels and then into block indices,
        // clamped to the block grid. For example, with 1024-pixel blocks and 3600 pixels per
        // degree, ColMin=1000 and ColMax=3599 give block columns 0 to 3.
        var porGradoNativo = (int)Math.Round(1 / cabecera.PasoX);
        var columnaMin = (int)((long)rango.ColMin * porGradoNativo / 3600) / cabecera.AnchoTesela;
        var columnaMax = Math.Min(cabecera.TeselasPorFila - 1, (int)(((long)rango.ColMax * porGradoNativo + 3599) / 3600) / cabecera.AnchoTesela);
        var filaMin = rango.FilaMin / cabecera.AltoTesela;
        var filaMax = Math.Min((cabecera.Alto - 1) / cabecera.AltoTesela, rango.FilaMax / cabecera.AltoTesela);
        var totalTeselitas = (columnaMax - columnaMin + 1) * (filaMax - filaMin + 1);
        var hecha = 0;
        for (var fila = filaMin; fila <= filaMax; fila++)
            for (var col = columnaMin; col <= columnaMax; col++)
            {
                ct.ThrowIfCancellationRequested();

                var indice = fila * cabecera.TeselasPorFila + col;
                var destino = Path.Combine(carpeta, $"{archivo}_{indice}.gz");
                var bytes = File.Exists(destino) ? File.ReadAllBytes(destino) : null;
                // A cached block is reused only if its length equals the header's byte count. The
                // range request is inclusive, from offset to offset + bytes - 1, and hecha counts
                // only real downloads.
                if (bytes == null || bytes.Length != cabecera.Bytes[indice])
                {
                    hecha++;
                    ReportProgress(progreso, $"Descargando {NombreCopernicus} de {nombre} [{hecha}/{totalTeselitas}] ({cabecera.Bytes[indice] / 1.048576e6:0.#} MB)…",
                        n - 1, total);
                    bytes = await DownloadAsync(
                        url,
                        cabecera.Desplazamientos[indice], cabecera.Desplazamientos[indice] + cabecera.Bytes[indice] - 1, ct).ConfigureAwait(false)
                        ?? throw new InvalidDataException("No se recibió la teselita de " + archivo + StringTable.GetCachedString1038());
                    WriteAtomic(destino, bytes);
                }
                // Every covered block is decoded into memory, whether it came from the cache or
                // the network.
                bloques[indice] = cabecera.DecodeTile(bytes);
            }

        TiffImage tiff = cabecera;
        // The longitude density comes from the pixel step, e.g. PasoX = 1/2400 gives 2400;
        // latitude is fixed at 3600.
        var porGrado = (int)Math.Round(1 / tiff.PasoX);
        return new ElevationTile(NombreCopernicus, (f, c) =>
        {
            // Maps a pixel to its block and its position inside that block. With 1024×1024 blocks
            // and 4 per row, f=1500 and c=2100 give block 6 at index 476*1024+52. Pixels outside
            // the image or in blocks not loaded return NaN.
            if (f < 0 || c < 0 || f >= tiff.Alto || c >= tiff.Ancho) return float.NaN;
            var t = f / tiff.AltoTesela * tiff.TeselasPorFila + c / tiff.AnchoTesela;
            return bloques.TryGetValue(t, out var bloque) ? bloque[f % tiff.AltoTesela * tiff.AnchoTesela + c % tiff.AnchoTesela] : float.NaN;
        }, 3600, porGrado);
    }

    /// <summary>
    /// SRTM 1″ de la cuadrangulita, bajado comprimido en gzip y decodificado fuera del hilo actual.
    /// </summary>
    private static async Task<ElevationTile?> LoadSrtmAsync(int top, int oeste, string nombre,
        int n, int total, IProgress<ProgressReport>? progreso, CancellationToken ct)
    {
        // The first three characters of the name become the folder part of the SRTM URL.
        var prefijo = nombre.Substring(0, 3);
        var carpeta = DirectorioCache("srtm");
        var destinoGz = Path.Combine(carpeta, nombre + ".hgt.gz");
        var destinoMarca = Path.Combine(carpeta, nombre + ".nodata");
        if (File.Exists(destinoMarca)) return null;

        var gz = File.Exists(destinoGz) ? File.ReadAllBytes(destinoGz) : null;
        if (gz == null)
        {
            ReportProgress(progreso, $"Bajando {nombre} «{NombreSrtm}» ({n} de {total})…", n - 1, total);
            // Passing -1 for both range ends asks for the whole file rather than a byte range.
            gz = await DownloadAsync(string.Format(CultureInfo.InvariantCulture, UrlSrtm, prefijo, nombre), -1, -1, ct).ConfigureAwait(false);
            if (gz == null)
            {
                File.WriteAllText(destinoMarca, "");
                return null;
            }
            WriteAtomic(destinoGz, gz);
        }

        // Decompression and decoding run on the thread pool; the token is passed only to Task.Run.
        var z = await Task.Run(() => HeightmapCodec.DecodeHeightmap(HeightmapCodec.GzipDecompress(gz), out _), ct).ConfigureAwait(false);
        // The side length comes from the sample count. For 3601×3601 samples, lado=3601 and
        // lastIndex=3600, so rows and columns pass unscaled when 3600 per degree is requested.
        var lado = (int)Math.Round(Math.Sqrt(z.Length));
        var lastIndex = lado - 1;
        return new ElevationTile(NombreSrtm, (f, c) => f < 0 || c < 0 || f >= lado || c >= lado ? float.NaN : z[f * lado + c], lastIndex, lastIndex);
    }

    /// <summary>
    /// The data is written to a temporary sibling and then moved into place, so the final name
    /// never holds a partly written file. Errors are logged and swallowed: the caller still uses
    /// the bytes in memory, and the next run downloads them again.
    /// </summary>
    private static void WriteAtomic(string ruta, byte[] datos)
    {
        try
        {
            var temporal = ruta + StringTable.DecodedString174();
            File.WriteAllBytes(temporal, datos);
            if (File.Exists(ruta)) File.Delete(ruta);
            File.Move(temporal, ruta);
        }
        catch (Exception e)
        {
            Diagnostics2.ErrorLogger.LogException(StringTable.GetString2396(), StringTable.GetString2398(), e);
        }
    }

    private static void ReportProgress(IProgress<ProgressReport>? p, string mensaje, int actual, int total)
    {
        if (p == null) return;
        p.Report(new ProgressReport { Message = mensaje, Current = actual, Total = total });
    }

    private static string TileName(int lat, int lon) =>
        (lat < 0 ? StringTable.GetString2399() : StringTable.GetCachedString1124())
        + Math.Abs(lat).ToString(StringTable.GetString2400(), CultureInfo.InvariantCulture)
        + (lon < 0 ? StringTable.GetString2402() : StringTable.GetString2401())
        + Math.Abs(lon).ToString(StringTable.GetString2403(), CultureInfo.InvariantCulture);

    /// <summary>
    /// Rounds toward negative infinity for positive b: FloorDiv(-1, 3600) is -1, whereas C# -1 /
    /// 3600 is 0.
    /// </summary>
    private static long FloorDiv(long a, long b) => a >= 0 ? a / b : -((-a + b - 1) / b);

    /// <summary>
    /// Wraps a source's sample function, which works in the source's own row and column units,
    /// together with that source's samples per degree.
    /// </summary>
    private sealed class ElevationTile
    {
        private readonly Func<int, int, float> _valor;
        private readonly int _porGradoLat;
        private readonly int _porGradoLng;

        public ElevationTile(string fuente, Func<int, int, float> valor, int porGradoLat, int porGradoLng)
        {
            Fuente = fuente;
            _valor = valor;
            _porGradoLat = porGradoLat;
            _porGradoLng = porGradoLng;
        }

        public string Fuente { get; }

        public float SampleScaled(int fila, int col, int porGradoLngPedido)
        {
            // Converts the grid's offsets into the tile's units. For example, an SRTM fallback at
            // 3600 per degree, asked for 2400 per degree, maps col 1200 to round(1200*3600/2400) =
            // 1800.
            var f = _porGradoLat == 3600 ? fila : (int)Math.Round((double)fila * _porGradoLat / 3600);
            var c = _porGradoLng == porGradoLngPedido ? col : (int)Math.Round((double)col * _porGradoLng / porGradoLngPedido);
            return _valor(f, c);
        }
    }
}
