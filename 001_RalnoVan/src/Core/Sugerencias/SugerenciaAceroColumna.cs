/*
 * Holds the column proposal that MotorSugerencias.Columna fills: bar, count, hook leg and ties,
 * with the areas in cm².
 */
namespace RalnoVan;

/// <summary>Acero propuesto para una columna; Fuente como en <see cref="SugerenciaAcero"/>.</summary>
public sealed class SugerenciaAceroColumna
{
    public double RecubrimientoMm { get; set; }
    public BarraRebar? Longitudinal { get; set; }
    public int Cantidad { get; set; }
    public double PataMm { get; set; }
    public SugerenciaEstribos Estribos { get; set; } = new SugerenciaEstribos();

    public string Fuente { get; set; } = "";
    public string Advertencia { get; set; } = "";
    public double AsRequeridaCm2 { get; set; }
    public double AsColocadaCm2 { get; set; }
    public double AsMinimaCm2 { get; set; }
    /// <summary>
    /// A ratio, not a percent: the placed area in cm² times 100 gives mm², which is then divided by
    /// the gross area in mm².
    /// </summary>
    public double Cuantia { get; set; }
}
