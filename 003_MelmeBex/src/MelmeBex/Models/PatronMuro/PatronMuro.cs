/*
 * Option enums for cutting a pattern into a wall or adding one onto it: void or solid mode, which
 * face, the base polygon shape, how the pieces are distributed, and where the fade starts. The
 * first member of each enum is its default.
 */
using Autodesk.Revit.DB;

namespace MelmeBex.Models.PatronMuro;

// ══════════════════════════════════════════════════════════════════
//  ENUMS
// ══════════════════════════════════════════════════════════════════

/// <summary>Modo del patrón: huecos o sólidos en el muro.</summary>
public enum ModoPatron { Vacios, Solidos }

/// <summary>Cara seleccionada: frente, dorso o ambas.</summary>
public enum CaraPatron { Exterior, Interior, Pasante }

/// <summary>Forma del polígono base del patrón.</summary>
public enum TipoPatron
{
    /// <summary>
    /// Each shape's numeric value follows the order in which it is declared, so inserting a new
    /// shape shifts the values of every shape after it.
    /// </summary>
    Rectangulo, Hexagono, Circulo, Triangulo,
    Paralelogramo, RectanguloRedondeado, RomboRedondeado, Estrella,
    Voronoi, Rombo, Octogono, Cruz,
    Capsula, Lente, Gota, Escama, Chevron, Flor, EstrellaOcho, Arco,
    Cuadrifolio, Trapecio, MediaLuna, Ola
}

/// <summary>Tipo de distribución de piezas en el muro.</summary>
public enum DistribucionPatron { Auto, Rejilla, Tresbolillo, Diagonal, Radial, Aleatoria, Ondas }

/// <summary>Punto de origen del desvanecimiento.</summary>
public enum OrigenDesvanecido
{
    SupIzquierda, SupDerecha, CentroSuperior, CentroDerecha,
    Linea, Curva, Centro, Inferior, Ruido, Bandas, Imagen
}
