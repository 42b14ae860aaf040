/*
 * The mesh proposed for a footing or a slab: the bottom layer and the top layer.
 */
namespace RalnoVan.Models
{
    public sealed class PropuestaMalla
    {
        public CapaDeAcero Inferior { get; set; } = new CapaDeAcero();
        public CapaDeAcero Superior { get; set; } = new CapaDeAcero();
    }
}
