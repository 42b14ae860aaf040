namespace RalnoVan;

/// <summary>Estribos propuestos: barra, texto de distribución y separaciones por zona (mm).</summary>
public sealed class SugerenciaEstribos
{
    public BarraRebar? Barra { get; set; }
    public string Distribucion { get; set; } = "";
    public double ConfinadoMm { get; set; }
    public double ZonaMm { get; set; }
    public double CentralMm { get; set; }
}
