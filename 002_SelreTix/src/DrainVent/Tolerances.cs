namespace DrainVent;

/// <summary>
/// Las holguras con que se decide una unión.
/// </summary>
public sealed class Tolerances
{
    /// <summary>La holgura entre dos tubos por debajo de la cual se funden.</summary>
    public double GapFusionableM { get; set; } = 0.05;

    /// <summary>Lo que se le deja de holgura a una vecina ajena.</summary>
    public double DesvioVecinoMaxM { get; set; } = 0.02;

    /// <summary>Cuántos grados se toleran fuera de la paralela.</summary>
    public double AnguloToleranciaGrados { get; set; } = 2.0;

    /// <summary>De este cambio de pendiente en adelante se avisa.</summary>
    public double CambioPendienteAvisoPct { get; set; } = 0.1;

    /// <summary>Cuánto difieren dos calibres y siguen siendo el mismo tamaño.</summary>
    public double ToleranciaCalibreM { get; set; } = 0.001;

    /// <summary>Desde qué desvío una vecina se tiene por afectada.</summary>
    public double EpsConexionM { get; set; } = 0.0005;
}
