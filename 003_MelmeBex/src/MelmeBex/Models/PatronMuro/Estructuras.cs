/*
 * Holds the plain data passed between pattern generation and its preview. Positions are UV points
 * in metres on the wall face. Openings are axis-aligned boxes. An image is reduced to a luminance
 * grid that can be sampled. One mutable settings object describes a whole pattern. The results are
 * collected as cells with depth, loops grouped for extrusion, and a preview summary holding cells,
 * openings and counters.
 */
using System;
using System.Collections.Generic;

namespace MelmeBex.Models.PatronMuro;

/// <summary>Un vértice del patrón en coordenadas del muro (metros), con marca de suavidad para elipses reales.</summary>
public readonly struct PuntoUV
{
    /// <summary>
    /// Vertices made this way have Suave set to false, so they are treated as ends of straight
    /// segments.
    /// </summary>
    public PuntoUV(double u, double v) : this(u, v, suave: false) { }
    public PuntoUV(double u, double v, bool suave) { U = u; V = v; Suave = suave; }
    /// <summary>En coordenadas de muro de plano (parámetros de la cara): distancia desde la izquierda del panel.</summary>
    public double U { get; }
    /// <summary>Distancia desde la base del panel.</summary>
    public double V { get; }
    /// <summary>True si el vértice pertenece a un tramo curvo (elipse) y hay que aproximarlo de forma continua.</summary>
    public bool Suave { get; }
}

/// <summary>Hueco de la pared donde no se genera nada (un vano colocado por el usuario).</summary>
public sealed class VanoPatron
{
    /// <summary>
    /// The corners are sorted, so the argument order does not matter: (3, 1, 2, 0) gives U0 = 1, U1
    /// = 3, V0 = 0, V1 = 2.
    /// </summary>
    public VanoPatron(double u0, double u1, double v0, double v1)
    { U0 = Math.Min(u0, u1); U1 = Math.Max(u0, u1); V0 = Math.Min(v0, v1); V1 = Math.Max(v0, v1); }
    public double U0 { get; } public double U1 { get; } public double V0 { get; } public double V1 { get; }
}

/// <summary>Luminancia de una imagen, remuestreada y lista para consultar.</summary>
public sealed class MapaImagen
{
    public MapaImagen(int ancho, int alto, double[] luminancia)
    {
        // More than ancho*alto values are accepted; Muestrear never reads past index ancho*alto -
        // 1.
        if (ancho < 1 || alto < 1 || luminancia == null || luminancia.Length < ancho * alto)
            throw new ArgumentException("Mapa de imagen incompleto");
        // The array is kept as given, not copied, so later changes by the caller show through.
        Ancho = ancho; Alto = alto; Luminancia = luminancia;
    }
    public int Ancho { get; }
    public int Alto { get; }
    /// <summary>
    /// Row-major order: pixel (x, y) is at y*Ancho + x, and row 0 is the top row.
    /// </summary>
    public double[] Luminancia { get; }

    /// <summary>Luminancia bilineal en <paramref name="nu"/>, <paramref name="nv"/> de 0 a 1 del panel; fila 0 = arriba.</summary>
    public double Muestrear(double nu, double nv)
    {
        // Clamping to 0–1 keeps every computed index inside the grid.
        nu = nu < 0 ? 0 : nu > 1 ? 1 : nu;
        nv = nv < 0 ? 0 : nv > 1 ? 1 : nv;
        // V grows upward but rows grow downward, so nv is flipped. With Ancho 3, Alto 2, nu 0.5
        // and nv 0.25, this gives x = 1 and y = 0.75.
        double x = nu * (Ancho - 1), y = (1 - nv) * (Alto - 1);
        int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
        // On the last column or row the neighbour index is clamped to itself, and the fraction is
        // 0 there.
        int x1 = Math.Min(Ancho - 1, x0 + 1), y1 = Math.Min(Alto - 1, y0 + 1);
        double fx = x - x0, fy = y - y0;
        double a = Luminancia[y0 * Ancho + x0], b = Luminancia[y0 * Ancho + x1];
        double c = Luminancia[y1 * Ancho + x0], d = Luminancia[y1 * Ancho + x1];
        // The value is interpolated along x on both rows, then between the rows. With a=0, b=1,
        // c=0.5, d=1 and fx=fy=0.5: arriba 0.5, abajo 0.75, result 0.625.
        double arriba = a + (b - a) * fx, abajo = c + (d - c) * fx;
        return arriba + (abajo - arriba) * fy;
    }
}

/// <summary>Todos los parámetros que definen un patrón: forma, distribución, capas, relleno, profundidad y ruido.</summary>
public sealed class PatronMuroConfig
{
    /// <summary>
    /// With these defaults a new config is a hexagon pattern of holes on the exterior face.
    /// </summary>
    public TipoPatron Tipo { get; set; } = TipoPatron.Hexagono;
    public DistribucionPatron Distribucion { get; set; } = DistribucionPatron.Auto;
    public ModoPatron Modo { get; set; } = ModoPatron.Vacios;
    public CaraPatron Cara { get; set; } = CaraPatron.Exterior;
    /// <summary>Tamaño de la pieza, en metros.</summary>
    public double EscalaBase { get; set; } = 2.5;
    /// <summary>Proporción de la pieza (1 = neutra).</summary>
    public double Proporcion { get; set; } = 1.0;
    /// <summary>Fracción del paso que ocupan las piezas (0–1).</summary>
    public double Relleno { get; set; } = 0.68;
    /// <summary>Espesor máximo de las piezas en la dirección normal a la cara (cm).</summary>
    public double EspesorMaxCm { get; set; } = 20;
    /// <summary>Margen mínimo de cada pieza al borde del panel (cm).</summary>
    public double MargenCm { get; set; } = 15;
    /// <summary>
    /// True by default, unlike the other switches, which start off.
    /// </summary>
    public bool RespetarVanos { get; set; } = true;
    public bool Desvanecer { get; set; }
    public OrigenDesvanecido Origen { get; set; } = OrigenDesvanecido.Curva;
    /// <summary>Cuánto de agresivo es el desvanecido.</summary>
    public double Intensidad { get; set; } = 0.75;
    /// <summary>Variación de posición por pieza, como fracción del paso (0 = sin variación).</summary>
    public double IntensidadPosiciones { get; set; } = 0.35;
    public bool AleatorizarPosiciones { get; set; }
    public double IntensidadEspesor { get; set; } = 0.35;
    public bool AleatorizarEspesor { get; set; }
    public double AnguloGrados { get; set; }
    /// <summary>Giro de todo el campo, en grados, dado aparte del de cada pieza.</summary>
    public double GiroCampoGrados { get; set; }
    /// <summary>Giro propio de cada pieza, en grados.</summary>
    public double RotacionGrados { get; set; }
    /// <summary>Invierte el sentido del desvanecido.</summary>
    public bool Invertir { get; set; }
    /// <summary>Mapa de luminancia opcional que modula las piezas.</summary>
    public MapaImagen Imagen { get; set; }
    /// <summary>
    /// Every new config starts with the same fixed seed value.
    /// </summary>
    public int Semilla { get; set; } = 2772;
    public int CeldasVoronoi { get; set; } = 25;

    /// <summary>
    /// Shallow copy: the copy shares the same MapaImagen instance, and every other member is a
    /// value type.
    /// </summary>
    public PatronMuroConfig Clonar() => (PatronMuroConfig)MemberwiseClone();
}

/// <summary>
/// One generated piece: its outline, a scale factor and a depth. The list of points is kept as
/// given.
/// </summary>
public sealed class CeldaPatron
{
    public CeldaPatron(IReadOnlyList<PuntoUV> puntos, double factor, double profundidadM)
    { Puntos = puntos; Factor = factor; ProfundidadM = profundidadM; }
    public IReadOnlyList<PuntoUV> Puntos { get; }
    /// <summary>Factor de escala de la pieza (0–1).</summary>
    public double Factor { get; }
    public double ProfundidadM { get; }
}

/// <summary>Lazos que se extruyen juntos entre dos profundidades.</summary>
public sealed class GrupoExtrusion
{
    /// <summary>
    /// Starts empty and callers add loops to it. The reference is read-only, but the list itself
    /// can be changed.
    /// </summary>
    public List<IReadOnlyList<PuntoUV>> Lazos { get; } = new();
    /// <summary>
    /// Unlike VanoPatron, the two depths are stored in the order given, without sorting.
    /// </summary>
    public GrupoExtrusion(double inicioM, double finM) { InicioM = inicioM; FinM = finM; }
    public double InicioM { get; }
    public double FinM { get; }
}

/// <summary>
/// Result of a preview pass. The lists start empty and the counters start at zero, and they are
/// filled as the pattern is built.
/// </summary>
public sealed class PatronMuroPreview
{
    /// <summary>Contorno real de la cara, si se conoce.</summary>
    public MelmeBex.Models.MuroCara.ContornoCara? Contorno { get; set; }
    /// <summary>Celdas del patrón.</summary>
    public List<CeldaPatron> Celdas { get; } = new();
    public double AnchoM { get; set; }
    public double AltoM { get; set; }
    public double MargenM { get; set; }
    public double PasoM { get; set; }
    /// <summary>Piezas descartadas.</summary>
    public int Descartadas { get; set; }
    public List<VanoPatron> Vanos { get; } = new();
    /// <summary>
    /// A count kept next to the Vanos list itself.
    /// </summary>
    public int EnVanos { get; set; }
    /// <summary>True si la vista previa no incluye todas las piezas.</summary>
    public bool Truncado { get; set; }
}
