/*
 * Links two nodes with a section and a material, holds the end releases, and stores the forces,
 * moments and utilisation written after analysis and design. The derived properties reduce end
 * moments and shears to absolute maxima. Length and DirectionVector read the node coordinates on
 * every call, so NodeI and NodeJ must be assigned before either is used.
 */
namespace RalnoVan.Models.IngEstruc;

/// <summary>
/// Elemento estructural: columna, viga, viga de cimentación, pilote o muro.
/// </summary>
public sealed class StructuralElement
{
    public int         Id      { get; set; }
    public string      Label   { get; set; } = "";
    public ElementType Type    { get; set; }

    // Nodos
    public StructuralNode NodeI { get; set; } = null!;
    public StructuralNode NodeJ { get; set; } = null!;

    // Propiedades físicas
    public CrossSection       Section  { get; set; } = null!;
    public StructuralMaterial Material { get; set; } = null!;

    // Liberaciones de momento
    public ReleaseType ReleaseI { get; set; } = ReleaseType.Fixed;
    public ReleaseType ReleaseJ { get; set; } = ReleaseType.Fixed;

    // Resultados de esfuerzos (se llenan al analizar)
    public double AxialForce   { get; set; }   // N
    public double ShearY       { get; set; }   // Vy
    public double ShearZ       { get; set; }   // Vz
    public double MomentX      { get; set; }   // Mx
    public double MomentY_I    { get; set; }   // M alrededor Y en nodo I
    public double MomentY_J    { get; set; }   // M alrededor Y en nodo J
    public double MomentZ_I    { get; set; }   // M alrededor Z en nodo I
    public double MomentZ_J    { get; set; }   // M alrededor Z en nodo J
    public double WLocalY      { get; set; }   // kN/m  Y local
    public double WLocalZ      { get; set; }   // kN/m  Z local

    public double UtilizationRatio { get; set; }
    public bool   IsDesigned       { get; set; }
    public ElementDesignResult? Design { get; set; }
    public string DesignStatus     { get; set; } = "Sin diseño";

    public double MomentYMax => Math.Max(Math.Abs(MomentY_I), Math.Abs(MomentY_J));
    public double MomentZMax => Math.Max(Math.Abs(MomentZ_I), Math.Abs(MomentZ_J));
    public double MomentMax  => Math.Max(MomentYMax, MomentZMax);
    public double ShearMax   => Math.Max(Math.Abs(ShearY), Math.Abs(ShearZ));

    /// <summary>
    /// A tie counts as bending about Y because the comparison is ≥.
    /// </summary>
    public bool FlexionEnEjeY => MomentYMax >= MomentZMax;

    /// <summary>
    /// Longitud del elemento (m): distancia entre <c>NodeI</c> y <c>NodeJ</c>.
    /// </summary>
    public double Length => NodeI.DistanceTo(NodeJ);

    /// <summary>Vector unitario de dirección (I → J).</summary>
    public (double cx, double cy, double cz) DirectionVector()
    {
        double L = Length;
        // A zero-length element returns the global Z axis instead of dividing by zero.
        if (L < 1e-9) return (0, 0, 1);
        return ((NodeJ.X - NodeI.X) / L,
                (NodeJ.Y - NodeI.Y) / L,
                (NodeJ.Z - NodeI.Z) / L);
    }
}
