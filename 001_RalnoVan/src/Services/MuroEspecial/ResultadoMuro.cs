/*
 * Totals for one generation batch: walls, bars, failed and replaced counts, and steel weight in
 * kilograms.
 */
namespace RalnoVan.Services.MuroEspecial;

/// <summary>Resumen del lote de muros generados.</summary>
public sealed class ResultadoMuro
{
    public int Muros { get; set; }
    public int Barras { get; set; }
    public int Fallidas { get; set; }
    public int Reemplazadas { get; set; }
    public double PesoKg { get; set; }
}
