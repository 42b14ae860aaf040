/*
 * The steel proposed for a plate (shear wall): the edge bars and their ties, as for a column, and
 * the web mesh.
 */
namespace RalnoVan.Models
{
    public sealed class PropuestaPlaca : ShapeSnapshot
    {
        public CapaDeAcero Alma { get; set; } = new CapaDeAcero();
    }
}
