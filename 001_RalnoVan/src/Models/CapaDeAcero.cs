/*
 * One layer of evenly spaced bars proposed by the automatic rebar job: a bar size and a spacing.
 */
namespace RalnoVan.Models
{
    public sealed class CapaDeAcero
    {
        public BarSize Barra { get; set; } = new BarSize();
        public double SeparacionMm { get; set; }
    }
}
