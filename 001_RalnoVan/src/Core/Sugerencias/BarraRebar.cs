namespace RalnoVan;

/// <summary>Una barra disponible: nombre del tipo en el modelo, etiqueta corta y diámetro.</summary>
public sealed class BarraRebar
{
    public string Nombre { get; set; } = "";
    public string Etiqueta { get; set; } = "";
    public double DiametroMm { get; set; }
    /// <summary>Área de la barra (cm²).</summary>
    public double AreaCm2 => System.Math.PI * DiametroMm * DiametroMm / 400;
}
