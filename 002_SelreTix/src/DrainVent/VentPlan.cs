/*
 * Holds the result for one fixture: status and reason, the chosen stack with its run and allowed
 * maximum, and the vent diameter and height together with the roof and opening data that set them.
 */
namespace DrainVent;

/// <summary>
/// Lo que se resuelve para un aparato: su estado, el stack elegido y las
/// medidas del venteo.
/// </summary>
public sealed class VentPlan
{
    public Fixture? Aparato { get; set; }
    /// <summary>
    /// Starts as NoResoluble, so a plan whose status is never set counts among
    /// VentPlanSet.Fallidos.
    /// </summary>
    public VentStatus Estado { get; set; } = VentStatus.NoResoluble;
    public ReasonCode Motivo { get; set; } = ReasonCode.Ninguno;
    public Stack? Stack { get; set; }
    public double RecorridoM { get; set; }
    public double DistanciaMaxM { get; set; }

    /// <summary>De dónde sale la distancia máxima aplicada.</summary>
    public string Fuente { get; set; } = string.Empty;

    public double DiametroVenteoMm { get; set; }
    public bool DiametroFueraDeTabla { get; set; }
    public double AlturaVenteoM { get; set; }
    /// <summary>
    /// The margin actually applied: the terrace value when the roof is walkable, otherwise the
    /// plain roof value.
    /// </summary>
    public double SobreCubiertaM { get; set; }
    public bool PorTerraza { get; set; }

    /// <summary>Si la altura la fija una abertura cercana y no la cubierta.</summary>
    public bool Manda060 { get; set; }

    /// <summary>
    /// Stays Ninguna unless an opening, not the roof, sets the height.
    /// </summary>
    public OpeningCategory OrigenSetback { get; set; } = OpeningCategory.Ninguna;
    /// <summary>
    /// True when the openings could not be checked, so even a roof-governed height may not be
    /// final.
    /// </summary>
    public bool SetbackIncierto { get; set; }

    /// <summary>Planes que acaban creando algo.</summary>
    public bool Crea =>
        Estado == VentStatus.ConectaAStack || Estado == VentStatus.VenteoPropio;
}
