/*
 * The steel proposed for one beam: bottom bars (Barra, Cantidad) and top bars with their counts,
 * the stirrup and its spacing in mm.
 */
namespace RalnoVan.Models
{
    public sealed class PropuestaViga : ShapeSnapshot
    {
        public BarSize Superior { get; set; } = new BarSize();
        public int CantidadSuperior { get; set; }
        public override double AreaMm2 => base.AreaMm2 + Superior.AreaMm2 * CantidadSuperior;
    }
}
