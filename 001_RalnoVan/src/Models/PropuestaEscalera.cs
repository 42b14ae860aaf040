/*
 * The steel proposed for a stair flight: longitudinal bars and distribution bars.
 */
namespace RalnoVan.Models
{
    public sealed class PropuestaEscalera
    {
        public CapaDeAcero Longitudinal { get; set; } = new CapaDeAcero();
        public CapaDeAcero Reparto { get; set; } = new CapaDeAcero();
    }
}
