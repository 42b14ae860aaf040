/*
 * The steel proposed for a wall: horizontal and vertical layers.
 */
namespace RalnoVan.Models
{
    public sealed class PropuestaMuro
    {
        public CapaDeAcero Horizontal { get; set; } = new CapaDeAcero();
        public CapaDeAcero Vertical { get; set; } = new CapaDeAcero();
    }
}
