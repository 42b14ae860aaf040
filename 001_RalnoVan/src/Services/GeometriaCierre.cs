/*
 * The closing geometry of a closed transverse bar (a stirrup or tie): its centre and, when its two
 * ends meet at a corner, that closing corner, where the ties are hooked.
 */
namespace RalnoVan.Services
{
    public sealed class GeometriaCierre
    {
        public GeometriaCierre(PuntoMm centro, PuntoMm? cierre)
        {
            Centro = centro;
            Cierre = cierre;
        }

        public PuntoMm Centro { get; }
        /// <summary>Esquina donde cierra la barra; nula si sus extremos no se encuentran.</summary>
        public PuntoMm? Cierre { get; }
    }
}
