/*
 * Holds one node of the 3D model: its coordinates, six restraint flags, and the displacements,
 * rotations and reactions written back after analysis.
 */
namespace RalnoVan.Models.IngEstruc;

/// <summary>Nodo del modelo con grados de libertad y restricciones.</summary>
public sealed class StructuralNode
{
    public int    Id    { get; set; }
    public string Label { get; set; } = "";
    public double X     { get; set; }   // metros
    public double Y     { get; set; }   // metros
    public double Z     { get; set; }   // metros

    // Restricciones (true = apoyado)
    public bool FixUx { get; set; }
    public bool FixUy { get; set; }
    public bool FixUz { get; set; }
    public bool FixRx { get; set; }
    public bool FixRy { get; set; }
    public bool FixRz { get; set; }

    // Desplazamientos calculados (se llenan al analizar)
    public double DispUx { get; set; }
    public double DispUy { get; set; }
    public double DispUz { get; set; }
    public double RotRx  { get; set; }
    public double RotRy  { get; set; }
    public double RotRz  { get; set; }

    // Reacciones en apoyos (se llenan al analizar)
    public double ReacFx { get; set; }
    public double ReacFy { get; set; }
    public double ReacFz { get; set; }
    public double ReacMx { get; set; }
    public double ReacMy { get; set; }
    public double ReacMz { get; set; }

    /// <summary>
    /// Kept as a separate flag, not derived from the restraint flags or the reaction values.
    /// </summary>
    public bool HasReaction { get; set; } = false;

    /// <summary>
    /// IsFixed needs all six flags set; IsPinned needs the three translations fixed and all three
    /// rotations free, so any other mix makes both false.
    /// </summary>
    public bool IsFixed  => FixUx && FixUy && FixUz && FixRx && FixRy && FixRz;
    public bool IsPinned => FixUx && FixUy && FixUz && !FixRx && !FixRy && !FixRz;

    /// <summary>
    /// Straight-line distance in the coordinates' units; nodes at (0,0,0) and (3,0,4) are 5 apart.
    /// </summary>
    public double DistanceTo(StructuralNode other)
        => Math.Sqrt(Math.Pow(X - other.X, 2) + Math.Pow(Y - other.Y, 2) + Math.Pow(Z - other.Z, 2));
}
