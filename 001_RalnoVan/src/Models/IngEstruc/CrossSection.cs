/*
 * Describes a member cross-section by its dimensions in millimetres and computes area, bending
 * inertias and torsion constant from the shape on every read. Rectangles and circles have their
 * own formulas. Every other shape falls back to the rectangle formulas using only B and H. The
 * preset factories return new rectangular sections.
 */
namespace RalnoVan.Models.IngEstruc;

public sealed class CrossSection
{
    public int          Id    { get; set; }
    public string       Name  { get; set; } = "";
    public SectionShape Shape { get; set; }

    public double B  { get; set; }   // dimensión 1 (mm)
    public double H  { get; set; }   // dimensión 2 (mm)
    public double Bf { get; set; }   // ala (solo I/T)
    public double Tf { get; set; }   // espesor ala
    public double Tw { get; set; }   // espesor alma

    // Propiedades calculadas (mm² / mm⁴)
    public double Area => ComputeArea();
    public double Ix   => ComputeIx();
    public double Iy   => ComputeIy();
    public double J    => ComputeJ();

    /// <summary>
    /// For a circle B is the diameter: B = 400 gives π·400²/4 ≈ 125,664 mm².
    /// </summary>
    private double ComputeArea() => Shape switch
    {
        SectionShape.Rectangular => B * H,
        SectionShape.Circular    => Math.PI * B * B / 4,
        _                        => B * H
    };

    private double ComputeIx() => Shape switch
    {
        SectionShape.Rectangular => B * H * H * H / 12.0,
        SectionShape.Circular    => Math.PI * Math.Pow(B, 4) / 64,
        _                        => B * H * H * H / 12.0
    };

    private double ComputeIy() => Shape switch
    {
        SectionShape.Rectangular => H * B * B * B / 12.0,
        SectionShape.Circular    => Math.PI * Math.Pow(B, 4) / 64,
        _                        => H * B * B * B / 12.0
    };

    /// <summary>
    /// Rectangles pass Min and Max, so J is the same whichever side is B; shapes outside the two
    /// named cases use Ix + Iy.
    /// </summary>
    private double ComputeJ() => Shape switch
    {
        SectionShape.Circular    => Math.PI * Math.Pow(B, 4) / 32,
        SectionShape.Rectangular => TorsionRectangular(Math.Min(B, H), Math.Max(B, H)),
        _                        => Ix + Iy
    };

    // Constante de torsión aproximada: J = β·h·b³, con b la dimensión menor
    // y h la mayor. β depende de la relación de aspecto.
    private static double TorsionRectangular(double menor, double mayor)
    {
        // A zero or negative side gives J = 0.
        if (menor <= 0 || mayor <= 0) return 0;
        double r = menor / mayor;
        // For 300 × 600: r = 0.5 and β = 1/3 − 0.21·0.5·(1 − 0.0625/12) ≈ 0.2289, so J ≈
        // 0.2289·600·300³ ≈ 3.71e9 mm⁴; a square section gives β ≈ 0.1408.
        double beta = 1.0 / 3.0 - 0.21 * r * (1 - Math.Pow(r, 4) / 12.0);
        return beta * mayor * menor * menor * menor;
    }

    // Secciones predefinidas
    public static CrossSection Column30x30() => new() { Id = 1, Name = "30x30 cm", Shape = SectionShape.Rectangular, B = 300, H = 300 };
    public static CrossSection Column40x40() => new() { Id = 2, Name = "40x40 cm", Shape = SectionShape.Rectangular, B = 400, H = 400 };
    public static CrossSection Beam25x50()   => new() { Id = 3, Name = "25x50 cm", Shape = SectionShape.Rectangular, B = 250, H = 500 };
    public static CrossSection Beam30x60()   => new() { Id = 4, Name = "30x60 cm", Shape = SectionShape.Rectangular, B = 300, H = 600 };
}
