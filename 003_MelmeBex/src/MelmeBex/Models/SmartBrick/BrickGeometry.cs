/*
 * Defines the plain data passed into and out of the brick wall engine: a small 3D vector, the wall
 * axis, the request with default brick and joint sizes, courses of placed units, quantities,
 * progress reports and a success-or-error wrapper. Only Pt3 carries logic; the other types are
 * mutable holders whose lists and nested objects start non-null.
 */
using System;
using System.Collections.Generic;

namespace MelmeBex.Models.SmartBrick;

/// <summary>Vector 3D mínimo.</summary>
public readonly struct Pt3
{
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public Pt3(double x, double y, double z) { X = x; Y = y; Z = z; }

    /// <summary>
    /// Component-wise addition, subtraction and scaling; each returns a new value because Pt3 is
    /// immutable.
    /// </summary>
    public static Pt3 operator +(Pt3 a, Pt3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Pt3 operator -(Pt3 a, Pt3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Pt3 operator *(Pt3 a, double s) => new(a.X * s, a.Y * s, a.Z * s);
    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
    /// <summary>Devuelve el vector normalizado o el propio si su longitud es ~0.</summary>
    public Pt3 Normalized()
    {
        double l = Length;
        // Below 1e-9 the vector comes back unchanged, so a zero vector stays zero instead of
        // turning into NaN.
        return l < 1e-9 ? this : new Pt3(X / l, Y / l, Z / l);
    }
    /// <summary>
    /// Three decimals, for display only.
    /// </summary>
    public override string ToString() => $"({X:F3}, {Y:F3}, {Z:F3})";
}

/// <summary>Eje del muro del que se calcula la malla.</summary>
public sealed class WallAxis
{
    /// <summary>Punto inicial del eje.</summary>
    public Pt3 Start { get; set; }

    /// <summary>Punto final del eje.</summary>
    public Pt3 End { get; set; }

    /// <summary>Dirección del eje (vector unitario), hacia el segundo punto.</summary>
    public Pt3 Direction { get; set; }

    /// <summary>Normal del muro, perpendicular a <see cref="Direction"/>.</summary>
    public Pt3 Normal { get; set; }

    /// <summary>Longitud del eje.</summary>
    public double Length { get; set; }

    /// <summary>Cota de base del muro.</summary>
    public double BaseZ { get; set; }

    /// <summary>Anchura de los pilares.</summary>
    public double ColumnWidth { get; set; }

    /// <summary>Cota de tope del muro, opcional.</summary>
    public double? TopeZ { get; set; }
}

/// <summary>Parámetros de una petición al motor de fábrica de muro.</summary>
public sealed class BrickWallRequest
{
    /// <summary>Eje del muro.</summary>
    public WallAxis Axis { get; set; } = new();

    /// <summary>Largo del ladrillo.</summary>
    public double BrickLength { get; set; } = 0.24;
    /// <summary>Ancho del ladrillo, el que fija el grosor del paño.</summary>
    public double BrickWidth { get; set; } = 0.13;
    /// <summary>Alto del ladrillo.</summary>
    public double BrickHeight { get; set; } = 0.09;
    /// <summary>Junta de mortero horizontal.</summary>
    public double JointHorizontal { get; set; } = 0.015;
    /// <summary>Junta de mortero vertical.</summary>
    public double JointVertical { get; set; } = 0.015;
    /// <summary>Aparejo a aplicar.</summary>
    public BrickBond Bond { get; set; } = BrickBond.Soga;

    /// <summary>Alineación del eje respecto al muro.</summary>
    public WallAlignment Alignment { get; set; } = WallAlignment.Centro;
    /// <summary>Alto total del alzado.</summary>
    public double CustomHeight { get; set; } = 2.4;
    /// <summary>
    /// With the default Hiladas, PatronesLadrillo.Colocar produces no pieces; the other patterns
    /// get a 2D layout there.
    /// </summary>
    public PatronColocacion Patron { get; set; } = PatronColocacion.Hiladas;
    /// <summary>Profundidad del dentado.</summary>
    public double DentadoM { get; set; } = 0.050;

    /// <summary>
    /// Nullable; null leaves it unset.
    /// </summary>
    public double? AlignFacePerpM { get; set; }

    /// <summary>Opcional: integrar en el muro anfitrión.</summary>
    public bool EmbedInHostWall { get; set; }

    public bool ReachTop { get; set; }

    /// <summary>
    /// Switches the toothing on; its depth comes from DentadoM, 0.050 by default.
    /// </summary>
    public bool Dentado { get; set; }

    /// <summary>
    /// Null when no panel placement is given.
    /// </summary>
    public PanoColocado? Pano { get; set; }
}

/// <summary>Posición y presencia de un ladrillo.</summary>
public sealed class BrickUnit
{
    /// <summary>Punto de inserción del ladrillo.</summary>
    public Pt3 Origin { get; set; }

    /// <summary>Giro en planta en radianes.</summary>
    public double Rotation { get; set; }

    /// <summary>Desplazamiento perpendicular del ladrillo.</summary>
    public double Perp { get; set; }

    /// <summary>Colocación en planta respecto al eje: a soga o a tizón.</summary>
    public Colocacion Colocacion { get; set; } = Colocacion.Soga;
}

/// <summary>Hilada horizontal con sus piezas.</summary>
public sealed class BrickCourse
{
    /// <summary>
    /// Index and Elevation locate the course; Units holds its bricks and starts empty.
    /// </summary>
    public int Index { get; set; }
    public double Elevation { get; set; }
    public List<BrickUnit> Units { get; set; } = new();

    /// <summary>Hilada del patrón de colocación, si la hay.</summary>
    public HiladaPatron? Patron { get; set; }
}

/// <summary>Cantidades del muro, sin depender de la UI.</summary>
public sealed class BrickQuantities
{
    /// <summary>Total de ladrillos colocados.</summary>
    public int TotalBricks { get; set; }
    public int Courses { get; set; }
    public double AreaM2 { get; set; }
    /// <summary>Mortero total en m³.</summary>
    public double MortarM3 { get; set; }
    public double WeightKg { get; set; }
}

/// <summary>Resultado del motor de fábrica de muro.</summary>
public sealed class BrickLayoutResult
{
    /// <summary>Hiladas ordenadas de abajo arriba.</summary>
    public List<BrickCourse> CoursesList { get; set; } = new();

    /// <summary>
    /// Starts as an empty quantities object, so a fresh result never has null quantities.
    /// </summary>
    public BrickQuantities Quantities { get; set; } = new();

    /// <summary>Espesor efectivo del paño en metros.</summary>
    public double EspesorMuroM { get; set; }
}

/// <summary>
/// Progreso de la inserción: una etapa y su fracción 0-1.
/// </summary>
public sealed class EngineProgress
{
    public string Stage { get; set; } = "";
    /// <summary>
    /// Not clamped here, so the 0-1 range depends on whoever reports progress.
    /// </summary>
    public double Fraction { get; set; }

    /// <summary>
    /// Leaves an empty stage and zero fraction.
    /// </summary>
    public EngineProgress() { }
    public EngineProgress(string stage, double fraction) { Stage = stage; Fraction = fraction; }
}

/// <summary>Resultado de una operación: un valor o un error textual.</summary>
public sealed class BrickResult<T>
{
    /// <summary>
    /// Setters are private, so a result can only be built through Ok or Fail.
    /// </summary>
    public bool Success { get; private set; }
    public string Error { get; private set; } = "";
    public T Value { get; private set; }
    /// <summary>
    /// Ok leaves Error empty and Fail leaves Value at default(T), so callers check Success before
    /// reading Value.
    /// </summary>
    public static BrickResult<T> Ok(T value) => new() { Success = true, Value = value };
    public static BrickResult<T> Fail(string error) => new() { Success = false, Error = error };
}
