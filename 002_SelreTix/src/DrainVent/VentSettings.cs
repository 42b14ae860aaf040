/*
 * Gathers the tunable criterion: distance table, vent diameter rules and height margins,
 * defaulting to VentSizing's standard table and constants.
 */
namespace DrainVent;

/// <summary>
/// El criterio con que se comprueba la distancia al stack, se dimensiona el
/// venteo y se fija su altura.
/// </summary>
public sealed class VentSettings
{
    /// <summary>
    /// Tabla "máximo" del recorrido entre aparato y stack.
    /// </summary>
    public System.Collections.Generic.List<DrainSizeRule> Distancias { get; set; } =
        VentSizing.StandardRules();

    /// <summary>
    /// Diámetro mínimo del venteo.
    /// </summary>
    public double DiametroMinimoMm { get; set; } = VentSizing.MINIMO_PERU_MM;

    /// <summary>
    /// Fracción del diámetro del desagüe que toma el venteo.
    /// </summary>
    public double FraccionDelDesague { get; set; } = 0.5;

    /// <summary>
    /// ToList copies COMERCIALES_MM into a new list, so editing it leaves the shared array
    /// untouched.
    /// </summary>
    public System.Collections.Generic.List<double> Comerciales { get; set; } =
        System.Linq.Enumerable.ToList(VentSizing.COMERCIALES_MM);

    /// <summary>
    /// These margins default to the same values as VentSizing's SOBRE_ constants;
    /// ApplyRoofAndOpeningLimits reads only these properties.
    /// </summary>
    public double SobreCubiertaM { get; set; } = 0.15;
    public double SobreTerrazaM { get; set; } = 1.8;
    public double SobreAberturaM { get; set; } = 0.6;
}
