namespace RalnoVan;

/// <summary>
/// Acero propuesto para una viga. Fuente vacía: propuesta por mínimos; si no, nombra de dónde
/// salen las áreas requeridas (fuerzas).
/// </summary>
public sealed class SugerenciaAcero
{
    public BarraRebar? Superior { get; set; }
    public int CantidadSuperior { get; set; }
    public BarraRebar? Inferior { get; set; }
    public int CantidadInferior { get; set; }
    public double PataMm { get; set; }
    public SugerenciaEstribos Estribos { get; set; } = new SugerenciaEstribos();
    public BarraRebar? Lateral { get; set; }
    public int LateralPorCara { get; set; }
    public double LateralSeparacionMm { get; set; }

    public string Fuente { get; set; } = "";
    public string Advertencia { get; set; } = "";
    public double AsRequeridaSupCm2 { get; set; }
    public double AsRequeridaInfCm2 { get; set; }
    public double AsColocadaCm2 { get; set; }
    public double AsColocadaInfCm2 { get; set; }
    public double AsMinimaCm2 { get; set; }
    public double Cuantia { get; set; }
    public double CuantiaMaxima { get; set; }
    public bool SeccionEstrecha { get; set; }
}
