/*
 * Carries one sanitary fixture's drain diameter, vent flag, roof data and nearby openings, the
 * inputs from which VentSizing builds its plan.
 */
namespace DrainVent;

/// <summary>
/// Un aparato sanitario que se evalúa para ventilación. El venteo es por
/// aparato individual.
/// </summary>
public sealed class Fixture
{
    public long Id { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    public Point3 Punto { get; set; }
    /// <summary>
    /// Looked up in the distance table by FilaCriterio and multiplied by the settings fraction in
    /// PickCommercialDiameter.
    /// </summary>
    public double DiametroDesagueMm { get; set; }

    /// <summary>
    /// Si el aparato ya tiene venteo.
    /// </summary>
    public bool TieneVenteo { get; set; }

    /// <summary>Si hay una cubierta que evaluar.</summary>
    public bool HayCubierta { get; set; }

    /// <summary>
    /// Base height to which the roof or terrace margin is added; ApplyRoofAndOpeningLimits uses it
    /// without reading HayCubierta.
    /// </summary>
    public double CotaCubiertaM { get; set; }

    /// <summary>
    /// Si la cubierta es transitable (terraza).
    /// </summary>
    public bool CubiertaTransitable { get; set; }

    /// <summary>
    /// An empty list leaves the roof height in charge, and a null list is treated as empty.
    /// </summary>
    public System.Collections.Generic.List<Opening> AberturasCercanas { get; set; } =
        new System.Collections.Generic.List<Opening>();

    /// <summary>
    /// Falso cuando las aberturas cercanas no se pudieron verificar. Sin esto
    /// el criterio leería "ninguna ventana cerca"; así el setback queda
    /// marcado como incierto.
    /// </summary>
    public bool AberturasVerificables { get; set; } = true;
}
