/*
 * Describes an analysis material by its moduli, Poisson ratio, unit weight and strength, and
 * offers two factory methods for preset concrete and steel.
 */
namespace RalnoVan.Models.IngEstruc;

public sealed class StructuralMaterial
{
    public int          Id          { get; set; }
    public string       Name        { get; set; } = "";
    public MaterialType Type        { get; set; }
    public double       E           { get; set; }   // MPa
    public double       G           { get; set; }   // MPa
    public double       Nu          { get; set; }   // Coeficiente de Poisson
    public double       UnitWeight  { get; set; }   // kN/m³
    public double       Fc          { get; set; }   // MPa (solo concreto)
    public double       Fy          { get; set; }   // MPa (solo acero)

    // Materiales predefinidos
    public static StructuralMaterial Concrete25MPa() => new()
    {
        Id = 1, Name = "Concreto f'c=25 MPa", Type = MaterialType.Concrete,
        E = 25000, G = 10417, Nu = 0.2, UnitWeight = 25.0, Fc = 25, Fy = 0
    };

    /// <summary>
    /// Like the concrete preset, each call builds a new instance, so changes to a returned object
    /// do not affect later calls; the strength that does not apply to the material is set to 0.
    /// </summary>
    public static StructuralMaterial Steel4200() => new()
    {
        Id = 10, Name = "Acero A615 Gr.60", Type = MaterialType.Steel,
        E = 200000, G = 76923, Nu = 0.3, UnitWeight = 78.5, Fc = 0, Fy = 420
    };
}
