namespace RalnoVan;

/// <summary>Armado propuesto para una placa: recubrimiento, malla del alma, núcleos de borde y sus estribos.</summary>
public sealed class SugerenciaPlaca
{
    public double RecubrimientoMm { get; set; }
    public SugerenciaMalla Alma { get; set; } = new SugerenciaMalla();
    public bool DosCortinas { get; set; }
    public BarraRebar? Borde { get; set; }
    public int BarrasBorde { get; set; }
    public SugerenciaEstribos Estribos { get; set; } = new SugerenciaEstribos();
}
