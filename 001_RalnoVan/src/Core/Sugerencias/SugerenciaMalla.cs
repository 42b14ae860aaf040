/*
 * Plain settable data for one mesh, with no logic: a nullable bar, spacing and its limit in mm,
 * placed and minimum steel in cm² per metre, and Cuantia.
 */
namespace RalnoVan;

/// <summary>Malla propuesta para losas, muros y placas.</summary>
public sealed class SugerenciaMalla
{
    public BarraRebar? Barra { get; set; }
    public double SeparacionMm { get; set; }
    public double SeparacionMaximaMm { get; set; }
    public double AsColocadaCm2PorM { get; set; }
    public double AsMinimaCm2PorM { get; set; }
    public double Cuantia { get; set; }
}
