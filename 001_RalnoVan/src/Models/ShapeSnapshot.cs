/*
 * The steel proposed for one column (or pile) section: main bars and their count, the tie (or
 * spiral) bar and its spacing in mm, the steel area it gives, where the rule came from and any
 * warning.
 */
namespace RalnoVan.Models
{
    public class ShapeSnapshot
    {
        public BarSize Barra { get; set; } = new BarSize();
        public int Cantidad { get; set; }
        public BarSize Estribo { get; set; } = new BarSize();
        public double PasoMm { get; set; }
        public virtual double AreaMm2 => Barra.AreaMm2 * Cantidad;
        public string Fuente { get; set; } = "";
        public string Advertencia { get; set; } = "";
    }
}
