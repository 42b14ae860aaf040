namespace RalnoVan;

/// <summary>Armado propuesto para una losa inclinada: recubrimiento y las tres mallas.</summary>
public sealed class SugerenciaArmado
{
    public double RecubrimientoMm { get; set; }
    public SugerenciaMalla Longitudinal { get; set; } = new SugerenciaMalla();
    public SugerenciaMalla Reparto { get; set; } = new SugerenciaMalla();
    public SugerenciaMalla Superior { get; set; } = new SugerenciaMalla();
}
